namespace Elladex.ObjectStorage;

/// <summary>
/// Параметры доступа к объектному хранилищу.
/// </summary>
public class ObjectStorageSettings
{
    /// <summary>
    /// Ключ доступа к хранилищу.
    /// </summary>
    public required string AccessKey { get; set; }

    /// <summary>
    /// Имя бакета.
    /// </summary>
    public required string Bucket { get; set; }

    /// <summary>
    /// Конечная точка хранилища.
    /// </summary>
    public string EndPoint { get; set; } = "storage.yandexcloud.net";

    /// <summary>
    /// Секретный ключ доступа к хранилищу.
    /// </summary>
    public required string SecretKey { get; set; }

    /// <summary>
    /// Регион хранилища.
    /// </summary>
    public string Region { get; set; } = "us-east-1";

    /// <summary>
    /// Сервис, указываемый в подписи запросов.
    /// </summary>
    public string Service { get; set; } = "s3";

    /// <summary>
    /// Признак использования HTTP/2.
    /// </summary>
    public bool UseHttp2 { get; set; } = true;

    /// <summary>
    /// Признак использования защищённого HTTPS-соединения.
    /// </summary>
    public bool UseHttps { get; set; } = true;

    /// <summary>
    /// Признак использования пути в адресе запроса вместо поддомена бакета.
    /// </summary>
    public bool UsePathStyle { get; set; } = true;

    /// <summary>
    /// Порт хранилища.
    /// </summary>
    public int? Port { get; set; }

    /// <summary>
    /// Базовый URL постоянных внешних ссылок публичных файлов.
    /// </summary>
    public string? PublicBaseUrl { get; set; }
}
