using System.IO;
using Elladex.S3;

namespace Elladex.ObjectStorage;

/// <summary>
/// Объектное хранилище с близкими S3-совместимому выходу операциями.
/// </summary>
public interface IObjectStorageApi : IDisposable
{
    /// <summary>
    /// Строит S3 presigned-ссылку на файл.
    /// </summary>
    /// <param name="fileName">Ключ файла в бакете.</param>
    /// <param name="expiration">Срок действия ссылки.</param>
    /// <returns>S3 presigned-ссылка на файл.</returns>
    string BuildFileUrl(string fileName, TimeSpan expiration);

    /// <summary>
    /// Собирает постоянный внешний URL публичного файла без обращения к хранилищу.
    /// </summary>
    /// <param name="fileName">Ключ файла в бакете.</param>
    /// <returns>Постоянный внешний URL публичного файла.</returns>
    string GetPublicUrl(string fileName);

    /// <summary>
    /// Удаляет файл.
    /// </summary>
    /// <param name="fileName">Ключ файла в бакете.</param>
    /// <param name="ct">Токен отмены операции.</param>
    Task DeleteFile(string fileName, CancellationToken ct);

    /// <summary>
    /// Получает файл в памяти.
    /// </summary>
    /// <param name="fileName">Ключ файла в бакете.</param>
    /// <param name="ct">Токен отмены операции.</param>
    /// <returns>Файл объектного хранилища.</returns>
    Task<S3File> GetFile(string fileName, CancellationToken ct);

    /// <summary>
    /// Получает файл потоком.
    /// </summary>
    /// <param name="fileName">Ключ файла в бакете.</param>
    /// <param name="ct">Токен отмены операции.</param>
    /// <returns>Поток содержимого файла.</returns>
    Task<Stream> GetFileStream(string fileName, CancellationToken ct);

    /// <summary>
    /// Получает временную presigned-ссылку на файл для скачивания.
    /// </summary>
    /// <param name="fileName">Ключ файла в бакете.</param>
    /// <param name="expiration">Срок действия ссылки.</param>
    /// <param name="ct">Токен отмены операции.</param>
    Task<string> GetFileUrl(string fileName, TimeSpan expiration, CancellationToken ct);

    /// <summary>
    /// Проверяет наличие файла.
    /// </summary>
    /// <param name="fileName">Ключ файла в бакете.</param>
    /// <param name="ct">Токен отмены операции.</param>
    /// <returns><see langword="true" />, если файл существует.</returns>
    Task<bool> IsFileExists(string fileName, CancellationToken ct);

    /// <summary>
    /// Перечисляет файлы бакета.
    /// </summary>
    /// <param name="prefix">Префикс файлов для перечисления.</param>
    /// <param name="ct">Токен отмены операции.</param>
    /// <returns>Асинхронный поток ключей файлов.</returns>
    IAsyncEnumerable<string> List(string prefix, CancellationToken ct);

    /// <summary>
    /// Создаёт загрузку без данных для последующей записи потоком.
    /// </summary>
    /// <param name="fileName">Ключ файла в бакете.</param>
    /// <param name="contentType">MIME-тип файла.</param>
    /// <param name="ct">Токен отмены операции.</param>
    /// <returns>Загрузка объекта с адресом записи.</returns>
    Task<S3Upload> UploadFile(string fileName, string contentType, CancellationToken ct);

    /// <summary>
    /// Загружает файл потоком.
    /// </summary>
    /// <param name="fileName">Ключ файла в бакете.</param>
    /// <param name="contentType">MIME-тип файла.</param>
    /// <param name="data">Поток содержимого файла.</param>
    /// <param name="ct">Токен отмены операции.</param>
    /// <returns><see langword="true" />, если загрузка выполнена успешно.</returns>
    Task<bool> UploadFile(string fileName, string contentType, Stream data, CancellationToken ct);

