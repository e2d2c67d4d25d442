using PhotoBoothClient.Services;
using Xunit;

namespace PhotoBoothClient.Tests;

public class AuthServiceTests
{
    [Fact]
    public async Task SignInIsRefusedWithTheServersMessage()
    {
        await using var server = await ServerFixture.StartAsync();
        AppPaths.CurrentTenantId = "";
        var auth = new AuthService();

        var result = await auth.LoginAsync("operator@example.com", "secret", rememberDevice: false);

        Assert.False(result.Success);
        Assert.Equal("Sign-in is not available on this stand-in server.", result.ErrorMessage);
        Assert.Null(auth.CurrentTenant);
        Assert.Null(auth.CurrentToken);
        Assert.Equal("", AppPaths.CurrentTenantId);
    }
}
