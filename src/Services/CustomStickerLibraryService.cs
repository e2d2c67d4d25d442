/*
 * Lists, resolves, saves and deletes sticker images kept in two folders: a bundled set and a
 * custom set where imported images are copied under new GUID names. LoadAll returns bundled
 * entries sorted by file name, followed by custom entries newest first. Ids are bare file names,
 * and Resolve checks the custom folder before the bundled one, so a custom file shadows a bundled
 * file with the same name.
 */
using System.IO;

namespace PhotoBoothClient.Services
{
    public record CustomStickerEntry(string Id, string ImagePath, bool IsBundled = false);

    public class CustomStickerLibraryService
    {
        /// <summary>
        /// Extensions are compared after lowercasing, so ".PNG" and ".Jpg" also match.
        /// </summary>
        private static readonly string[] SupportedExtensions = { ".jpg", ".jpeg", ".png" };

        public List<CustomStickerEntry> LoadAll()
        {
            var result = LoadBundled();
            result.AddRange(LoadCustomOnly());
            return result;
        }

        public List<CustomStickerEntry> LoadBundled()
        {
            var result = new List<CustomStickerEntry>();
            if (!Directory.Exists(AppPaths.BundledStickersRoot)) return result;
            // The Id is the bare file name, which Resolve later combines with each root folder.
            foreach (var f in Directory.GetFiles(AppPaths.BundledStickersRoot)
                .Where(p => SupportedExtensions.Contains(Path.GetExtension(p).ToLowerInvariant()))
                .OrderBy(Path.GetFileName))
            {
                result.Add(new CustomStickerEntry(Path.GetFileName(f), f, true));
            }

            return result;
        }

        public List<CustomStickerEntry> LoadCustomOnly()
        {
            var result = new List<CustomStickerEntry>();
            if (!Directory.Exists(AppPaths.CustomStickersRoot)) return result;
            // Custom stickers are ordered by file creation time, newest first, so the latest
            // import leads the custom part of the list.
            foreach (var f in Directory.GetFiles(AppPaths.CustomStickersRoot)
                .Where(p => SupportedExtensions.Contains(Path.GetExtension(p).ToLowerInvariant()))
                .OrderByDescending(File.GetCreationTimeUtc))
            {
                result.Add(new CustomStickerEntry(Path.GetFileName(f), f, false));
            }

            return result;
        }

        public string? Resolve(string? id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // The custom folder is checked first, so it wins when both folders hold the same id.
            var customPath = Path.Combine(AppPaths.CustomStickersRoot, id);
            if (File.Exists(customPath)) return customPath;
            var bundledPath = Path.Combine(AppPaths.BundledStickersRoot, id);
            return File.Exists(bundledPath) ? bundledPath : null;
        }

        public string SaveImage(string sourceFilePath)
        {
            Directory.CreateDirectory(AppPaths.CustomStickersRoot);
            // The source extension is kept unchanged, and LoadCustomOnly lists the copy only if
            // that extension is one of SupportedExtensions.
            var id = $"{Guid.NewGuid()}{Path.GetExtension(sourceFilePath)}";
            var dest = Path.Combine(AppPaths.CustomStickersRoot, id);
            File.Copy(sourceFilePath, dest, overwrite: true);
            return id;
        }

        public bool Delete(string id)
        {
            // Only the custom folder is searched, so a bundled id returns false unless a custom
            // file has the same name.
            if (string.IsNullOrEmpty(id)) return false;
            var path = Path.Combine(AppPaths.CustomStickersRoot, id);
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
    }
}
