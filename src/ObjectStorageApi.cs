using System.IO;
using Elladex.S3;

namespace Elladex.ObjectStorage;

/// <summary>
/// Реализация объектного хранилища через S3-совместимый API.
/// </summary>
/// <param name="httpClient">HTTP-клиент для запросов к хранилищу.</param>
/// <param name="settings">Настройки доступа к хранилищу.</param>
internal sealed partial class ObjectStorageApi(HttpClient httpClient, ObjectStorageSettings settings)
    : IObjectStorageApi
{
    /// <summary>
    /// Построенный S3-клиент.
    /// </summary>
    private readonly S3Client _s3Client = new(new S3Settings
        {
            AccessKey = settings.AccessKey,
            Bucket = settings.Bucket,
            EndPoint = settings.EndPoint,
            Port = settings.Port,
            Region = settings.Region,
            SecretKey = settings.SecretKey,
            Service = settings.Service,
            UseHttp2 = settings.UseHttp2,
            UseHttps = settings.UseHttps,
            UsePathStyle = settings.UsePathStyle,
            PublicBaseUrl = settings.PublicBaseUrl
        }, httpClient);

    /// <inheritdoc />
    public string BuildFileUrl(string fileName, TimeSpan expiration) =>
        _s3Client.BuildFileUrl(fileName, expiration);

    /// <inheritdoc />
    public string GetPublicUrl(string fileName) =>
        _s3Client.GetPublicUrl(fileName);

    /// <inheritdoc />
    public async Task<S3File> GetFile(string fileName, CancellationToken ct) =>
        await _s3Client.GetFile(fileName, ct);

    /// <inheritdoc />
    public async Task<Stream> GetFileStream(string fileName, CancellationToken ct) =>
        await _s3Client.GetFileStream(fileName, ct);

    /// <inheritdoc />
    public async Task<string> GetFileUrl(string fileName, TimeSpan expiration, CancellationToken ct) =>
        await _s3Client.GetFileUrl(fileName, expiration, ct);

    /// <inheritdoc />
    public IAsyncEnumerable<string> List(string prefix, CancellationToken ct) =>
        _s3Client.List(prefix, ct);

    /// <inheritdoc />
    public async Task<S3Upload> UploadFile(string fileName, string contentType, CancellationToken ct) =>
        (await _s3Client.UploadFile(fileName, contentType, ct)).EnsureSuccess();

    /// <inheritdoc />
    public async Task<S3Upload> UploadFile(
        string fileName,
        string contentType,
        ObjectUploadOptions? options,
        CancellationToken ct) =>
        (await _s3Client.UploadFile(fileName, contentType, Map(options), ct)).EnsureSuccess();

    /// <inheritdoc />
    public void Dispose() => _s3Client.Dispose();

    /// <summary>
    /// Преобразует переносимые параметры загрузки во внутренний тип адаптера.
    /// </summary>
    /// <param name="options">Переносимые параметры загрузки.</param>
    /// <returns>Внутренние параметры загрузки или <see langword="null"/>.</returns>
    private static S3UploadOptions? Map(ObjectUploadOptions? options) =>
        options is null ? null : new S3UploadOptions { CacheControl = options.CacheControl };
}
