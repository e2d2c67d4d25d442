namespace PhotoBoothClient;

/// <summary>
/// The real App derives from WPF's Application, which does not load on Linux; the linked services
/// read only this property of it.
/// </summary>
public static class App
{
    public static string ApiBaseUrl { get; set; } = "http://localhost:5080";
}
