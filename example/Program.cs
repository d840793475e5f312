// Uploads the files named on the command line to the storage registered as an ASP.NET Core
// application does, then prints each key under the prefix with its size, type and a temporary link.
// Settings come from the environment: S3_URL, S3_BUCKET, S3_ACCESS_KEY, S3_SECRET_KEY.
using Elladex.ObjectStorage;
using Microsoft.Extensions.DependencyInjection;

const string prefix = "example/";
var ct = CancellationToken.None;
var url = new Uri(Environment.GetEnvironmentVariable("S3_URL")!);
var storage = new ServiceCollection()
    .AddObjectStorage(s =>
    {
        s.EndPoint = url.Host;
        s.Port = url.Port;
        s.UseHttps = url.Scheme == Uri.UriSchemeHttps;
        s.Bucket = Environment.GetEnvironmentVariable("S3_BUCKET")!;
        s.AccessKey = Environment.GetEnvironmentVariable("S3_ACCESS_KEY")!;
        s.SecretKey = Environment.GetEnvironmentVariable("S3_SECRET_KEY")!;
    })
    .BuildServiceProvider()
    .GetRequiredService<IObjectStorageApi>();

foreach (var path in args)
{
    await using var data = File.OpenRead(path);
    if (!await storage.UploadFile(prefix + Path.GetFileName(path), "application/octet-stream", data, ct))
    {
        Console.Error.WriteLine($"{path}: upload failed");
    }
}

await foreach (var key in storage.List(prefix, ct))
{
    var file = await storage.GetFile(key, ct);
    Console.WriteLine($"{key}\t{file.Data.Length} B\t{file.ContentType}\t{await storage.GetFileUrl(key, TimeSpan.FromHours(1), ct)}");
}
