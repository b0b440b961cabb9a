// Stand-in for the SELTANIA node's release channel: serves the newest release found in a folder.
using System.Security.Cryptography;

namespace SeltaniaNode;

// A release is a file named rentemex-<platform>-<version>.run, with optional notes in
// rentemex-<platform>-<version>.run.notes.txt beside it.
public static class Releases
{
    public static void MapReleases(this WebApplication app, string? folder)
    {
        var root = folder is null ? null : Path.GetFullPath(folder);

        app.MapGet("/releases/{platform}/latest", (string platform, HttpRequest request) =>
        {
            if (root is null || !Directory.Exists(root)) return Results.NotFound();
            var prefix = $"rentemex-{platform}-";
            var newest = Directory.GetFiles(root, prefix + "*.run")
                .Select(path => (path, name: Path.GetFileName(path)))
                .Select(f => (f.path, f.name, ok: Version.TryParse(f.name[prefix.Length..^".run".Length], out var v), version: v))
                .Where(f => f.ok)
                .OrderByDescending(f => f.version)
                .FirstOrDefault();
            if (newest.path is null) return Results.NotFound();
            var notesPath = newest.path + ".notes.txt";
            return Results.Json(new
            {
                version = newest.version!.ToString(),
                notes = File.Exists(notesPath) ? File.ReadAllText(notesPath).Trim() : "",
                file = newest.name,
                url = $"{request.Scheme}://{request.Host}/releases/files/{Uri.EscapeDataString(newest.name)}",
                sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(newest.path))),
            });
        });

        app.MapGet("/releases/files/{name}", (string name) =>
        {
            // Only a plain file name inside the folder is served.
            var path = root is null ? null : Path.Combine(root, Path.GetFileName(name));
            return path is not null && File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
        });
    }
}
