// Stand-in for HelixToolkit.Wpf's HelixViewport3D, which is not served here: a control that hosts
// a plain WPF Viewport3D on its Background. Camera and Children are the inner viewport's; the
// interaction flags are plain properties that the stand-in does not act on.
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

/// <summary>
/// A Viewport3D drawn over the control's Background.
/// </summary>
public class HelixViewport3D : Border
{
    private readonly Viewport3D _viewport = new();

    public HelixViewport3D()
    {
        Child = _viewport;
    }

    public Camera Camera
    {
        get => _viewport.Camera;
        set => _viewport.Camera = value;
    }

    public Visual3DCollection Children => _viewport.Children;

    public bool ShowCoordinateSystem { get; set; }
    public bool ShowViewCube { get; set; }
    public bool IsInertiaEnabled { get; set; }
    public bool IsPanEnabled { get; set; }
    public bool IsRotationEnabled { get; set; }
    public bool IsZoomEnabled { get; set; }
    public CameraRotationMode CameraRotationMode { get; set; }
}
