using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using SyviVia.Core.Domain;
using HelixToolkit.Wpf;

namespace SyviVia.App.Controls.Rolodex3D;

/// <summary>
/// A 3D rolodex wheel control that displays contacts as rotating cards.
/// Cards are arranged in a circular formation and can be navigated via
/// mouse drag, keyboard, or clicking.
/// </summary>
public class RolodexWheelControl : UserControl
{
    private readonly HelixViewport3D _viewport;
    private readonly Model3DGroup _wheelGroup;
    private readonly List<RolodexCard3D> _cards = new();
    
    // Wheel parameters
    private const double WheelRadius = 5.0;
    /// <summary>
    /// The angle in degrees between neighbouring cards in SetContacts.
    /// </summary>
    private const double CardSpacing = 15.0;
    /// <summary>
    /// The camera's distance from the wheel's centre along Z.
    /// </summary>
    private const double CameraDistance = 15.0;
    
    // Animation state
    private double _currentRotation;
    private double _velocity;
    private int _selectedIndex;
    private bool _isDragging;
    private Point _lastMousePosition;
    private DateTime _lastUpdateTime;
    private const double MomentumFriction = 0.95;
    private const double SnapDuration = 0.3; // seconds
    /// <summary>
    /// The latest snap's clock, the only one that may move the wheel; a press clears it so a drag
    /// is not overwritten by a snap still running.
    /// </summary>
    private AnimationClock? _snapClock;

    /// <summary>
    /// Event raised when a contact is selected (centered).
    /// </summary>
    public event EventHandler<Contact>? ContactSelected;
    
    /// <summary>
    /// Event raised when a contact card is double-clicked.
    /// </summary>
    public event EventHandler<Contact>? ContactDoubleClicked;

