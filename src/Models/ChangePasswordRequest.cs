/*
 * Pairs the current and new password for a password change.
 */
namespace PhotoBoothClient.Models;

public class ChangePasswordRequest
{
    public string CurrentPassword { get; set; } = "";
    public string NewPassword { get; set; } = "";
}
