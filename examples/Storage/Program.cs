// Storage example: reads the settings file named first, registers storage the way a host does
// (AddStorage, and AddCloudFront when the file has a CloudFront section), then runs each call named
// after it and prints what comes back. "use NAME" switches to a secondary bucket's keyed services.
using System.Text;
using DormeVia.Storage.Abstractions;
using DormeVia.Storage.Registration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
// Configuration comes only from the JSON file named by args[0], with environment variables
// overriding file values that have the same key.
builder.Configuration.AddJsonFile(Path.GetFullPath(args[0])).AddEnvironmentVariables();
builder.AddStorage();
// Without a CloudFront section the keyed "CloudFront" generator is never registered, so
// "cloudfront-url" fails in GetRequiredKeyedService and is printed as an error.
if (builder.Configuration.GetSection("CloudFront").Exists())
{
    builder.AddCloudFront();
}

using var host = builder.Build();
// These start as the unkeyed services; Use swaps both for the ones keyed by a bucket name, and
// every later call goes through those.
var client = host.Services.GetRequiredService<IStorageClient>();
var generator = host.Services.GetRequiredService<IPreSignedUrlGenerator>();
// Arguments after the settings file are dequeued left to right, each call taking what its arm
// reads; a missing argument makes Dequeue throw, and that is printed.
var queue = new Queue<string>(args.Skip(1));
string Next() => queue.Dequeue();

while (queue.Count > 0)
{
    var call = Next();
    try
    {
        // The upload methods take content first and key second, while the arguments give KEY
        // VALUE. Swap runs as the first argument, and C# evaluates arguments left to right, so the
        // out key is set before it is passed.
        object? result = call switch
        {
            "use" => Use(Next()),
            "ensure-bucket" => Done(client.EnsureBucketExistsAsync()),
            "put-string" => Done(client.UploadStringAsync(Swap(out var stringKey), stringKey)),
            "put-bytes" => Done(client.UploadBytesAsync(Encoding.UTF8.GetBytes(Swap(out var key)), key)),
            "put-file" => Done(client.UploadFileAsync(Swap(out var fileKey), fileKey)),
            "put-stream" => Done(client.UploadStreamAsync(new MemoryStream(Encoding.UTF8.GetBytes(Swap(out var streamKey))), streamKey)),
            "exists" => await client.ExistsAsync(Next()),
            "list" => string.Join(", ", await client.ListObjectsWithPrefixAsync(Next())),
            "list-stream" => string.Join(", ", await client.ListObjectsWithPrefixStreamAsync(Next()).ToListAsync()),
            "get" => await new StreamReader(await client.GetObjectAsync(Next())).ReadToEndAsync(),
            "get-file" => Done(client.GetObjectAsync(Next(), Next())),
            "copy" => Done(client.CopyObjectAsync(Next(), Next())),
            "copy-no-overwrite" => Done(client.CopyObjectAsync(Next(), Next(), overwrite: false)),
            "delete" => Done(client.DeleteObjectAsync(Next())),
            "download-url" => await generator.GenerateDownloadUrlAsync(Next()),
            "upload-url" => await generator.GenerateUploadUrlAsync(Next()),
            "cloudfront-url" => await host.Services.GetRequiredKeyedService<IPreSignedUrlGenerator>("CloudFront")
                .GenerateDownloadUrlAsync(Next()),
            _ => throw new ArgumentException($"unknown call {call}"),
        };
        Console.WriteLine($"{call}: {result}");
    }
    catch (Exception e)
    {
        Console.WriteLine($"{call}: {e.GetType().Name}: {e.Message}");
    }
}

// Reads "KEY VALUE" and returns VALUE, handing KEY back through the out parameter.
string Swap(out string key)
{
    key = Next();
    return Next();
}

// Blocks on the task; GetAwaiter().GetResult() rethrows the task's own exception rather than an
// AggregateException, so the catch prints its real type.
static string Done(Task task)
{
    task.GetAwaiter().GetResult();
    return "ok";
}

string Use(string name)
{
    client = host.Services.GetRequiredKeyedService<IStorageClient>(name);
    generator = host.Services.GetRequiredKeyedService<IPreSignedUrlGenerator>(name);
    return name;
}