    public RolodexWheelControl()
    {
        // The viewport's own camera interaction is switched off so that drags and the mouse wheel
        // drive the rolodex instead of the view.
        _viewport = new HelixViewport3D
        {
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
            ShowCoordinateSystem = false,
            ShowViewCube = false,
            IsInertiaEnabled = false,
            IsPanEnabled = false,
            IsRotationEnabled = false,
            IsZoomEnabled = false,
            CameraRotationMode = CameraRotationMode.Trackball
        };
        
        // Setup camera to look at the wheel from the side
        _viewport.Camera = new PerspectiveCamera
        {
            Position = new Point3D(0, 0, CameraDistance),
            LookDirection = new Vector3D(0, 0, -1),
            UpDirection = new Vector3D(0, 1, 0),
            FieldOfView = 45
        };
        
        // Add lighting
        var lightGroup = new Model3DGroup();
        lightGroup.Children.Add(new DirectionalLight(
            Color.FromRgb(255, 250, 240),
            new Vector3D(-0.2, -0.5, -1)));
        lightGroup.Children.Add(new DirectionalLight(
            Color.FromRgb(180, 190, 200),
            new Vector3D(1, 0, -0.5)));
        lightGroup.Children.Add(new AmbientLight(
            Color.FromRgb(60, 60, 65)));
        
        _viewport.Children.Add(new ModelVisual3D { Content = lightGroup });
        
        // Create wheel group
        _wheelGroup = new Model3DGroup();
        _viewport.Children.Add(new ModelVisual3D { Content = _wheelGroup });
        
        // Add rolodex base
        AddRolodexBase();
        
        Content = _viewport;
        
        // Mouse handling for drag rotation
        MouseLeftButtonDown += OnMouseLeftButtonDown;
        MouseLeftButtonUp += OnMouseLeftButtonUp;
        MouseMove += OnMouseMove;
        MouseWheel += OnMouseWheel;
        MouseDoubleClick += OnMouseDoubleClick;
        
        // Keyboard handling
        Focusable = true;
        KeyDown += OnKeyDown;
        
        // The control takes focus on load so that it receives arrow, Home, End and Enter keys
        // without a click first.
        Loaded += (_, _) => Focus();
        
        // Animation timer for momentum and snap
        CompositionTarget.Rendering += OnRendering;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Up:
            case Key.Left:
                NavigatePrevious();
                e.Handled = true;
                break;
            case Key.Down:
            case Key.Right:
                NavigateNext();
                e.Handled = true;
                break;
            case Key.Home:
                if (_cards.Count > 0)
                {
                    _selectedIndex = 0;
                    SnapToSelected();
                }
                e.Handled = true;
                break;
            case Key.End:
                if (_cards.Count > 0)
                {
                    _selectedIndex = _cards.Count - 1;
                    SnapToSelected();
                }
                e.Handled = true;
                break;
            // Enter raises the same event as a double-click, on the centred contact.
            case Key.Enter:
                if (SelectedContact != null)
                {
                    ContactDoubleClicked?.Invoke(this, SelectedContact);
                }
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Sets the contacts to display on the wheel.
    /// </summary>
    public void SetContacts(IEnumerable<Contact> contacts)
    {
        // Remove existing cards from viewport
        foreach (var card in _cards)
        {
            // Card visuals are added directly to the viewport rather than to _wheelGroup, so each
            // one has to be removed individually.
            _viewport.Children.Remove(card.Visual);
        }
        _cards.Clear();
        
        var contactList = contacts.ToList();
        // With no contacts, the method returns before resetting _selectedIndex. SelectedContact
        // still returns null because the card list is empty.
        if (contactList.Count == 0) return;
        
        // Calculate card spacing: more than 24 cards share the full circle, so none overlap.
        var angleStep = Math.Min(CardSpacing, 360.0 / contactList.Count);
        
        // Create card visuals
        for (int i = 0; i < contactList.Count; i++)
        {
            // Card i sits at i × 15 degrees on the wheel. For example, index 3 sits at 45°, and 24
            // contacts span a full 360°; with 36 contacts the step is 10°.
            var card = new RolodexCard3D(contactList[i], i * angleStep);
            _cards.Add(card);
            _viewport.Children.Add(card.Visual);
        }

        // Selection and rotation are reset before snapping, so a new list always starts centred on
        // its first contact.
        _selectedIndex = 0;
        _currentRotation = 0;
        UpdateCardPositions();
        SnapToSelected();
    }

    /// <summary>
    /// Gets the currently selected contact.
    /// </summary>
    public Contact? SelectedContact =>
        _cards.Count > 0 && _selectedIndex >= 0 && _selectedIndex < _cards.Count
            ? _cards[_selectedIndex].Contact
            : null;

    /// <summary>
    /// Navigates to the next contact.
    /// </summary>
    public void NavigateNext()
    {
        if (_cards.Count == 0) return;
        // Navigation wraps around, so moving past the last card returns to the first.
        _selectedIndex = (_selectedIndex + 1) % _cards.Count;
        SnapToSelected();
    }

    /// <summary>
    /// Navigates to the previous contact.
    /// </summary>
    public void NavigatePrevious()
    {
        if (_cards.Count == 0) return;
        // Count is added before the modulo because C# % keeps the sign of the dividend; without
        // it, index 0 would become -1 instead of Count - 1.
        _selectedIndex = (_selectedIndex - 1 + _cards.Count) % _cards.Count;
        SnapToSelected();
    }

    /// <summary>
    /// Navigates to a specific contact by ID.
    /// </summary>
    public void NavigateTo(Contact contact)
    {
        // Contacts are matched by Id rather than by reference. An Id that is not on the wheel
        // leaves the current selection unchanged.
        var index = _cards.FindIndex(c => c.Contact.Id == contact.Id);
        if (index >= 0)
        {
            _selectedIndex = index;
            SnapToSelected();
        }
    }

    private void AddRolodexBase()
    {
        var mesh = new MeshGeometry3D();
        
        // Top plate
        AddBoxToMesh(mesh, 0, 5.5, 0, 10, 0.3, 0.3);
        
        // Left wall
        AddBoxToMesh(mesh, -4.5, 1.75, -0.5, 0.24, 7.5, 0.24);
        
        // Right wall  
        AddBoxToMesh(mesh, 4.5, 1.75, -0.5, 0.24, 7.5, 0.24);
        
        // Back plate
        AddBoxToMesh(mesh, 0, -2.2, -0.5, 10, 0.3, 2);
        
        var material = new MaterialGroup();
        material.Children.Add(new DiffuseMaterial(
            new SolidColorBrush(Color.FromRgb(45, 45, 50))));
        material.Children.Add(new SpecularMaterial(
            new SolidColorBrush(Color.FromRgb(100, 100, 110)), 50));
        
        var baseModel = new GeometryModel3D(mesh, material);
        _viewport.Children.Add(new ModelVisual3D { Content = baseModel });
    }

    private static void AddBoxToMesh(MeshGeometry3D mesh, double cx, double cy, double cz, 
        double sizeX, double sizeY, double sizeZ)
    {
        // Indices are offset by the current vertex count, so several boxes can share one mesh
        // without their triangles pointing at each other's vertices.
        var startIdx = mesh.Positions.Count;
        double hx = sizeX / 2, hy = sizeY / 2, hz = sizeZ / 2;
        
        mesh.Positions.Add(new Point3D(cx - hx, cy - hy, cz - hz));
        mesh.Positions.Add(new Point3D(cx + hx, cy - hy, cz - hz));
        mesh.Positions.Add(new Point3D(cx + hx, cy + hy, cz - hz));
        mesh.Positions.Add(new Point3D(cx - hx, cy + hy, cz - hz));
        mesh.Positions.Add(new Point3D(cx - hx, cy - hy, cz + hz));
        mesh.Positions.Add(new Point3D(cx + hx, cy - hy, cz + hz));
        mesh.Positions.Add(new Point3D(cx + hx, cy + hy, cz + hz));
        mesh.Positions.Add(new Point3D(cx - hx, cy + hy, cz + hz));
        
        // These are 12 triangles, two for each of the six faces, indexing the eight corners added
        // above.
        int[] t = { 
            0,2,1, 0,3,2, 4,5,6, 4,6,7,
            0,1,5, 0,5,4, 2,3,7, 2,7,6,
            0,4,7, 0,7,3, 1,2,6, 1,6,5
        };
        foreach (var i in t) mesh.TriangleIndices.Add(startIdx + i);
    }

    private void UpdateCardPositions()
    {
        foreach (var card in _cards)
        {
            // Update card's 3D world position based on current rotation
            card.UpdatePosition(WheelRadius, _currentRotation);
        }
    }

    private void SnapToSelected()
    {
        if (_cards.Count == 0) return;
        
        // The wheel is rotated by the negative of the card's angle, so AngleOnWheel +
        // _currentRotation becomes 0. FindAndSelectNearestCard treats 0 as the centred position.
        var targetAngle = -_cards[_selectedIndex].AngleOnWheel;
        
        // Reset velocity when snapping
        _velocity = 0;
        
        // Animate to target
        AnimateRotationTo(targetAngle);
        
        // Notify selection
        ContactSelected?.Invoke(this, _cards[_selectedIndex].Contact);
    }

    private void AnimateRotationTo(double targetAngle)
    {
        // Normalize target to nearest equivalent angle
        var diff = NormalizeAngle(targetAngle - _currentRotation);
        targetAngle = _currentRotation + diff;
        
        var animation = new DoubleAnimation(
            _currentRotation,
            targetAngle,
            TimeSpan.FromSeconds(SnapDuration))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        
        var clock = animation.CreateClock();
        // Each snap creates its own clock. While it is the latest and running, it overwrites
        // _currentRotation on every tick.
        _snapClock = clock;
        clock.CurrentTimeInvalidated += (_, _) =>
        {
            if (clock == _snapClock && clock.CurrentProgress.HasValue)
            {
                // The rotation is interpolated from the clock's progress (0 to 1) between the
                // animation's From and To values. No property is animated; the handler writes
                // _currentRotation and re-places the cards on every tick.
                _currentRotation = (double)animation.From! + 
                    ((double)animation.To! - (double)animation.From!) * clock.CurrentProgress.Value;
                UpdateCardPositions();
            }
        };
        
        clock.Controller?.Begin();
    }

    /// <summary>
    /// This folds an angle into the range -180 to 180. For example, 190 becomes -170 and -540
    /// becomes -180.
    /// </summary>
    private double NormalizeAngle(double angle)
    {
        while (angle > 180) angle -= 360;
        while (angle < -180) angle += 360;
        return angle;
    }

    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _isDragging = true;
        _lastMousePosition = e.GetPosition(this);
        _lastUpdateTime = DateTime.Now;
        // Clearing velocity on press stops any coasting, so the wheel does not keep turning under
        // the pointer, and a snap still running no longer moves the wheel.
        _velocity = 0;
        _snapClock = null;
        // Capturing the mouse keeps move and button-up events arriving even if the pointer leaves
        // the control mid-drag.
        CaptureMouse();
    }

    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A slow release, even a press with no movement, snaps to the nearest card at once; a fast
        // one coasts first, and OnRendering snaps once the speed drops below 0.5.
        _isDragging = false;
        ReleaseMouseCapture();
        
