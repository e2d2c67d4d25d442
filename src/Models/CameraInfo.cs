/*
 * Identifies a camera by index and port name; ToString shows only the description.
 */
namespace PhotoBoothClient.Models;

public class CameraInfo
{
    public int Index { get; set; }
    public string PortName { get; set; } = "";
    public string Description { get; set; } = "";

    public override string ToString() => Description;
}
