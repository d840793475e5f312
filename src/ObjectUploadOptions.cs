namespace Elladex.ObjectStorage;

/// <summary>
/// Дополнительные параметры загрузки объекта.
/// </summary>
public sealed class ObjectUploadOptions
{
    /// <summary>
    /// Cache-Control для публичных объектов, которые никогда не перезаписываются.
    /// </summary>
    public const string ImmutableCacheControl = "public, max-age=31536000, immutable";

    /// <summary>
    /// Значение HTTP-заголовка Cache-Control для сохраняемого объекта.
    /// </summary>
    public string? CacheControl { get; init; }
}