        // Snap to nearest card
        if (Math.Abs(_velocity) < 0.5) FindAndSelectNearestCard();
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging) return;
        
        var currentPosition = e.GetPosition(this);
        var deltaY = currentPosition.Y - _lastMousePosition.Y;
        
        var now = DateTime.Now;
        var deltaTime = (now - _lastUpdateTime).TotalSeconds;
        
        if (deltaTime > 0)
        {
            // Velocity is the drag speed in pixels per second scaled by 0.1. For example, 20 px
            // moved in 0.01 s gives a velocity of 200.
            _velocity = (deltaY / deltaTime) * 0.1; // Scale factor
        }
        
        // Update rotation based on drag
        _currentRotation += deltaY * 0.5;
        UpdateCardPositions();
        
        _lastMousePosition = currentPosition;
        _lastUpdateTime = now;
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Scroll to navigate
        if (e.Delta > 0)
            NavigatePrevious();
        else
            NavigateNext();
    }

    private void OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SelectedContact != null)
        {
            ContactDoubleClicked?.Invoke(this, SelectedContact);
        }
    }

    private void FindAndSelectNearestCard()
    {
        if (_cards.Count == 0) return;
        
        // Find card with smallest angle to center
        double minAngle = double.MaxValue;
        int nearestIndex = 0;
        
        for (int i = 0; i < _cards.Count; i++)
        {
            // This is the card's angular distance from the centred position, in the range 0 to
            // 180.
            var cardAngle = Math.Abs(NormalizeAngle(_cards[i].AngleOnWheel + _currentRotation));
            // The comparison is strict, so on a tie the card with the lower index wins.
            if (cardAngle < minAngle)
            {
                minAngle = cardAngle;
                nearestIndex = i;
            }
        }
        
        _selectedIndex = nearestIndex;
        SnapToSelected();
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        // Momentum runs only after a drag ends and while the speed stays above 0.1. Each frame it
        // advances by velocity × 0.016, which assumes about 60 frames per second, and then decays
        // by 5%.
        if (!_isDragging && Math.Abs(_velocity) > 0.1)
        {
            // Apply momentum
            _currentRotation += _velocity * 0.016; // ~60fps
            _velocity *= MomentumFriction;
            UpdateCardPositions();
            
            // Once the speed drops below 0.5, coasting stops and the wheel snaps to whichever card
            // is closest to centre. For example, a velocity of 200 takes about 120 frames to decay
            // below 0.5.
            if (Math.Abs(_velocity) < 0.5)
            {
                _velocity = 0;
                FindAndSelectNearestCard();
            }
        }
    }

    public void Dispose()
    {
        // CompositionTarget.Rendering is a static event, so this handler keeps the control
        // referenced until it is unsubscribed.
        CompositionTarget.Rendering -= OnRendering;
    }
}
