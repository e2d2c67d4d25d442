/*
 * Tests how TemplateService merges a bundled and a custom template folder, and how it counts the
 * shots a template needs. A template is a folder holding manifest.json and, by default,
 * thumbnail.png, as written by WriteTemplate, which DesignerServiceTests also uses.
 */
using PhotoBoothClient.Models;
using PhotoBoothClient.Services;
using Xunit;

namespace PhotoBoothClient.Tests;

public class TemplateServiceTests
{
    /// <summary>
    /// Each manifest has one 10 by 10 slot at the origin; with withThumbnail false, the folder has
    /// no thumbnail.png.
    /// </summary>
    internal static void WriteTemplate(string root, string id, string name, bool withThumbnail = true)
    {
        var dir = Path.Combine(root, id);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "manifest.json"), $$"""{ "name": "{{name}}", "slots": [ { "x": 0, "y": 0, "width": 10, "height": 10 } ] }""");
        if (withThumbnail) File.WriteAllBytes(Path.Combine(dir, "thumbnail.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
    }

    [Fact]
    public void BundledWinsOnASharedIdFoldersWithoutThumbnailAreSkippedAndTheCapKeepsTheOldest()
    {
        var bundled = Path.Combine(TestEnvironment.Root, "Bundled");
        var custom = Path.Combine(TestEnvironment.Root, "Custom");
        WriteTemplate(bundled, "strip-3", "Bundled strip");
        WriteTemplate(bundled, "a-no-thumbnail", "No thumbnail", withThumbnail: false);
        WriteTemplate(custom, "strip-3", "Downloaded strip");
        WriteTemplate(custom, "b-one", "One");
        WriteTemplate(custom, "b-two", "Two");
        // Set after the files are written: on Linux this is the folder's write time.
        Directory.SetCreationTimeUtc(Path.Combine(custom, "b-one"), new DateTime(2025, 1, 2));
        Directory.SetCreationTimeUtc(Path.Combine(custom, "b-two"), new DateTime(2025, 1, 1));

        // With a cap of 2: bundled strip-3 wins over the custom strip-3, a-no-thumbnail is
        // skipped, and of b-one and b-two only the older b-two fits.
        var templates = new TemplateService(bundled, custom).LoadAvailableTemplates(2);

        Assert.Equal(new[] { "strip-3", "b-two" }, templates.Select(t => t.Id));
        Assert.Equal("Bundled strip", templates[0].Name);
        // The thumbnail path points into the bundled folder, which confirms the bundled copy of
        // strip-3 was chosen.
        Assert.Equal(Path.Combine(bundled, "strip-3", "thumbnail.png"), templates[0].ThumbnailPath);
    }

    [Fact]
    public void RequiredShotCountIsTheHighestPhotoNumberWhenSlotsShareANumber()
    {
        var template = new PhotoTemplate
        {
            Slots = new() { new PhotoSlot { PhotoNumber = 1 }, new PhotoSlot { PhotoNumber = 2 }, new PhotoSlot { PhotoNumber = 2 } },
        };

        // Slots numbered 1, 2 and 2 give 2, the highest number, not 3, the number of slots.
        Assert.Equal(2, TemplateService.RequiredShotCount(template));
    }
}
