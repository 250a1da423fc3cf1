// Stand-in for the Central's public installer API: GET /api/public/{name} answers with the file {name}.zip from the
// folder given as the first argument and its SHA-256 (hex) in the header x-bf-sha256; 404 where there is no such file.
using System.Security.Cryptography;

var folder = args[0];
var app = WebApplication.Create(args.Skip(1).ToArray());
app.MapGet("/api/public/{name}", (string name, HttpResponse response) =>
{
    var file = Path.Combine(folder, name + ".zip");
    if (!File.Exists(file)) return Results.NotFound();
    using (var stream = File.OpenRead(file)) response.Headers["x-bf-sha256"] = Convert.ToHexString(SHA256.HashData(stream));
    return Results.File(file, "application/zip");
});
app.Run();
