/*
 * Carries the outcome of a sign-in: success or an error message, the token and its UTC expiry, and
 * the tenant.
 */
using System;

namespace PhotoBoothClient.Models;

public class AuthResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? JwtToken { get; set; }
    public DateTime TokenExpiresUtc { get; set; }
    public bool MustChangePassword { get; set; }
    public Tenant? Tenant { get; set; }
}
