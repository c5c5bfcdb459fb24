// A small working replacement for the TelvaLix server, which can't be had here. It serves the files
// of a folder as assets, the way TelvaLixApiClient downloads and uploads them:
//   TelvaLixServer <folder> <address, e.g. http://localhost:5080>
// GET /assets lists the open request that the web page would post to the local service for each
// asset; GET /assets/{id}/content answers its bytes to the asset's token; PUT /asset_sync saves an
// upload, or keeps it as a conflicted copy (under <folder>/conflicts) when its version is not the
// current one. Ids, tokens and versions are kept in <folder>/.telvalix-server.json: delete it to make
// the server forget them.
using System.Security.Cryptography;
using System.Text.Json;
using LocalFiles.Common;

namespace TelvaLixServer;

public record Asset(int Id, string Name, string Path, string Token, string Version);

public class AssetServer
{
    private const string StateFileName = ".telvalix-server.json";

    private readonly string _folder;
    private readonly string _address;
    private readonly List<Asset> _assets;
    private readonly Lock _lock = new();

    public AssetServer(string folder, string address)
    {
        _folder = Path.GetFullPath(folder);
        _address = address.TrimEnd('/');
        var state = Path.Combine(_folder, StateFileName);
        _assets = File.Exists(state) ? JsonSerializer.Deserialize<List<Asset>>(File.ReadAllText(state))! : [];
        var newFiles = Directory.GetFiles(_folder).Order(StringComparer.Ordinal)
            .Where(path => !Path.GetFileName(path).StartsWith('.') && _assets.All(a => a.Path != path));
        foreach (var path in newFiles)
        {
            _assets.Add(NewAsset(Path.GetFileName(path), path));
        }
        Save();
    }

    public static WebApplication Create(string folder, string address)
    {
        var server = new AssetServer(folder, address);
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(address);
        var app = builder.Build();
        app.MapGet("/assets", server.List);
        app.MapGet("/assets/{id:int}/content", server.Content);
        app.MapPut("/asset_sync", server.Sync);
        return app;
    }

    public static void Main(string[] args) => Create(args[0], args[1]).Run();

    private IResult List()
    {
        lock (_lock)
        {
            return Results.Json(_assets.Select(a => new OpenFileRequest(a.Name, Url(a), a.Token, a.Id, a.Version, Checksum(a.Path))));
        }
    }

    private IResult Content(int id, HttpRequest request)
    {
        var asset = Find(a => a.Id == id);
        if (asset == null)
        {
            return Results.NotFound();
        }
        if (asset.Token != request.Headers["Authentication"])
        {
            return Results.Unauthorized();
        }
        return Results.File(File.ReadAllBytes(asset.Path), "application/octet-stream", asset.Name);
    }

    private async Task<IResult> Sync(HttpRequest request)
    {
        var asset = Find(a => a.Token == request.Headers["Authentication"]);
        if (asset == null)
        {
            return Results.Json(new Response("The access token is not valid."), statusCode: StatusCodes.Status403Forbidden);
        }
        using var body = new MemoryStream();
        await request.Body.CopyToAsync(body);

        lock (_lock)
        {
            if (asset.Version != request.Headers["VersionToken"])
            {
                var name = $"{Path.GetFileNameWithoutExtension(asset.Name)} (conflicted copy {_assets.Count + 1}){Path.GetExtension(asset.Name)}";
                var copy = NewAsset(name, Path.Combine(_folder, "conflicts", name));
                Directory.CreateDirectory(Path.GetDirectoryName(copy.Path)!);
                File.WriteAllBytes(copy.Path, body.ToArray());
                _assets.Add(copy);
                Save();
                return Results.Json(Answer(copy, $"A newer version of {asset.Name} exists; your changes were saved as \"{name}\"."), statusCode: StatusCodes.Status409Conflict);
            }
            File.WriteAllBytes(asset.Path, body.ToArray());
            var updated = asset with { Version = NewToken() };
            _assets[_assets.IndexOf(asset)] = updated;
            Save();
            return Results.Json(Answer(updated, "Saved"));
        }
    }

    private Asset? Find(Func<Asset, bool> match)
    {
        lock (_lock)
        {
            return _assets.FirstOrDefault(match);
        }
    }

    private Asset NewAsset(string name, string path) =>
        new(_assets.Select(a => a.Id).DefaultIfEmpty(0).Max() + 1, name, path, NewToken(), NewToken());

    private OpenFileResponse Answer(Asset asset, string message) =>
        new(asset.Name, Url(asset), asset.Token, asset.Id, asset.Version, Checksum(asset.Path), message);

    private string Url(Asset asset) => $"{_address}/assets/{asset.Id}/content";

    private static string NewToken() => Guid.NewGuid().ToString("N");

    private static string Checksum(string path) => Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(path)));

    private void Save() => File.WriteAllText(Path.Combine(_folder, StateFileName), JsonSerializer.Serialize(_assets));
}
