/*
 * Builds the WPF 3D model of one contact's business card and places it on a wheel that turns about
 * the X axis. The constructor builds the visual once. It is a flat quad textured with a laid-out
 * WPF Grid, thin edge bars around its border, and a gold clip box for favorites. UpdatePosition
 * reads AngleOnWheel plus the caller's current wheel rotation. It replaces the visual's transform
 * so the card sits on the rim and faces outward.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using SyviVia.Core.Domain;

namespace SyviVia.App.Controls.Rolodex3D;

/// <summary>
/// Represents a single business card in the 3D Rolodex
/// </summary>
public class RolodexCard3D
{
    private static readonly Color CardFrontColor = Color.FromRgb(250, 248, 245);
    /// <summary>
    /// Painted on the reverse side of the card quad through BackMaterial, so the card needs no
    /// second mesh.
    /// </summary>
    private static readonly Color CardBackColor = Color.FromRgb(235, 230, 220);
    private static readonly Color FavoriteClipColor = Color.FromRgb(192, 160, 32);

    /// <summary>
    /// The 4.0 by 2.5 card has the same 1.6 aspect ratio as the 400 by 250 texture grid, so
    /// Stretch.Fill maps text onto the quad without distortion.
    /// </summary>
    public const double CardWidth = 4.0; // Wider (Landscape)
    public const double CardHeight = 2.5; // Shorter (Landscape)
    /// <summary>
    /// Used as both cross-section dimensions of the edge bars, and twice the ±0.01 z offset of the
    /// face quad.
    /// </summary>
    public const double CardThickness = 0.02;

    public Contact Contact { get; }
    public ModelVisual3D Visual { get; private set; }
    /// <summary>
    /// In degrees; UpdatePosition adds it to the wheel rotation on every call, so changing it takes
    /// effect at the next update.
    /// </summary>
    public double AngleOnWheel { get; set; }

    public RolodexCard3D(Contact contact, double angleOnWheel)
    {
        Contact = contact;
        AngleOnWheel = angleOnWheel;
        // The texture text is copied from Contact here as plain strings, so later edits to the
        // contact do not change this visual.
        Visual = CreateCardVisual();
    }

    private ModelVisual3D CreateCardVisual()
    {
        var group = new Model3DGroup();

        // Card front with text texture
        var frontMaterial = CreateCardMaterial(CardFrontColor, Contact);
        var frontMesh = CreateCardGeometry(true);
        var frontModel = new GeometryModel3D(frontMesh, frontMaterial);
        // The back material paints the same two triangles when they are seen from behind, which
        // gives the card a plain reverse side.
        frontModel.BackMaterial = CreateSimpleMaterial(CardBackColor);
        group.Children.Add(frontModel);

        // Add edges/borders to card
        var edgeMaterial = CreateSimpleMaterial(Color.FromRgb(200, 195, 185));
        var edgeMesh = CreateEdgeGeometry();
        var edgeModel = new GeometryModel3D(edgeMesh, edgeMaterial);
        group.Children.Add(edgeModel);

        // Favorite clip (gold)
        if (Contact.IsFavorite)
        {
            var clipMesh = CreateFavoriteClip();
            group.Children.Add(clipMesh);
        }

        return new ModelVisual3D { Content = group };
    }

    private MeshGeometry3D CreateCardGeometry(bool frontFacing)
    {
        var mesh = new MeshGeometry3D();
        var w = CardWidth / 2.0;
        var h = CardHeight / 2.0;
        // Only true is passed in this class, so the face sits at z = 0.01, half the card
        // thickness.
        var z = frontFacing ? 0.01 : -0.01;

        mesh.Positions.Add(new Point3D(-w, -h, z));
        mesh.Positions.Add(new Point3D(w, -h, z));
        mesh.Positions.Add(new Point3D(w, h, z));
        mesh.Positions.Add(new Point3D(-w, h, z));

        // V is flipped because image y grows downward while mesh y grows upward; vertex 0 at
        // (-w,-h), the bottom-left, takes the image's bottom-left (0,1).
        mesh.TextureCoordinates.Add(new Point(0, 1));
        mesh.TextureCoordinates.Add(new Point(1, 1));
        mesh.TextureCoordinates.Add(new Point(1, 0));
        mesh.TextureCoordinates.Add(new Point(0, 0));

        if (frontFacing)
        {
            // Counter-clockwise winding seen from +Z makes this the front side; the else branch
            // reverses the winding so the face points toward -Z.
            mesh.TriangleIndices.Add(0); mesh.TriangleIndices.Add(1); mesh.TriangleIndices.Add(2);
            mesh.TriangleIndices.Add(0); mesh.TriangleIndices.Add(2); mesh.TriangleIndices.Add(3);
        }
        else
        {
            mesh.TriangleIndices.Add(0); mesh.TriangleIndices.Add(2); mesh.TriangleIndices.Add(1);
            mesh.TriangleIndices.Add(0); mesh.TriangleIndices.Add(3); mesh.TriangleIndices.Add(2);
        }

        return mesh;
    }

    private MeshGeometry3D CreateEdgeGeometry()
    {
        var mesh = new MeshGeometry3D();
        var w = CardWidth / 2.0;
        var h = CardHeight / 2.0;
        var t = CardThickness;

        // Top and bottom bars span the full width; left and right bars span the full height, so
        // the bars overlap by t at each corner.
        AddBoxToMesh(mesh, 0, h, 0, CardWidth, t, t);
        AddBoxToMesh(mesh, 0, -h, 0, CardWidth, t, t);
        AddBoxToMesh(mesh, -w, 0, 0, t, CardHeight, t);
        AddBoxToMesh(mesh, w, 0, 0, t, CardHeight, t);

        return mesh;
    }

    private void AddBoxToMesh(MeshGeometry3D mesh, double cx, double cy, double cz, double sx, double sy, double sz)
    {
        // Offsets the box's indices so several boxes can share one mesh; on the second call
        // baseIndex is 8, so local vertex 0 becomes 8.
        var baseIndex = mesh.Positions.Count;
        var hx = sx / 2.0;
        var hy = sy / 2.0;
        var hz = sz / 2.0;

        mesh.Positions.Add(new Point3D(cx - hx, cy - hy, cz - hz));
        mesh.Positions.Add(new Point3D(cx + hx, cy - hy, cz - hz));
        mesh.Positions.Add(new Point3D(cx + hx, cy + hy, cz - hz));
        mesh.Positions.Add(new Point3D(cx - hx, cy + hy, cz - hz));
        mesh.Positions.Add(new Point3D(cx - hx, cy - hy, cz + hz));
        mesh.Positions.Add(new Point3D(cx + hx, cy - hy, cz + hz));
        mesh.Positions.Add(new Point3D(cx + hx, cy + hy, cz + hz));
        mesh.Positions.Add(new Point3D(cx - hx, cy + hy, cz + hz));

        // Two outward-wound triangles per face, 36 indices per box; reversing a triple would hide
        // that face from the outside.
        int[] faces = {
           0,2,1, 0,3,2, // back
           4,5,6, 4,6,7, // front
           0,1,5, 0,5,4, // bottom
           2,3,7, 2,7,6, // top
           0,4,7, 0,7,3, // left
           1,2,6, 1,6,5  // right
        };
        foreach (var f in faces) mesh.TriangleIndices.Add(baseIndex + f);
    }

    private GeometryModel3D CreateFavoriteClip()
    {
        var mesh = new MeshGeometry3D();
        var w = CardWidth / 2.0;
        var h = CardHeight / 2.0;
        var clipSize = 0.4;

        // Favorite clip at top right
        AddBoxToMesh(mesh, w - 0.3, h + 0.05, 0, clipSize, 0.15, 0.04);

        var material = new MaterialGroup();
        material.Children.Add(new DiffuseMaterial(new SolidColorBrush(FavoriteClipColor)));
        // White specular with power 80 gives the gold a small, tight highlight.
        material.Children.Add(new SpecularMaterial(new SolidColorBrush(Colors.White), 80));

        return new GeometryModel3D(mesh, material);
    }

    private Material CreateCardMaterial(Color baseColor, Contact contact)
    {
        // The laid-out grid becomes the brush source, so whatever it renders is the card face.
        var cardVisual = CreateCardFrontVisual(contact);
        var brush = new VisualBrush(cardVisual)
        {
            Stretch = Stretch.Fill,
            ViewboxUnits = BrushMappingMode.RelativeToBoundingBox
        };

        var materialGroup = new MaterialGroup();
        materialGroup.Children.Add(new DiffuseMaterial(brush));
        // Alpha 30 with power 20 adds only a faint, broad sheen over the text.
        materialGroup.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)), 20));

        return materialGroup;
    }

    private FrameworkElement CreateCardFrontVisual(Contact contact)
    {
        // Create a text visual for the card front
        var grid = new System.Windows.Controls.Grid
        {
            Width = 400,
            Height = 250,
            Background = new SolidColorBrush(CardFrontColor)
        };

        // Card background with subtle gradient
        grid.Background = new LinearGradientBrush(
            Color.FromRgb(252, 250, 247),
            Color.FromRgb(245, 242, 235),
            45);

        // Text content
        var stackPanel = new System.Windows.Controls.StackPanel
        {
            Margin = new Thickness(20, 15, 20, 15),
            VerticalAlignment = VerticalAlignment.Top
        };

        // Name
        var nameBlock = new System.Windows.Controls.TextBlock
        {
            Text = contact.FullName,
            FontSize = 28,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // CharacterEllipsis cuts long names at the 360-unit width left inside the margins instead
        // of wrapping them.
        stackPanel.Children.Add(nameBlock);

        // Company
        if (!string.IsNullOrEmpty(contact.Company))
        {
            var companyBlock = new System.Windows.Controls.TextBlock
            {
                Text = contact.Company,
                FontSize = 16,
                Foreground = new SolidColorBrush(Color.FromRgb(80, 80, 80)),
                Margin = new Thickness(0, 4, 0, 0)
            };
            stackPanel.Children.Add(companyBlock);
        }

        // Role
        if (!string.IsNullOrEmpty(contact.Role))
        {
            var roleBlock = new System.Windows.Controls.TextBlock
            {
                Text = contact.Role,
                FontSize = 14,
                FontStyle = FontStyles.Italic,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 100, 100)),
                Margin = new Thickness(0, 2, 0, 0)
            };
            stackPanel.Children.Add(roleBlock);
        }

        // Divider
        var divider = new System.Windows.Controls.Border
        {
            Height = 1,
            Background = new SolidColorBrush(Color.FromRgb(200, 195, 185)),
            Margin = new Thickness(0, 12, 0, 8)
        };
        stackPanel.Children.Add(divider);

        // Phone numbers
        if (contact.Phones.Count > 0)
        {
            var phoneBlock = new System.Windows.Controls.TextBlock
            {
                Text = $"📞 {contact.Phones[0].Number}",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(60, 60, 60))
            };
            // Only the first phone and the first email are shown; empty lists just leave those
            // lines out.
            stackPanel.Children.Add(phoneBlock);
        }

        // Email
        if (contact.Emails.Count > 0)
        {
            var emailBlock = new System.Windows.Controls.TextBlock
            {
                Text = $"✉ {contact.Emails[0].Address}",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
                Margin = new Thickness(0, 2, 0, 0)
            };
            stackPanel.Children.Add(emailBlock);
        }

        grid.Children.Add(stackPanel);

        // Favorite clip visual
        if (contact.IsFavorite)
        {
            var clipBlock = new System.Windows.Controls.TextBlock
            {
                Text = "★",
                FontSize = 24,
                Foreground = new SolidColorBrush(Color.FromRgb(218, 165, 32)),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 10, 15, 0)
            };
            // Added to the grid, not the stack panel, so the star overlays the top-right corner
            // whatever text is above.
            grid.Children.Add(clipBlock);
        }

        // Ensure proper layout
        grid.Measure(new Size(400, 250));
        grid.Arrange(new Rect(0, 0, 400, 250));

        // The grid is never placed in a window, so the Measure and Arrange calls above are what
        // give it its 400 by 250 size for the VisualBrush.
        return grid;
    }

    private Material CreateSimpleMaterial(Color color)
    {
        return new DiffuseMaterial(new SolidColorBrush(color));
    }

    public void UpdatePosition(double wheelRadius, double currentRotation)
    {
        // Angles are in degrees. For example, AngleOnWheel 30 plus rotation 60 gives 90, and with
        // radius 5 this puts the card at y = 5, z ≈ 0, the top of the wheel.
        var angle = AngleOnWheel + currentRotation;
        var rad = angle * Math.PI / 180.0;

        var x = 0.0;
        var y = wheelRadius * Math.Sin(rad);
        var z = wheelRadius * Math.Cos(rad);

        var transform = new Transform3DGroup();
        // The card rotates about its own centre before the translation. This turns its +Z normal
        // to (0, sin, cos), the same direction as its position, so it faces outward; swapping the
        // two steps would swing it about the origin.
        transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), -angle)));
        transform.Children.Add(new TranslateTransform3D(x, y, z));

        // A new transform group is assigned on each call, so only the latest angle applies.
        Visual.Transform = transform;
    }
}
