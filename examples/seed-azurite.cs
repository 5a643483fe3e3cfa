// Uploads files into a public container of a local Azurite, so the example's products command has a catalogue.
// usage: dotnet run seed-azurite.cs -- <baseAddress> <container/path> <file>...
#:package Azure.Storage.Blobs@12.30.1
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

var (baseAddress, productsPath) = (args[0], args[1]);
var service = new BlobServiceClient("DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;" +
    "AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;" +
    $"BlobEndpoint={baseAddress};");
var parts = productsPath.Split('/', 2);
var container = service.GetBlobContainerClient(parts[0]);
container.CreateIfNotExists(PublicAccessType.BlobContainer);

foreach (var file in args.Skip(2))
{
    container.GetBlobClient($"{parts[1]}/{Path.GetFileName(file)}").Upload(file, overwrite: true);
    Console.WriteLine($"uploaded {file}");
}
