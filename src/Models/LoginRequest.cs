/*
 * Groups the email, password and device id for a sign-in.
 */
namespace PhotoBoothClient.Models;

public class LoginRequest
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string DeviceId { get; set; } = "";
}
