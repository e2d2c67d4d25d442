/*
 * Tests how AuthService fails when a server refuses or never answers. A refused sign-in leaves no
 * tenant, no token and an unchanged AppPaths.CurrentTenantId. A sign-in that times out returns a
 * failed result rather than throwing, and a status refresh that times out keeps the tenant from an
 * earlier successful sign-in.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using PhotoBoothClient.Models;
using PhotoBoothClient.Services;
using Xunit;

namespace PhotoBoothClient.Tests;

public class AuthServiceTests
{
    [Fact]
    public async Task SignInIsRefusedWithTheServersMessage()
    {
        await using var server = await ServerFixture.StartAsync();
        // Cleared first, so the final assertion shows the refused login did not set a tenant.
        AppPaths.CurrentTenantId = "";
        var auth = new AuthService();

        var result = await auth.LoginAsync("operator@example.com", "secret", rememberDevice: false);

        Assert.False(result.Success);
        Assert.Equal("Sign-in is not available on this stand-in server.", result.ErrorMessage);
        Assert.Null(auth.CurrentTenant);
        Assert.Null(auth.CurrentToken);
        Assert.Equal("", AppPaths.CurrentTenantId);
    }

    [Fact]
    public async Task TimeoutsFailGentlyAndKeepTheCachedSession()
    {
        var url = ServerFixture.FreeUrl();
        await using var listener = WebApplication.Create();
        listener.Urls.Add(url);
        listener.MapPost("/api/auth/login", async (LoginRequest request, HttpContext context) =>
        {
            if (request.Email == "slow@example.com") await Task.Delay(Timeout.Infinite, context.RequestAborted);
            return Results.Json(new { success = true, jwtToken = "token", tenant = new { tenantId = "t1" } });
        });
        // This route never answers, so RefreshTenantStatusAsync can only end by timing out.
        listener.MapGet("/api/tenant/me", (HttpContext context) => Task.Delay(Timeout.Infinite, context.RequestAborted));
        await listener.StartAsync();
        App.ApiBaseUrl = url;
        var slow = new AuthService();
        var signedIn = new AuthService();
        await signedIn.LoginAsync("operator@example.com", "secret", rememberDevice: false);

        // Both wait out the 20s client timeout, side by side.
        var login = slow.LoginAsync("slow@example.com", "secret", rememberDevice: false);
        await signedIn.RefreshTenantStatusAsync();
        var result = await login;

        Assert.False(result.Success);
        Assert.StartsWith("Couldn't reach the licensing server", result.ErrorMessage);
        // Even after its refresh timed out, the signed-in service keeps tenant t1 and does not
        // mark the session as revoked.
        Assert.Equal("t1", signedIn.CurrentTenant?.TenantId);
        Assert.False(signedIn.SessionWasRevoked);
        signedIn.Logout();
    }
}
