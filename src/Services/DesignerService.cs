using System.IO;
using PhotoBoothClient.Models;

namespace PhotoBoothClient.Services;

/// <summary>
/// The account's own designs: the template folders in <see cref="AppPaths.CustomTemplatesRoot"/>,
/// never the bundled ones.
/// </summary>
public class DesignerService
{
    /// <summary>
    /// Read as TemplateService reads them but without the plan cap, so every design can still be
    /// opened or deleted.
    /// </summary>
    public List<PhotoTemplate> LoadAllDesigns()
    {
        return new TemplateService(AppPaths.CustomTemplatesRoot).LoadAvailableTemplates(int.MaxValue);
    }

    /// <summary>
    /// Removes the design's folder; an id that does not name a folder inside the root deletes
    /// nothing.
    /// </summary>
    public void Delete(string id)
    {
        var folder = EventSyncService.ResolveTemplateFolder(AppPaths.CustomTemplatesRoot, id);
        if (folder != null && Directory.Exists(folder))
            Directory.Delete(folder, recursive: true);
    }
}
