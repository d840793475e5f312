using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;

namespace Elladex.ObjectStorage.Tests;

/// <summary>
/// Запускает заглушку S3 из stubs/s3 на свободном порту с новой папкой данных.
/// </summary>
public sealed class S3Fixture : IDisposable
{
    private readonly Process _server;
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;

    public S3Fixture()
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "s3")))
        {
            root = Path.GetDirectoryName(root)!;
        }

        _server = Process.Start(new ProcessStartInfo("node")
        {
            // List paging on Node 20 needs the legacy OpenSSL provider.
            ArgumentList = { "--openssl-legacy-provider", Path.Combine(root, "stubs", "s3", "server.js"), "0", "bucket,other", _directory },
            RedirectStandardOutput = true
        })!;
        Port = int.Parse(_server.StandardOutput.ReadLine()!);
    }

    /// <summary>
    /// Порт, на котором слушает заглушка.
    /// </summary>
    public int Port { get; }

    /// <summary>
    /// Заполняет настройки доступа к заглушке.
    /// </summary>
    public void Configure(ObjectStorageSettings settings, string bucket = "bucket")
    {
        settings.AccessKey = "S3RVER";
        settings.SecretKey = "S3RVER";
        settings.Bucket = bucket;
        settings.EndPoint = "127.0.0.1";
        settings.Port = Port;
        settings.UseHttps = false;
    }

    /// <summary>
    /// Хранилище по умолчанию, полученное из контейнера.
    /// </summary>
    public IObjectStorageApi Storage(Action<ObjectStorageSettings>? change = null) =>
        new ServiceCollection()
            .AddObjectStorage(s => { Configure(s); change?.Invoke(s); })
            .BuildServiceProvider()
            .GetRequiredService<IObjectStorageApi>();

    public void Dispose()
    {
        _server.Kill(true);
        Directory.Delete(_directory, true);
    }
}
