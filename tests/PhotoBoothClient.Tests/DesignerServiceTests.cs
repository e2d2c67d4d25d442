/*
 * Checks that DesignerService.Delete removes a custom design by id, and that an id reaching out of
 * the custom templates root with ".." leaves the folder it points at in place.
 */
using PhotoBoothClient.Services;
using Xunit;

namespace PhotoBoothClient.Tests;

public class DesignerServiceTests
{
    [Fact]
    public void DeleteRemovesTheDesignAndAnIdLeavingTheRootDeletesNothing()
    {
        AppPaths.CurrentTenantId = "designer-tenant";
        TemplateServiceTests.WriteTemplate(AppPaths.CustomTemplatesRoot, "design-a", "Mine");
        var outside = Path.Combine(AppPaths.TenantDataRoot, "Outside");
        Directory.CreateDirectory(outside);
        var service = new DesignerService();

        service.Delete("design-a");
        // This id climbs out of the custom templates root; the Exists check below expects Delete
        // to leave Outside untouched.
        service.Delete("../Outside");

        Assert.DoesNotContain(service.LoadAllDesigns(), t => t.Id == "design-a");
        Assert.True(Directory.Exists(outside));
    }
}
