using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Elladex.S3;

/// <summary>
/// Клиент S3-совместимого хранилища с подписью запросов AWS Signature V4.
/// </summary>
/// <param name="settings">Настройки доступа к хранилищу.</param>
/// <param name="httpClient">HTTP-клиент для запросов к хранилищу.</param>
public sealed class S3Client(S3Settings settings, HttpClient httpClient) : IDisposable
{
    /// <summary>
    /// Алгоритм подписи запросов.
    /// </summary>
    private const string Algorithm = "AWS4-HMAC-SHA256";

    /// <summary>
    /// Заголовки, входящие в подпись запроса.
    /// </summary>
    private const string SignedHeaders = "host;x-amz-content-sha256;x-amz-date";

    /// <summary>
    /// Хост хранилища с бакетом при адресации поддоменом и с портом, если он задан.
    /// </summary>
    private string Host =>
        $"{(settings.UsePathStyle ? "" : settings.Bucket + ".")}{settings.EndPoint}{(settings.Port is { } port ? $":{port}" : "")}";

    /// <summary>
    /// Строит presigned-ссылку на скачивание файла без обращения к хранилищу.
    /// </summary>
    public string BuildFileUrl(string fileName, TimeSpan expiration)
    {
        var now = DateTime.UtcNow;
        var query = Query(
            ("X-Amz-Algorithm", Algorithm),
            ("X-Amz-Credential", $"{settings.AccessKey}/{Scope(now)}"),
            ("X-Amz-Date", Timestamp(now)),
            ("X-Amz-Expires", ((long)expiration.TotalSeconds).ToString(CultureInfo.InvariantCulture)),
            ("X-Amz-SignedHeaders", "host"));
        var path = Path(fileName);
        var signature = Sign("GET", path, query, $"host:{Host}\n", "host", "UNSIGNED-PAYLOAD", now);
        return $"{Url(path, query)}&X-Amz-Signature={signature}";
    }

    /// <summary>
    /// Собирает постоянный адрес файла: от <see cref="S3Settings.PublicBaseUrl"/> или адрес объекта.
    /// </summary>
    public string GetPublicUrl(string fileName) =>
        settings.PublicBaseUrl is { } baseUrl
            ? $"{baseUrl.TrimEnd('/')}/{Escape(fileName)}"
            : Url(Path(fileName), "");

    /// <summary>
    /// Проверяет наличие файла и строит presigned-ссылку на него.
    /// </summary>
    public async Task<string> GetFileUrl(string fileName, TimeSpan expiration, CancellationToken ct)
    {
        using var response = await Send(HttpMethod.Head, fileName, "", null, null, null, ct);
        response.EnsureSuccessStatusCode();
        return BuildFileUrl(fileName, expiration);
    }

    /// <summary>
    /// Читает файл целиком в память.
    /// </summary>
    public async Task<S3File> GetFile(string fileName, CancellationToken ct)
    {
        using var response = await Send(HttpMethod.Get, fileName, "", null, null, null, ct);
        response.EnsureSuccessStatusCode();
        return new S3File
        {
            Data = await response.Content.ReadAsByteArrayAsync(ct),
            ContentType = response.Content.Headers.ContentType?.ToString()
        };
    }

    /// <summary>
    /// Открывает содержимое файла потоком.
    /// </summary>
    public async Task<Stream> GetFileStream(string fileName, CancellationToken ct)
    {
        var response = await Send(HttpMethod.Get, fileName, "", null, null, null, ct,
            HttpCompletionOption.ResponseHeadersRead);
        try
        {
            response.EnsureSuccessStatusCode();
        }
        catch
        {
            // Only headers were read, so a failed response would hold its connection until collected.
            response.Dispose();
            throw;
        }

        return await response.Content.ReadAsStreamAsync(ct);
    }

    /// <summary>
    /// Проверяет наличие файла.
    /// </summary>
    public async Task<bool> IsFileExists(string fileName, CancellationToken ct)
    {
        using var response = await Send(HttpMethod.Head, fileName, "", null, null, null, ct);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }

