namespace Elladex.S3;

/// <summary>
/// Дополнительные параметры загрузки объекта.
/// </summary>
public sealed class S3UploadOptions
{
    /// <summary>
    /// Значение заголовка Cache-Control сохраняемого объекта.
    /// </summary>
    public string? CacheControl { get; init; }
}
