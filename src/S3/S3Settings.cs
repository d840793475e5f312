namespace Elladex.S3;

/// <summary>
/// Параметры доступа к S3-совместимому хранилищу.
/// </summary>
public sealed class S3Settings
{
    /// <summary>
    /// Ключ доступа.
    /// </summary>
    public required string AccessKey { get; init; }

    /// <summary>
    /// Имя бакета.
    /// </summary>
    public required string Bucket { get; init; }

    /// <summary>
    /// Хост хранилища без схемы и порта.
    /// </summary>
    public required string EndPoint { get; init; }

    /// <summary>
    /// Порт хранилища; без него используется порт схемы.
    /// </summary>
    public int? Port { get; init; }

    /// <summary>
    /// Регион, указываемый в подписи запросов.
    /// </summary>
    public required string Region { get; init; }

    /// <summary>
    /// Секретный ключ доступа.
    /// </summary>
    public required string SecretKey { get; init; }

    /// <summary>
    /// Сервис, указываемый в подписи запросов.
    /// </summary>
    public required string Service { get; init; }

    /// <summary>
    /// Признак запроса HTTP/2.
    /// </summary>
    public bool UseHttp2 { get; init; }

    /// <summary>
    /// Признак использования HTTPS.
    /// </summary>
    public bool UseHttps { get; init; }

    /// <summary>
    /// Признак адресации бакета путём, а не поддоменом.
    /// </summary>
    public bool UsePathStyle { get; init; }

    /// <summary>
    /// Базовый URL публичных ссылок.
    /// </summary>
    public string? PublicBaseUrl { get; init; }
}