    /// <summary>
    /// Загружает файл в памяти.
    /// </summary>
    /// <param name="fileName">Ключ файла в бакете.</param>
    /// <param name="contentType">MIME-тип файла.</param>
    /// <param name="data">Содержимое файла.</param>
    /// <param name="ct">Токен отмены операции.</param>
    /// <returns><see langword="true" />, если загрузка выполнена успешно.</returns>
    Task<bool> UploadFile(string fileName, string contentType, byte[] data, CancellationToken ct);

    /// <summary>
    /// Создаёт загрузку с дополнительными метаданными без данных для последующей записи потоком.
    /// </summary>
    /// <param name="fileName">Ключ файла в бакете.</param>
    /// <param name="contentType">MIME-тип файла.</param>
    /// <param name="options">Дополнительные метаданные и параметры загрузки.</param>
    /// <param name="ct">Токен отмены операции.</param>
    /// <returns>Загрузка объекта с адресом записи.</returns>
    public Task<S3Upload> UploadFile(
        string fileName,
        string contentType,
        ObjectUploadOptions? options,
        CancellationToken ct)
    {
        // Only CacheControl is checked. Null options, or options whose CacheControl is null, carry
        // nothing this fallback would lose. A class that declares a matching public method, as
        // ObjectStorageApi does for this overload, replaces this body.
        if (options?.CacheControl is not null)
        {
            // A set Cache-Control value is rejected rather than silently dropped, because the
            // overload called below takes no options. GetType() names the runtime implementing
            // class, not the interface.
            throw new NotSupportedException($"{GetType().Name} не поддерживает {nameof(ObjectUploadOptions)}");
        }

        // This is reached only when there is nothing to apply, so the result matches a call
        // without options. Default interface members are reachable only through an
        // IObjectStorageApi reference.
        return UploadFile(fileName, contentType, ct);
    }

    /// <summary>
    /// Загружает файл потоком с дополнительными метаданными.
    /// </summary>
    /// <param name="fileName">Ключ файла в бакете.</param>
    /// <param name="contentType">MIME-тип файла.</param>
    /// <param name="data">Поток содержимого файла.</param>
    /// <param name="options">Дополнительные метаданные и параметры загрузки.</param>
    /// <param name="ct">Токен отмены операции.</param>
    /// <returns><see langword="true" />, если загрузка выполнена успешно.</returns>
    public Task<bool> UploadFile(
        string fileName,
        string contentType,
        Stream data,
        ObjectUploadOptions? options,
        CancellationToken ct)
    {
        // The no-data overload's rule applies here too: a non-null CacheControl cannot be passed
        // on, so the call fails instead of uploading without the header.
        if (options?.CacheControl is not null)
        {
            // This throws before the stream is touched, so its position is left unchanged.
            throw new NotSupportedException($"{GetType().Name} не поддерживает {nameof(ObjectUploadOptions)}");
        }

        // The stream is forwarded as is; this body neither rewinds nor disposes it.
        return UploadFile(fileName, contentType, data, ct);
    }

    /// <summary>
    /// Загружает файл в памяти с дополнительными метаданными.
    /// </summary>
    /// <param name="fileName">Ключ файла в бакете.</param>
    /// <param name="contentType">MIME-тип файла.</param>
    /// <param name="data">Содержимое файла.</param>
    /// <param name="options">Дополнительные метаданные и параметры загрузки.</param>
    /// <param name="ct">Токен отмены операции.</param>
    /// <returns><see langword="true" />, если загрузка выполнена успешно.</returns>
    public Task<bool> UploadFile(
        string fileName,
        string contentType,
        byte[] data,
        ObjectUploadOptions? options,
        CancellationToken ct)
    {
        // The rule also applies to in-memory data: the call is rejected when CacheControl is set
        // and passed through otherwise, including an empty array.
        if (options?.CacheControl is not null)
        {
            // No upload request is started when this throws.
            throw new NotSupportedException($"{GetType().Name} не поддерживает {nameof(ObjectUploadOptions)}");
        }

        return UploadFile(fileName, contentType, data, ct);
    }
}
