/*
 * Tests of the storage registrations and every file operation, run against a local S3 stub that
 * S3Fixture starts once for the whole class. All tests share that server and its two buckets,
 * "bucket" and "other". Its data folder lasts as long as the class runs, so each test writes under
 * its own key prefix (j1, j2, …) to stay independent of the others and of their order. Most tests
 * build a fresh service provider through s3.Storage(), optionally changing settings first.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Elladex.ObjectStorage.Tests;

/// <summary>
/// Работы из JOBS.md против заглушки S3, через регистрации в контейнере.
/// </summary>
public sealed class ObjectStorageTests(S3Fixture s3) : IClassFixture<S3Fixture>
{
    private static readonly CancellationToken Ct = CancellationToken.None;
    /// <summary>
    /// Five bytes, small enough that a stream upload of them fits in one part.
    /// </summary>
    private static readonly byte[] Hello = "hello"u8.ToArray();

    [Fact]
    public async Task J1_AddObjectStorage_GivesStorageAndFactory()
    {
        // AddObjectStorage must register both the storage and its factory, which the final
        // assertion checks.
        var provider = new ServiceCollection().AddObjectStorage(s => s3.Configure(s)).BuildServiceProvider();
        var storage = provider.GetRequiredService<IObjectStorageApi>();

        Assert.True(await storage.UploadFile("j1.txt", "text/plain", Hello, Ct));
        Assert.Equal(Hello, (await storage.GetFile("j1.txt", Ct)).Data);
        Assert.NotNull(provider.GetRequiredService<IObjectStorageApiFactory>());
    }

    [Fact]
    public async Task J2_KeyedStorages_ReachTheirOwnBuckets()
    {
        // Both keyed registrations reach the same stub, but "other" targets its second bucket. A
        // key written through "docs" must therefore be missing from "other".
        var provider = new ServiceCollection()
            .AddKeyedObjectStorage("docs", s => s3.Configure(s))
            .AddKeyedObjectStorage("other", s => s3.Configure(s, "other"))
            .BuildServiceProvider();
        var docs = provider.GetRequiredKeyedService<IObjectStorageApi>("docs");

        Assert.True(await docs.UploadFile("j2.txt", "text/plain", Hello, Ct));
        Assert.True(await docs.IsFileExists("j2.txt", Ct));
        Assert.False(await provider.GetRequiredKeyedService<IObjectStorageApi>("other").IsFileExists("j2.txt", Ct));
        // A whitespace-only key is rejected when it is registered, before any provider is built.
        Assert.Throws<ArgumentException>(() => new ServiceCollection().AddKeyedObjectStorage(" ", _ => { }));
    }

    [Fact]
    public async Task J3_Factory_CreatesStorageWithRunTimeSettings()
    {
        // The empty configure shows that the factory needs none of the registered settings.
        var factory = new ServiceCollection().AddObjectStorage(_ => { }).BuildServiceProvider()
            .GetRequiredService<IObjectStorageApiFactory>();
        // The required members get empty strings only so the object can be built. Configure then
        // overwrites them to point at the "other" bucket.
        var settings = new ObjectStorageSettings { AccessKey = "", Bucket = "", SecretKey = "" };
        s3.Configure(settings, "other");

        using (var storage = factory.Create(settings, "runtime"))
        {
            Assert.True(await storage.UploadFile("j3.txt", "text/plain", Hello, Ct));
        }

        // The runtime storage wrote to "other", so the default bucket must not hold the key.
        Assert.False(await s3.Storage().IsFileExists("j3.txt", Ct));
        Assert.Throws<ArgumentNullException>(() => factory.Create(null!));
    }

    [Fact]
    public async Task J4_UploadFile_StoresDataAndContentType()
    {
        var storage = s3.Storage();

        Assert.True(await storage.UploadFile("j4/bytes.txt", "text/plain", Hello, Ct));
        // The stream overload is checked separately from the byte array one, for both data and
        // content type.
        Assert.True(await storage.UploadFile("j4/stream.json", "application/json", new MemoryStream(Hello), Ct));
        // A zero-length stream must still produce a stored, empty object that keeps its content
        // type.
        Assert.True(await storage.UploadFile("j4/empty.bin", "application/x-empty", new MemoryStream(), Ct));

        Assert.Equal("text/plain", (await storage.GetFile("j4/bytes.txt", Ct)).ContentType);
        var file = await storage.GetFile("j4/stream.json", Ct);
        Assert.Equal(Hello, file.Data);
        Assert.Equal("application/json", file.ContentType);
        var empty = await storage.GetFile("j4/empty.bin", Ct);
        Assert.Empty(empty.Data);
        Assert.Equal("application/x-empty", empty.ContentType);
    }

    [Fact]
    public async Task J5_OpenedUpload_HoldsWhatWasWrittenAcrossParts()
    {
        var storage = s3.Storage();
        // With 5 MiB parts, 6 MiB splits into a 5 MiB part and a 1 MiB part. The fixed seed makes
        // the bytes repeatable.
        var data = new byte[6 * 1024 * 1024];
        new Random(5).NextBytes(data);

        // The upload is started without data, and parts must be added before Complete is called.
        var upload = await storage.UploadFile("j5.bin", "application/octet-stream", Ct);
        Assert.True(await upload.AddParts(new MemoryStream(data), Ct));
        Assert.True(await upload.Complete(Ct));

        Assert.Equal(data, (await storage.GetFile("j5.bin", Ct)).Data);
    }

    [Fact]
    public async Task J6_UploadWithOptions_ServesCacheControlAndDefaultsRejectIt()
    {
        var storage = s3.Storage();
        var options = new ObjectUploadOptions { CacheControl = ObjectUploadOptions.ImmutableCacheControl };

        // The options overload is the path that stores Cache-Control. The presigned GET below then
        // reads it back through a plain client.
        var upload = await storage.UploadFile("j6.txt", "text/plain", options, Ct);
        Assert.True(await upload.AddParts(new MemoryStream(Hello), Ct) && await upload.Complete(Ct));
        using var http = new HttpClient();
        using var response = await http.GetAsync(storage.BuildFileUrl("j6.txt", TimeSpan.FromMinutes(1)));
        Assert.Equal(options.CacheControl, response.Headers.NonValidated["Cache-Control"].ToString());

        // The one-shot overloads refuse a Cache-Control value rather than dropping it silently.
        // The later existence check confirms that nothing was written.
        await Assert.ThrowsAsync<NotSupportedException>(() =>
            storage.UploadFile("j6-no.txt", "text/plain", Hello, options, Ct));
        await Assert.ThrowsAsync<NotSupportedException>(() =>
            storage.UploadFile("j6-no.txt", "text/plain", new MemoryStream(Hello), options, Ct));
        Assert.False(await storage.IsFileExists("j6-no.txt", Ct));
        // Empty options or null options are accepted by both overloads.
        Assert.True(await storage.UploadFile("j6-plain.txt", "text/plain", Hello, new ObjectUploadOptions(), Ct));
        Assert.True(await storage.UploadFile("j6-plain.txt", "text/plain", new MemoryStream(Hello), null, Ct));
    }

    [Fact]
    public async Task J7_GetFile_ReturnsStoredBytes()
    {
        var storage = s3.Storage();
        // The space and the plus sign test key escaping in both the signed path and the request
        // URL.
        Assert.True(await storage.UploadFile("j7/a b+c.txt", "text/plain", Hello, Ct));

        Assert.Equal(Hello, (await storage.GetFile("j7/a b+c.txt", Ct)).Data);
        using var reader = new StreamReader(await storage.GetFileStream("j7/a b+c.txt", Ct));
        Assert.Equal("hello", await reader.ReadToEndAsync(Ct));
    }

    [Fact]
    public async Task J8_IsFileExists_TellsTrueAndFalse()
    {
        var storage = s3.Storage();
        Assert.True(await storage.UploadFile("j8.txt", "text/plain", Hello, Ct));

        Assert.True(await storage.IsFileExists("j8.txt", Ct));
        Assert.False(await storage.IsFileExists("j8-missing.txt", Ct));
    }

    [Fact]
    public async Task J9_DeleteFile_RemovesFile()
    {
        var storage = s3.Storage();
        Assert.True(await storage.UploadFile("j9.txt", "text/plain", Hello, Ct));

        await storage.DeleteFile("j9.txt", Ct);

        Assert.False(await storage.IsFileExists("j9.txt", Ct));
    }

    [Fact]
    public async Task J10_List_ReturnsEveryKeyUnderPrefixAcrossPages()
    {
        var storage = s3.Storage();
        // 1001 keys are uploaded in parallel. The count is meant to exceed one list page, so every
        // key arrives only if continuation tokens are followed.
        await Parallel.ForEachAsync(Enumerable.Range(0, 1001), async (i, ct) =>
            Assert.True(await storage.UploadFile($"j10/{i}", "text/plain", Hello, ct)));
        // This key starts with "j10" but not "j10/", so it must be left out of the listing.
        Assert.True(await storage.UploadFile("j10-outside", "text/plain", Hello, Ct));

        var keys = await storage.List("j10/", Ct).ToListAsync(Ct);

        // Both sides are sorted because the listing order is not asserted. For example, "j10/10"
        // sorts before "j10/2".
        Assert.Equal(Enumerable.Range(0, 1001).Select(i => $"j10/{i}").Order(), keys.Order());
    }

    [Fact]
    public async Task J11_FileUrl_DownloadsWithPlainClient()
    {
        var storage = s3.Storage();
        Assert.True(await storage.UploadFile("j11/a b.txt", "text/plain", Hello, Ct));

        // GetFileUrl checks that the file exists before building the link.
        var url = await storage.GetFileUrl("j11/a b.txt", TimeSpan.FromMinutes(5), Ct);

        // The expected form assumes path-style addressing by default, since Configure never sets
        // it. It also expects the space escaped as %20.
        Assert.StartsWith($"http://127.0.0.1:{s3.Port}/bucket/j11/a%20b.txt?", url);
        using var http = new HttpClient();
        Assert.Equal(Hello, await http.GetByteArrayAsync(url, Ct));
    }

    [Fact]
    public void J11_BuildFileUrl_FollowsStyleSchemeAndPort()
    {
        // No request is sent here, so the made-up host never needs to resolve. With subdomain
        // style the bucket moves into the host, and port 9000 is appended to it.
        var storage = s3.Storage(s => (s.UsePathStyle, s.UseHttps, s.EndPoint, s.Port) = (false, true, "storage.test", 9000));

        var url = storage.BuildFileUrl("a b.txt", TimeSpan.FromMinutes(2));

        Assert.StartsWith("https://bucket.storage.test:9000/a%20b.txt?X-Amz-Algorithm=AWS4-HMAC-SHA256&", url);
        // Two minutes become 120 seconds in X-Amz-Expires.
        Assert.Contains("&X-Amz-Expires=120&", url);
        // With a null port the host carries no port. HTTP comes from Configure, and the bucket
        // stays in the path.
        Assert.StartsWith("http://storage.test/bucket/", s3.Storage(s => (s.EndPoint, s.Port) = ("storage.test", null))
            .BuildFileUrl("a", TimeSpan.FromMinutes(2)));
    }

    [Fact]
    public void J12_GetPublicUrl_JoinsBaseUrlOrObjectAddress()
    {
        // The base URL's trailing slash is trimmed before the escaped key is joined on.
        Assert.Equal("https://cdn.test/files/a%20b.txt",
            s3.Storage(s => s.PublicBaseUrl = "https://cdn.test/files/").GetPublicUrl("a b.txt"));
        // Without a base URL, the link is the object's own address.
        Assert.Equal($"http://127.0.0.1:{s3.Port}/bucket/a%20b.txt", s3.Storage().GetPublicUrl("a b.txt"));
    }

    [Fact]
    public async Task MissingFile_ReadsThrow()
    {
        var storage = s3.Storage();

        await Assert.ThrowsAsync<HttpRequestException>(() => storage.GetFile("missing.txt", Ct));
        await Assert.ThrowsAsync<HttpRequestException>(() => storage.GetFileStream("missing.txt", Ct));
        // The HEAD check fails before any link is built, so no URL is returned for a missing file.
        await Assert.ThrowsAsync<HttpRequestException>(() => storage.GetFileUrl("missing.txt", TimeSpan.FromMinutes(1), Ct));
    }

    [Fact]
    public async Task WrongSecretKey_RequestsFail()
    {
        // The object is stored with the correct key first, so the failures below come from the
        // signature and not from a missing file.
        Assert.True(await s3.Storage().UploadFile("secret.txt", "text/plain", Hello, Ct));
        var storage = s3.Storage(s => s.SecretKey = "wrong");

        // Uploads with a wrong secret report false, while the handle-returning start and the reads
        // throw. A rejected signature is not a 404, so the existence check throws instead of
        // answering false.
        Assert.False(await storage.UploadFile("wrong.txt", "text/plain", Hello, Ct));
        Assert.False(await storage.UploadFile("wrong.txt", "text/plain", new MemoryStream(Hello), Ct));
        await Assert.ThrowsAsync<HttpRequestException>(() => storage.UploadFile("wrong.txt", "text/plain", Ct));
        await Assert.ThrowsAsync<HttpRequestException>(() => storage.GetFile("secret.txt", Ct));
        await Assert.ThrowsAsync<HttpRequestException>(() => storage.IsFileExists("secret.txt", Ct));
    }
}
