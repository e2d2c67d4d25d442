// STAND-IN for the cloud's AI image routes. Image generation is a renderer, so each answer is
// computed from its input: a portrait returns the submitted photo, a background is a solid
// colour derived from the prompt. Test-preview generations and reference images are kept in
// memory for as long as the server runs.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace PhotoBoothClient.Stubs.ApiServer;

public static class AiRoutes
{
    private record TestGeneration(string GenerationId, string DisplayName, string Prompt, string? PortraitPreviewFileName,
        string? ArtPreviewFileName, DateTime CreatedUtc, string EventLabel, byte[] Image);

    private record BackgroundRequest(string Prompt);

    public static WebApplication MapAiRoutes(this WebApplication app)
    {
        var generations = new ConcurrentQueue<TestGeneration>();
        var references = new ConcurrentDictionary<string, byte[]>();
        var generationsUsed = 0;

        app.MapPost("/api/ai-portrait/generate", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            using var photo = new MemoryStream();
            await form.Files.GetFile("photo")!.CopyToAsync(photo);
            // Test-preview requests are recorded, so the history and free-to-use lists show them.
            if (form.ContainsKey("testPreviewEventId"))
            {
                string? Field(string name) => form.TryGetValue(name, out var value) ? value.ToString() : null;
                generations.Enqueue(new TestGeneration(Guid.NewGuid().ToString("N"), Field("testPreviewDisplayName") ?? "",
                    Field("prompt") ?? "", Field("testPreviewPortraitPreviewFileName"), Field("testPreviewArtPreviewFileName"),
                    DateTime.UtcNow, Field("testPreviewEventId")!, photo.ToArray()));
            }
            return Results.Json(new
            {
                imageBase64 = Convert.ToBase64String(photo.ToArray()),
                generationsUsed = Interlocked.Increment(ref generationsUsed),
                creditBalancePhp = 0m,
            });
        });

        app.MapGet("/api/ai-portrait-test-generations", () => Results.Json(generations.Select(g => new
        {
            generationId = g.GenerationId, displayName = g.DisplayName, prompt = g.Prompt,
            portraitPreviewFileName = g.PortraitPreviewFileName, artPreviewFileName = g.ArtPreviewFileName,
            amountPhp = 0m, createdUtc = g.CreatedUtc, eventLabel = g.EventLabel,
        })));
        app.MapGet("/api/ai-portrait-test-generations/{id}/image", (string id) =>
            generations.FirstOrDefault(g => g.GenerationId == id) is { } g ? Results.File(g.Image, "image/jpeg") : Results.NotFound());

        app.MapGet("/api/ai-portrait/free-to-use", () => Results.Json(Combos(generations).Select(c => new
        {
            comboHash = c.Key, comboDisplayName = c.Value.DisplayName,
            portraitPreviewFileName = c.Value.PortraitPreviewFileName, artPreviewFileName = c.Value.ArtPreviewFileName,
            createdUtc = c.Value.CreatedUtc,
        })));
        app.MapGet("/api/ai-portrait/free-to-use/{hash}/image", (string hash) =>
            Combos(generations).TryGetValue(hash, out var g) ? Results.File(g.Image, "image/jpeg") : Results.NotFound());

        app.MapPost("/api/ai-background/generate", (BackgroundRequest body) =>
        {
            var colour = SHA256.HashData(Encoding.UTF8.GetBytes(body.Prompt));
            return Results.Json(new { imageBase64 = Convert.ToBase64String(SolidPng(1920, 1080, colour[0], colour[1], colour[2])) });
        });

        app.MapPost("/api/events/{id}/ai-portrait-reference/{slot}", async (string id, string slot, HttpRequest request) =>
        {
            using var image = new MemoryStream();
            await request.Body.CopyToAsync(image);
            references[$"{id}/{slot}"] = image.ToArray();
            return Results.NoContent();
        });
        app.MapGet("/api/events/{id}/ai-portrait-reference/{slot}", (string id, string slot) =>
            references.TryGetValue($"{id}/{slot}", out var image) ? Results.File(image, "image/jpeg") : Results.NotFound());
        app.MapDelete("/api/events/{id}/ai-portrait-reference/{slot}", (string id, string slot) =>
        {
            references.TryRemove($"{id}/{slot}", out _);
            return Results.NoContent();
        });
        return app;
    }

    /// <summary>
    /// One combo per portrait and art preview pair, keyed by a hash of the pair; the latest
    /// generation of the pair gives its name, date and image.
    /// </summary>
    private static Dictionary<string, TestGeneration> Combos(IEnumerable<TestGeneration> generations) =>
        generations.GroupBy(g => (g.PortraitPreviewFileName, g.ArtPreviewFileName)).ToDictionary(
            pair => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{pair.Key.PortraitPreviewFileName}|{pair.Key.ArtPreviewFileName}")))[..16],
            pair => pair.Last());

    /// <summary>
    /// A solid-colour 8-bit RGB PNG: the signature, IHDR, one zlib-compressed IDAT of unfiltered
    /// rows, and IEND.
    /// </summary>
    private static byte[] SolidPng(int width, int height, byte r, byte g, byte b)
    {
        // Each row starts with filter type 0 (none).
        var row = new byte[1 + width * 3];
        for (var x = 0; x < width; x++) { row[1 + x * 3] = r; row[2 + x * 3] = g; row[3 + x * 3] = b; }
        using var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
            for (var y = 0; y < height; y++) zlib.Write(row);

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; // bit depth
        header[9] = 2; // colour type RGB
        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        WriteChunk(png, "IHDR", header);
        WriteChunk(png, "IDAT", pixels.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream png, string type, byte[] data)
    {
        byte[] typeAndData = [.. Encoding.ASCII.GetBytes(type), .. data];
        var number = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(typeAndData);
        // The CRC covers the chunk type and data, not the length.
        BinaryPrimitives.WriteUInt32BigEndian(number, Crc32(typeAndData));
        png.Write(number);
    }

    private static uint Crc32(byte[] bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
