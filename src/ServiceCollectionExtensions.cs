using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Elladex.ObjectStorage;

/// <summary>
/// Регистрация объектного хранилища в контейнере зависимостей.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Регистрирует хранилище с настройками, заполняемыми делегатом.
    /// </summary>
    /// <param name="services">Коллекция сервисов ASP.NET Core.</param>
    /// <param name="configure">Делегат заполнения настроек хранилища.</param>
    public static IServiceCollection AddObjectStorage(
        this IServiceCollection services,
        Action<ObjectStorageSettings> configure)
    {
        // Required members get empty strings only so the object can be built. Values the delegate
        // leaves unset stay empty and are not checked here.
        var settings = new ObjectStorageSettings { AccessKey = string.Empty, Bucket = string.Empty, SecretKey = string.Empty };
        configure(settings);

        // The typed client resolves this through the ObjectStorageApi constructor. After repeated
        // calls, the last registered settings win.
        services.AddSingleton(settings);
        services.AddHttpClient<IObjectStorageApi, ObjectStorageApi>();
        // TryAdd keeps a single factory registration however many times this runs.
        services.TryAddSingleton<IObjectStorageApiFactory, ObjectStorageApiFactory>();
        return services;
    }

    /// <summary>
    /// Регистрирует хранилище под именем с настройками, заполняемыми делегатом.
    /// </summary>
    /// <param name="services">Коллекция сервисов ASP.NET Core.</param>
    /// <param name="key">Имя регистрации хранилища.</param>
    /// <param name="configure">Делегат заполнения настроек хранилища.</param>
    public static IServiceCollection AddKeyedObjectStorage(
        this IServiceCollection services,
        string key,
       Action<ObjectStorageSettings> configure)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        var settings = new ObjectStorageSettings { AccessKey = string.Empty, Bucket = string.Empty, SecretKey = string.Empty };
        configure(settings);

        // For key "docs" the client name is "Elladex.ObjectStorage:docs", so each key gets its
        // own named HttpClient.
        var clientName = $"{nameof(Elladex)}.{nameof(ObjectStorage)}:{key}";
        services.AddHttpClient(clientName);
        services.AddKeyedSingleton(key, settings);
        services.AddKeyedTransient<IObjectStorageApi>(key, (sp, _) =>
        {
            var httpClientFactory = sp.GetRequiredService<IHttpClientFactory>();
            // Every resolve builds a new instance over the captured settings object registered
            // under the key.
            return new ObjectStorageApi(httpClientFactory.CreateClient(clientName), settings);
        });
        return services;
    }
}
