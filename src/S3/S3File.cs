namespace Elladex.S3;

/// <summary>
/// Файл хранилища, целиком прочитанный в память.
/// </summary>
public sealed class S3File
{
    /// <summary>
    /// Содержимое файла.
    /// </summary>
    public required byte[] Data { get; init; }

    /// <summary>
    /// MIME-тип файла.
    /// </summary>
    public string? ContentType { get; init; }
}
