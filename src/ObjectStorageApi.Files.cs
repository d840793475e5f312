using System.IO;

namespace Elladex.ObjectStorage;

/// <summary>
/// Файловые операции объектного хранилища.
/// </summary>
internal sealed partial class ObjectStorageApi
{
    /// <inheritdoc />
    public async Task DeleteFile(string fileName, CancellationToken ct) =>
        await _s3Client.DeleteFile(fileName, ct);

    /// <inheritdoc />
    public async Task<bool> IsFileExists(string fileName, CancellationToken ct) =>
        await _s3Client.IsFileExists(fileName, ct);

    /// <inheritdoc />
    public async Task<bool> UploadFile(string fileName, string contentType, Stream data, CancellationToken ct) =>
        await _s3Client.UploadFile(fileName, contentType, data, ct);

    /// <inheritdoc />
    public async Task<bool> UploadFile(string fileName, string contentType, byte[] data, CancellationToken ct) =>
        await _s3Client.UploadFile(fileName, contentType, data, ct);
}
