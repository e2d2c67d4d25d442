/*
 * Signs the booth into a tenant account through the licensing API, then keeps the resulting tenant
 * and JWT in memory. If asked, it also saves them as a DPAPI-encrypted blob so TryRestoreSession
 * can skip the login screen on a later launch. A successful LoginAsync or TryRestoreSession sets
 * four things together: CurrentTenant, CurrentToken, the shared client's Authorization header and
 * AppPaths.CurrentTenantId, which redirects every per-tenant data folder. When the server demands
 * a password change, the login result is held back and only saved to disk by
 * OnPasswordChangeCompleted. RefreshTenantStatusAsync later re-reads the subscription and feature
 * flags, and it tells a revoked session apart from a network hiccup.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using PhotoBoothClient.Models;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PhotoBoothClient.Services;

public class AuthService
{
    /// <summary>
    /// One client is shared by every call here. LoginAsync and TryRestoreSession set its default
    /// Authorization header, so ChangePasswordAsync and RefreshTenantStatusAsync go out as the
    /// signed-in tenant.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// These hold the last successful login result and the remember-device choice, so
    /// OnPasswordChangeCompleted can finish what LoginAsync deferred.
    /// </summary>
    private AuthResult? _pendingLoginResult;
    private bool _rememberDevicePending;

    /// <summary>
    /// This path sits directly under LocalAppData\PhotoBooth, outside AppPaths.TenantDataRoot, so
    /// there is a single cached session per Windows user whichever tenant signed in; each
    /// remembered login overwrites it.
    /// </summary>
    private static readonly string SessionCachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PhotoBooth", "session.bin");

    public Tenant? CurrentTenant { get; private set; }
    /// <summary>
    /// Holds the raw JWT. AiPortraitReferenceImageService reads it to build its own authenticated
    /// clients.
    /// </summary>
    public string? CurrentToken { get; private set; }

    public AuthService()
    {
        // With a 20-second timeout, an expiry surfaces as TaskCanceledException, which each
        // network method below catches.
        _http = new HttpClient { BaseAddress = new Uri(App.ApiBaseUrl), Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>
    /// Returns a failed AuthResult instead of throwing for HTTP errors, empty or unsuccessful
    /// bodies, tenants that can't log in, unreachable servers and timeouts. Service state is only
    /// changed once every check has passed.
    /// </summary>
    public async Task<AuthResult> LoginAsync(string email, string password, bool rememberDevice)
    {
        try
        {
            var request = new LoginRequest
            {
                Email = email,
                Password = password,
                DeviceId = GetOrCreateDeviceId()
            };

            var response = await _http.PostAsJsonAsync("/api/auth/login", request);
            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync();
                // For a non-2xx response the body goes to FriendlyError, which only parses it for
                // a 403.
                return new AuthResult { Success = false, ErrorMessage = FriendlyError(response.StatusCode, errorBody) };
            }

            var result = await response.Content.ReadFromJsonAsync<AuthResult>();
            // A 200 whose JSON is null, says Success false or has no tenant counts as a failure,
            // so CurrentTenant is never null after a successful login.
            if (result is null || !result.Success || result.Tenant is null)
            {
                return new AuthResult { Success = false, ErrorMessage = "Unexpected response from server." };
            }

            // This is checked on the client even after a server success, so a tenant that got a
            // token but is marked unable to log in is turned away before any state is set.
            if (!result.Tenant.CanLogin)
            {
                // A paused trial has a different remedy than an unpaid/expired
                // subscription, same login-block outcome though.
                string message = result.Tenant.SubscriptionStatus == "trial_paused"
                    ? "This account's trial is currently paused. Contact your provider to resume it before signing in."
                    : "This account's subscription is not active. Please renew to continue.";
                return new AuthResult { Success = false, ErrorMessage = message };
            }

            // These assignments make the session live. Setting CurrentTenantId points every
            // AppPaths per-tenant folder at this tenant from now on.
            CurrentTenant = result.Tenant;
            CurrentToken = result.JwtToken;
            AppPaths.CurrentTenantId = result.Tenant.TenantId;
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", result.JwtToken);

            // Stored even when rememberDevice is false, because OnPasswordChangeCompleted still
            // clears MustChangePassword on this same instance.
            _pendingLoginResult = result;
            _rememberDevicePending = rememberDevice;

            // Don't persist a session that is still waiting on a mandatory
            // credential change — otherwise closing the app before completing
            // it would bypass the prompt and silently restore a usable session.
            if (rememberDevice && !result.MustChangePassword)
            {
                SaveSessionToDisk(result);
            }

            // This is the same object stored in _pendingLoginResult, so the caller's copy sees
            // MustChangePassword turn false after OnPasswordChangeCompleted.
            return result;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // TaskCanceledException is the 20s client timeout on a slow or unreachable server.
            return new AuthResult { Success = false, ErrorMessage = $"Couldn't reach the licensing server: {ex.Message}" };
        }
    }

    /// <summary>
    /// Returns null on success, otherwise a message for the user; it relies on the Authorization
    /// header set at login. A 401 means the current password was wrong, and any other failure shows
    /// the raw response body if there is one.
    /// </summary>
    public async Task<string?> ChangePasswordAsync(string currentPassword, string newPassword)
    {
        try
        {
            var response = await _http.PostAsJsonAsync("/api/auth/change-password",
                new ChangePasswordRequest { CurrentPassword = currentPassword, NewPassword = newPassword });

            if (response.IsSuccessStatusCode) return null;

            if (response.StatusCode == HttpStatusCode.Unauthorized) return "Current password is incorrect.";
            var body = await response.Content.ReadAsStringAsync();
            return string.IsNullOrWhiteSpace(body) ? "Couldn't change password." : body;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return $"Couldn't reach the licensing server: {ex.Message}";
        }
    }

    /// <summary>Called once the password change succeeds, so the session
    /// (already minted in LoginAsync) can be kept — not re-minted.</summary>
    public void OnPasswordChangeCompleted()
    {
        // Does nothing when no login happened in this run, for example when the session was
        // restored from disk.
        if (_pendingLoginResult is null) return;
        _pendingLoginResult.MustChangePassword = false;
        if (_rememberDevicePending)
        {
            SaveSessionToDisk(_pendingLoginResult);
        }
    }

    /// <summary>
    /// Rebuilds the session from the blob SaveSessionToDisk wrote, without contacting the server.
    /// It returns false and leaves state untouched if the file is missing, can't be decrypted or
    /// parsed, has an expired TokenExpiresUtc, or holds a tenant that can't log in. The flags come
    /// from the cached copy, so RefreshTenantStatusAsync is needed to get current values.
    /// </summary>
    public bool TryRestoreSession()
    {
        try
        {
            if (!File.Exists(SessionCachePath)) return false;

            var encrypted = File.ReadAllBytes(SessionCachePath);
            // LocalMachine scope means only this machine can decrypt the blob; a session.bin
            // copied from elsewhere throws and ends in the catch below.
            var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.LocalMachine);
            var json = Encoding.UTF8.GetString(decrypted);
            var result = JsonSerializer.Deserialize<AuthResult>(json);

            if (result?.Tenant is null) return false;
            // An expired token returns false but leaves the file on disk until a new remembered
            // login or Logout replaces or deletes it.
            if (result.TokenExpiresUtc < DateTime.UtcNow) return false;
            if (!result.Tenant.CanLogin) return false;

            CurrentTenant = result.Tenant;
            CurrentToken = result.JwtToken;
            AppPaths.CurrentTenantId = result.Tenant.TenantId;
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", result.JwtToken);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>True when the last <see cref="RefreshTenantStatusAsync"/> got a
    /// hard 401/404 (token revoked) rather than a transient failure — safe to
    /// force a fresh sign-in for that case (and only that case; a flaky network
    /// hit must NOT lock someone out of a session they could otherwise keep
    /// using).</summary>
    public bool SessionWasRevoked { get; private set; }

    /// <summary>Fresh read of the tenant's subscription status, so an expiry
    /// while the cached session was valid gets caught instead of lasting the
    /// whole cache's lifetime.</summary>
    public async Task RefreshTenantStatusAsync()
    {
        // Without a session there is nothing to refresh, and SessionWasRevoked keeps whatever
        // value it had.
        if (CurrentTenant is null) return;
        // Reset first, so an earlier revocation doesn't linger after a successful refresh or a
        // transient failure.
        SessionWasRevoked = false;

        try
        {
            var response = await _http.GetAsync("/api/tenant/me");
            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.NotFound)
            {
                // Token revoked or tenant gone — don't keep serving this session
                // from the cached disk blob on the next launch either.
                Logout();
                SessionWasRevoked = true;
                return;
            }
            if (!response.IsSuccessStatusCode) return; // transient error — keep the cached session

            var status = await response.Content.ReadFromJsonAsync<TenantStatusDto>();
            // A 2xx response with a null JSON body changes nothing.
            if (status is null) return;

            // Values are copied onto the existing Tenant instance instead of replacing it, so
            // every holder of CurrentTenant sees them. Name and branding aren't in this response
            // and stay as they were cached. The changes live in memory only; session.bin keeps the
            // login-time copy.
            CurrentTenant.SubscriptionStatus = status.SubscriptionStatus;
            CurrentTenant.SubscriptionExpiresUtc = status.SubscriptionExpiresUtc;
            CurrentTenant.PlanCadence = status.PlanCadence;
            CurrentTenant.MaxTemplates = status.MaxTemplates;
            CurrentTenant.AllowCustomTemplates = status.AllowCustomTemplates;
            CurrentTenant.AllowCloudGallery = status.AllowCloudGallery;
            CurrentTenant.AllowWelcomeScreen = status.AllowWelcomeScreen;
            CurrentTenant.AllowOnlineSharingStation = status.AllowOnlineSharingStation;
            CurrentTenant.AllowVirtualBackground = status.AllowVirtualBackground;
            CurrentTenant.AllowEventReports = status.AllowEventReports;
            CurrentTenant.AllowAiBackgroundGeneration = status.AllowAiBackgroundGeneration;
            CurrentTenant.AiBackgroundMonthlyLimit = status.AiBackgroundMonthlyLimit;
            CurrentTenant.AiBackgroundGenerationsUsed = status.AiBackgroundGenerationsUsed;
            CurrentTenant.AllowAiPortraitGeneration = status.AllowAiPortraitGeneration;
            CurrentTenant.AiPortraitMonthlyLimit = status.AiPortraitMonthlyLimit;
            CurrentTenant.AiPortraitGenerationsUsed = status.AiPortraitGenerationsUsed;
            CurrentTenant.AiCreditBalancePhp = status.AiCreditBalancePhp;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // No connectivity or the 20s client timeout — keep the cached session.
        }
    }

    /// <summary>
    /// Describes the /api/tenant/me response. ReadFromJsonAsync uses web defaults, so JSON names
    /// match these properties case-insensitively.
    /// </summary>
    private class TenantStatusDto
    {
        public string SubscriptionStatus { get; set; } = "";
        public DateTime SubscriptionExpiresUtc { get; set; }
        public string? PlanCadence { get; set; }
        public int MaxTemplates { get; set; }
        public bool AllowCustomTemplates { get; set; }
        public bool AllowCloudGallery { get; set; }
        public bool AllowWelcomeScreen { get; set; }
        public bool AllowOnlineSharingStation { get; set; }
        public bool AllowVirtualBackground { get; set; }
        public bool AllowEventReports { get; set; }
        public bool AllowAiBackgroundGeneration { get; set; }
        public int AiBackgroundMonthlyLimit { get; set; }
        public int AiBackgroundGenerationsUsed { get; set; }
        public bool AllowAiPortraitGeneration { get; set; }
        public int AiPortraitMonthlyLimit { get; set; }
        public int AiPortraitGenerationsUsed { get; set; }
        public decimal AiCreditBalancePhp { get; set; }
    }

    /// <summary>
    /// RefreshTenantStatusAsync also calls this on revocation. Deleting session.bin stops
    /// TryRestoreSession from bringing the session back, and the empty tenant id sends AppPaths to
    /// the _signedout folder.
    /// </summary>
    public void Logout()
    {
        CurrentTenant = null;
        CurrentToken = null;
        AppPaths.CurrentTenantId = "";
        if (File.Exists(SessionCachePath)) File.Delete(SessionCachePath);
    }

    /// <summary>
    /// Serializes the whole AuthResult, token and tenant included, and encrypts it before writing.
    /// A damaged file only makes TryRestoreSession return false, since it catches every failure.
    /// </summary>
    private void SaveSessionToDisk(AuthResult result)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SessionCachePath)!);
        var json = JsonSerializer.Serialize(result);
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.LocalMachine);
        File.WriteAllBytes(SessionCachePath, encrypted);
    }

    /// <summary>
    /// Logout doesn't delete device.id, so every login and every tenant on this Windows user sends
    /// the same id.
    /// </summary>
    private static string GetOrCreateDeviceId()
    {
        var deviceIdPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PhotoBooth", "device.id");

        if (File.Exists(deviceIdPath)) return File.ReadAllText(deviceIdPath);

        Directory.CreateDirectory(Path.GetDirectoryName(deviceIdPath)!);
        var newId = Guid.NewGuid().ToString();
        File.WriteAllText(deviceIdPath, newId);
        return newId;
    }

    /// <summary>
    /// Turns a failed login response into text for the user. A 403 prefers the server's JSON
    /// "message", a 401 means bad credentials, and anything else shows the code, so a 500 gives
    /// "Login failed (500).".
    /// </summary>
    private static string FriendlyError(System.Net.HttpStatusCode code, string body)
    {
        if (code == System.Net.HttpStatusCode.Forbidden)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("message", out var msg))
                {
                    var message = msg.GetString();
                    // Fall back to the generic inactive-subscription copy when
                    // the body carries no usable "message" — an empty message
                    // is a worse experience than the generic fallback.
                    if (!string.IsNullOrEmpty(message)) return message;
                }
            }
            catch (JsonException) { }
            // Reached when a 403 body isn't JSON, has no "message", or has an empty one.
            return "This subscription is inactive or this device isn't authorized.";
        }
        return code switch
        {
            System.Net.HttpStatusCode.Unauthorized => "Incorrect email or password.",
            _ => $"Login failed ({(int)code})."
        };
    }
}