        response.EnsureSuccessStatusCode();
        return true;
    }

    /// <summary>
    /// Удаляет файл.
    /// </summary>
    public async Task DeleteFile(string fileName, CancellationToken ct)
    {
        using var response = await Send(HttpMethod.Delete, fileName, "", null, null, null, ct);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Перечисляет ключи файлов с префиксом по всем страницам ListObjectsV2.
    /// </summary>
    public async IAsyncEnumerable<string> List(string prefix, [EnumeratorCancellation] CancellationToken ct)
    {
        string? token = null;
        do
        {
            var query = token is null
                ? Query(("list-type", "2"), ("prefix", prefix))
                : Query(("list-type", "2"), ("prefix", prefix), ("continuation-token", token));
            using var response = await Send(HttpMethod.Get, null, query, null, null, null, ct);
            response.EnsureSuccessStatusCode();
            // Elements are matched by local name: S3-compatible servers differ in the namespace.
            var elements = XDocument.Parse(await response.Content.ReadAsStringAsync(ct)).Root!.Elements().ToList();
            foreach (var contents in elements.Where(e => e.Name.LocalName == "Contents"))
            {
                yield return contents.Elements().First(e => e.Name.LocalName == "Key").Value;
            }

            token = elements.Any(e => e.Name.LocalName == "IsTruncated" && e.Value == "true")
                ? elements.First(e => e.Name.LocalName == "NextContinuationToken").Value
                : null;
        } while (token is not null);
    }

    /// <summary>
    /// Загружает файл одним запросом.
    /// </summary>
    public async Task<bool> UploadFile(string fileName, string contentType, byte[] data, CancellationToken ct)
    {
        using var response = await Send(HttpMethod.Put, fileName, "", data, contentType, null, ct);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Загружает файл из потока составной загрузкой.
    /// </summary>
    public async Task<bool> UploadFile(string fileName, string contentType, Stream data, CancellationToken ct)
    {
        var upload = await UploadFile(fileName, contentType, ct);
        return upload.IsStarted && await upload.AddParts(data, ct) && await upload.Complete(ct);
    }

    /// <summary>
    /// Начинает составную загрузку без данных.
    /// </summary>
    public Task<S3Upload> UploadFile(string fileName, string contentType, CancellationToken ct) =>
        UploadFile(fileName, contentType, options: null, ct);

    /// <summary>
    /// Начинает составную загрузку без данных с дополнительными параметрами объекта.
    /// </summary>
    public async Task<S3Upload> UploadFile(
        string fileName,
        string contentType,
        S3UploadOptions? options,
        CancellationToken ct)
    {
        using var response = await Send(HttpMethod.Post, fileName, Query(("uploads", "")), [], contentType,
            options?.CacheControl, ct);
        var uploadId = response.IsSuccessStatusCode
            ? XDocument.Parse(await response.Content.ReadAsStringAsync(ct))
                .Descendants().First(e => e.Name.LocalName == "UploadId").Value
            : null;
        return new S3Upload(this, fileName, uploadId, response.StatusCode);
    }

    /// <inheritdoc />
    public void Dispose() => httpClient.Dispose();

    /// <summary>
    /// Собирает строку запроса, отсортированную по именам, как того требует подпись.
    /// </summary>
    internal static string Query(params (string Name, string Value)[] parameters) =>
        string.Join('&', parameters
            .OrderBy(p => p.Name, StringComparer.Ordinal)
            .Select(p => $"{Uri.EscapeDataString(p.Name)}={Uri.EscapeDataString(p.Value)}"));

    /// <summary>
    /// Отправляет подписанный запрос к объекту или, без ключа, к бакету.
    /// </summary>
    internal async Task<HttpResponseMessage> Send(
        HttpMethod method,
        string? fileName,
        string query,
        byte[]? body,
        string? contentType,
        string? cacheControl,
        CancellationToken ct,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        var now = DateTime.UtcNow;
        var path = Path(fileName);
        var hash = Convert.ToHexStringLower(SHA256.HashData(body ?? []));
        var headers = $"host:{Host}\nx-amz-content-sha256:{hash}\nx-amz-date:{Timestamp(now)}\n";
        using var request = new HttpRequestMessage(method, Url(path, query))
        {
            Version = settings.UseHttp2 ? HttpVersion.Version20 : HttpVersion.Version11
        };
        request.Headers.Host = Host;
        request.Headers.Add("x-amz-content-sha256", hash);
        request.Headers.Add("x-amz-date", Timestamp(now));
        request.Headers.TryAddWithoutValidation("Authorization",
            $"{Algorithm} Credential={settings.AccessKey}/{Scope(now)}, SignedHeaders={SignedHeaders}, " +
            $"Signature={Sign(method.Method, path, query, headers, SignedHeaders, hash, now)}");
        if (cacheControl is not null)
        {
            request.Headers.TryAddWithoutValidation("Cache-Control", cacheControl);
        }

        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            if (contentType is not null)
            {
                request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
            }
        }

        return await httpClient.SendAsync(request, completion, ct);
    }

    /// <summary>
    /// Вычисляет подпись AWS Signature V4 канонического запроса.
    /// </summary>
    private string Sign(
        string method,
        string path,
        string query,
        string headers,
        string signedHeaders,
        string payloadHash,
        DateTime now)
    {
        var canonicalRequest = $"{method}\n{path}\n{query}\n{headers}\n{signedHeaders}\n{payloadHash}";
        var stringToSign = $"{Algorithm}\n{Timestamp(now)}\n{Scope(now)}\n" +
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest)));
        var key = Encoding.UTF8.GetBytes("AWS4" + settings.SecretKey);
        foreach (var part in Scope(now).Split('/'))
        {
            key = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(part));
        }

        return Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(stringToSign)));
    }

    /// <summary>
    /// Область действия подписи: дата, регион, сервис.
    /// </summary>
    private string Scope(DateTime now) => $"{Timestamp(now)[..8]}/{settings.Region}/{settings.Service}/aws4_request";

    /// <summary>
    /// Путь запроса к объекту или, без ключа, к бакету.
    /// </summary>
    private string Path(string? fileName)
    {
        var key = fileName is null ? "" : "/" + Escape(fileName);
        return settings.UsePathStyle ? $"/{settings.Bucket}{key}" : key.Length == 0 ? "/" : key;
    }

    /// <summary>
    /// Полный адрес запроса.
    /// </summary>
    private string Url(string path, string query) =>
        $"{(settings.UseHttps ? "https" : "http")}://{Host}{path}{(query.Length == 0 ? "" : "?" + query)}";

    /// <summary>
    /// Время запроса в формате ISO 8601 без разделителей.
    /// </summary>
    private static string Timestamp(DateTime now) => now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Экранирует сегменты ключа по RFC 3986, сохраняя <c>/</c>.
    /// </summary>
    private static string Escape(string fileName) => string.Join('/', fileName.Split('/').Select(Uri.EscapeDataString));
}
