using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace Elladex.S3;

/// <summary>
/// Начатая составная загрузка объекта, в которую части пишутся из потока.
/// </summary>
/// <param name="client">Клиент, подписывающий запросы загрузки.</param>
/// <param name="fileName">Ключ файла в бакете.</param>
/// <param name="uploadId">Идентификатор загрузки или <see langword="null"/>, если старт не удался.</param>
/// <param name="statusCode">Код ответа на старт загрузки.</param>
public sealed class S3Upload(S3Client client, string fileName, string? uploadId, HttpStatusCode statusCode)
{
    /// <summary>
    /// Размер части загрузки: 5 МиБ, наименьший допустимый для всех частей, кроме последней.
    /// </summary>
    private const int PartSize = 5 * 1024 * 1024;

    /// <summary>
    /// ETag записанных частей по порядку их номеров.
    /// </summary>
    private readonly List<string> _etags = [];

    /// <summary>
    /// Признак успешного старта загрузки.
    /// </summary>
    internal bool IsStarted => uploadId is not null;

    /// <summary>
    /// Бросает <see cref="HttpRequestException"/>, если старт загрузки не удался.
    /// </summary>
    public S3Upload EnsureSuccess() =>
        IsStarted
            ? this
            : throw new HttpRequestException($"Не удалось начать загрузку {fileName}: {(int)statusCode} ({statusCode})",
                null, statusCode);

    /// <summary>
    /// Записывает поток частями по 5 МиБ.
    /// </summary>
    public async Task<bool> AddParts(Stream data, CancellationToken ct)
    {
        var buffer = new byte[PartSize];
        int read;
        while ((read = await data.ReadAtLeastAsync(buffer, PartSize, false, ct)) > 0)
        {
            if (!await AddPart(buffer[..read], ct))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Завершает загрузку, собирая объект из записанных частей.
    /// </summary>
    public async Task<bool> Complete(CancellationToken ct)
    {
        // A complete with no parts is refused, so an empty object is stored as one empty part.
        if (_etags.Count == 0 && !await AddPart([], ct))
        {
            return false;
        }

        var body = new XElement("CompleteMultipartUpload", _etags.Select((etag, i) =>
            new XElement("Part", new XElement("PartNumber", i + 1), new XElement("ETag", etag))));
        using var response = await client.Send(HttpMethod.Post, fileName, S3Client.Query(("uploadId", uploadId!)),
            Encoding.UTF8.GetBytes(body.ToString()), null, null, ct);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Записывает следующую часть и запоминает её ETag.
    /// </summary>
    private async Task<bool> AddPart(byte[] data, CancellationToken ct)
    {
        var partNumber = (_etags.Count + 1).ToString(CultureInfo.InvariantCulture);
        using var response = await client.Send(HttpMethod.Put, fileName,
            S3Client.Query(("partNumber", partNumber), ("uploadId", uploadId!)), data, null, null, ct);
        if (!response.IsSuccessStatusCode)
        {
            return false;
        }

        _etags.Add(response.Headers.ETag?.Tag ?? "");
        return true;
    }
}
