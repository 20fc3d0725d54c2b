// Stand-in for HelixToolkit.Wpf's CameraRotationMode, which is not served here: the one value the
// rolodex sets.
namespace HelixToolkit.Wpf;

/// <summary>
/// How the camera would rotate under the mouse; the stand-in viewport does not rotate it.
/// </summary>
public enum CameraRotationMode
{
    Trackball
}
