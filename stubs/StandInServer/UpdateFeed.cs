// Part of the stand-in server for development on this machine.
// Stands in for the update feed: GET /api/release describes the update package zip this server
// was started with (--update-package <zip> --update-version <version>), with its SHA-256
// computed from the file, and serves that file. Started without one, /api/release answers 404.

using System.Security.Cryptography;

namespace StandInServer;

public static class UpdateFeed
{
    /// <summary>Maps the feed; returns false (after saying why) when the options are unusable.</summary>
    public static bool Map(WebApplication app, IConfiguration config)
    {
        var package = config["update-package"];
        var version = config["update-version"];
        if (string.IsNullOrWhiteSpace(package) && string.IsNullOrWhiteSpace(version))
        {
            app.MapGet("/api/release", () => Api.Error(404, "no update package; start the server with --update-package <zip> --update-version <version>"));
            return true;
        }
        if (string.IsNullOrWhiteSpace(package) || string.IsNullOrWhiteSpace(version))
        {
            Console.Error.WriteLine("--update-package and --update-version go together.");
            return false;
        }
        var path = Path.GetFullPath(package);
        if (!IsZip(path))
        {
            Console.Error.WriteLine($"--update-package '{package}' is not a readable zip file.");
            return false;
        }
        var fileName = Path.GetFileName(path);
        Console.WriteLine($"[update] Offering version {version}: {fileName}");

        app.MapGet("/api/release", async (HttpRequest request) =>
        {
            // Hashed on every request, so the manifest always matches the file as served.
            await using var stream = File.OpenRead(path);
            var sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, request.HttpContext.RequestAborted));
            var serverBase = request.ServerBase();
            return Results.Json(new
            {
                version,
                downloadUrl = $"{serverBase}/downloads/{Uri.EscapeDataString(fileName)}",
                sha256,
                releaseNotesUrl = $"{serverBase}/release-notes/{Uri.EscapeDataString(version)}",
            });
        });

        app.MapGet("/downloads/{name}", (string name) =>
            name == fileName ? Results.File(path, "application/zip", fileName) : Results.NotFound());

        app.MapGet("/release-notes/{v}", (string v) =>
            v == version
                ? Api.Page($"Release notes for {version} (stand-in)",
                    $"Version {version} is the update package {fileName} this development stand-in server was started with.",
                    "The stand-in has no release notes of its own.")
                : Results.NotFound());
        return true;
    }

    private static bool IsZip(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            Span<byte> head = stackalloc byte[4];
            // A zip starts with a local file header, or with the end record when it is empty.
            return stream.ReadAtLeast(head, 4, throwOnEndOfStream: false) == 4
                   && head[0] == (byte)'P' && head[1] == (byte)'K'
                   && ((head[2] == 3 && head[3] == 4) || (head[2] == 5 && head[3] == 6));
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
