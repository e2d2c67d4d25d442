/*
 * Checks the two AI generation services against in-process HTTP servers. A portrait request sends
 * a photo file and gets back an image file; a background request sends only a prompt and gets back
 * a PNG. Failures surface as each service's own exception type. Each test points App.ApiBaseUrl at
 * its server before calling a service, and the error tests start bare WebApplication listeners
 * that map only the routes they need.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using PhotoBoothClient.Services;
using Xunit;

namespace PhotoBoothClient.Tests;

public class AiGenerationTests
{
    /// <summary>
    /// Writes a tiny fixed byte sequence as guest.jpg under the shared test root; every call
    /// overwrites the same path.
    /// </summary>
    private static string WritePhoto()
    {
        var photo = Path.Combine(TestEnvironment.Root, "guest.jpg");
        File.WriteAllBytes(photo, [0xFF, 0xD8, 0xFF, 0xE0, 0xFF, 0xD9]);
        return photo;
    }

    [Fact]
    public async Task PortraitRequestReturnsAnImageFile()
    {
        await using var server = await ServerFixture.StartAsync();
        var photo = WritePhoto();

        // The assertion below expects the result file to hold exactly the bytes of the uploaded
        // photo.
        var result = await new AiPortraitGenerationService(new AuthService()).GenerateAsync(photo, "as a knight");

        Assert.Equal(File.ReadAllBytes(photo), File.ReadAllBytes(result.ImagePath));
        File.Delete(result.ImagePath);
    }

    [Fact]
    public async Task BackgroundRequestReturnsAnImageFile()
    {
        await using var server = await ServerFixture.StartAsync();

        var path = await new AiBackgroundGenerationService(new AuthService()).GenerateAsync("a sunset beach");

        // Only the first four bytes are compared: 0x89 followed by 'P', 'N' and 'G', which is how
        // a PNG signature begins.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(path)[..4]);
        File.Delete(path);
    }

    [Fact]
    public async Task InsufficientCreditSurfacesAsItsErrorCode()
    {
        // FreeUrl gives a loopback port that was free a moment ago; the minimal app below serves
        // only the portrait route.
        var url = ServerFixture.FreeUrl();
        await using var listener = WebApplication.Create();
        listener.Urls.Add(url);
        // Answers 402 with a JSON body carrying both message and error; the test expects ErrorCode
        // to be taken from the error field.
        listener.MapPost("/api/ai-portrait/generate", () =>
            Results.Json(new { message = "Not enough AI credit.", error = "insufficient_credit" }, statusCode: 402));
        await listener.StartAsync();
        // Set only after StartAsync, so the service is pointed at an address where something
        // already listens.
        App.ApiBaseUrl = url;

        var ex = await Assert.ThrowsAsync<AiPortraitGenerationException>(() =>
            new AiPortraitGenerationService(new AuthService()).GenerateAsync(WritePhoto(), "as a knight"));

        Assert.Equal("insufficient_credit", ex.ErrorCode);
    }

    [Fact]
    public async Task ErrorWithoutJsonBodyFallsBackToTheStatusCode()
    {
        var url = ServerFixture.FreeUrl();
        await using var listener = WebApplication.Create();
        listener.Urls.Add(url);
        // An HTML body carries no JSON the services can read, so neither service can take a
        // message or code from it.
        listener.MapPost("/api/ai-portrait/generate", () => Results.Text("<html>Bad Gateway</html>", "text/html", statusCode: 502));
        listener.MapPost("/api/ai-background/generate", () => Results.Text("<html>Bad Gateway</html>", "text/html", statusCode: 502));
        await listener.StartAsync();
        App.ApiBaseUrl = url;

        var portrait = await Assert.ThrowsAsync<AiPortraitGenerationException>(() =>
            new AiPortraitGenerationService(new AuthService()).GenerateAsync(WritePhoto(), "as a knight"));
        var background = await Assert.ThrowsAsync<AiBackgroundGenerationException>(() =>
            new AiBackgroundGenerationService(new AuthService()).GenerateAsync("a sunset beach"));

        // With no body to read, each service builds its message from the status code, and their
        // wording differs: 502 gives "Image transformation failed (502)." for portraits and "Image
        // generation failed (502)." for backgrounds.
        Assert.Equal("Image transformation failed (502).", portrait.Message);
        Assert.Equal("Image generation failed (502).", background.Message);
    }
}
