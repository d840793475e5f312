namespace Elladex.ObjectStorage;

/// <summary>
/// Создаёт объекты хранилища <see cref="ObjectStorageApi"/> со своими настройками.
/// </summary>
internal sealed class ObjectStorageApiFactory : IObjectStorageApiFactory
{
    /// <summary>
    /// Создаёт фабрику API объектного хранилища.
    /// </summary>
    /// <param name="httpClientFactory">HTTP-фабрика для получения клиентов хранилища.</param>
    public ObjectStorageApiFactory(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// HTTP-фабрика для получения именованных клиентов хранилища.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;

    /// <summary>
    /// Создаёт API хранилища с переданными настройками и именем HTTP-клиента.
    /// </summary>
    /// <param name="settings">Настройки доступа к хранилищу.</param>
    /// <param name="clientName">Базовое имя HTTP-клиента для этого экземпляра.</param>
    public IObjectStorageApi Create(ObjectStorageSettings settings, string? clientName = null)
    {
        // Null settings fail here rather than inside the S3 client.
        ArgumentNullException.ThrowIfNull(settings);
        // Null, empty or whitespace names all map to one shared client name,
        // "Elladex.ObjectStorage:dynamic", so such instances share that named client's
        // configuration.
        var actualClientName = string.IsNullOrWhiteSpace(clientName)
            ? $"{nameof(Elladex)}.{nameof(ObjectStorage)}:dynamic"
            : clientName;
        // Each call builds a new instance over a new HttpClient. The caller owns it and must
        // dispose it.
        return new ObjectStorageApi(_httpClientFactory.CreateClient(actualClientName), settings);
    }
}
