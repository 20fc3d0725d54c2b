/*
 * Puts a drop shadow on an element and later restores whatever effect it had before, using a
 * per-element record of the prior effect. The enabled flag is read from the animation settings on
 * each call, so a settings change takes effect without recreating the controller. Both shadow
 * methods do their work inside the element's dispatcher, so the record is only touched on that
 * thread. Ghost preview does nothing beyond checking the flag.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using SyviVia.App.VisualEffects.Contracts;
using SyviVia.Core.Settings;

namespace SyviVia.App.VisualEffects;

/// <summary>
/// Preview controller for ghost paper and edge shadows.
/// </summary>
public class PreviewController : IPreviewController
{
    private readonly Func<AnimationSettings> _getSettings;
    /// <summary>
    /// Entries are keyed by weak references so recorded elements can still be collected. A weak
    /// reference compares by instance, not by target, so lookups scan the keys by target.
    /// </summary>
    private readonly Dictionary<WeakReference<UIElement>, Effect?> _originalShadows = [];
    
    public PreviewController(Func<AnimationSettings> getSettings)
    {
        _getSettings = getSettings;
    }
    
    public bool IsEnabled => _getSettings().Enabled;
    
    public async Task ShowGhostPreviewAsync(object? targetElement, object? ghostData)
    {
        if (!IsEnabled)
            return;
        
        await Task.CompletedTask;
    }
    
    public void HideGhostPreview()
    {
    }
    
    public void ApplyPaperEdgeShadow(object? targetElement, double intensity = 0.5)
    {
        if (!IsEnabled)
            return;
            
        if (targetElement is not UIElement element)
            return;
        
        element.Dispatcher.Invoke(() =>
        {
            // Applying a shadow twice to the same element keeps the original recorded by the
            // first, whatever kind of effect it was, not the applied shadow.
            if (!_originalShadows.Keys.Any(wr => wr.TryGetTarget(out var e) && ReferenceEquals(e, element)))
                _originalShadows[new WeakReference<UIElement>(element)] = element.Effect;
            
            // Shadow size scales linearly with intensity: the default 0.5 gives depth 1.5, opacity
            // 0.15 and blur 2.5.
            var shadow = new DropShadowEffect
            {
                Color = Colors.Gray,
                Direction = 320,
                ShadowDepth = 3 * intensity,
                Opacity = 0.3 * intensity,
                BlurRadius = 5 * intensity
            };
            
            element.Effect = shadow;
        });
    }
    
    public void RemovePaperEdgeShadow(object? targetElement)
    {
        // Removal does not check IsEnabled, so a shadow applied earlier can still be removed after
        // animations are turned off.
        if (targetElement is not UIElement element)
            return;
            
        element.Dispatcher.Invoke(() =>
        {
            var match = _originalShadows.Keys.FirstOrDefault(wr => 
                wr.TryGetTarget(out var e) && ReferenceEquals(e, element));
            
            // Without a recorded entry any effect on the element is cleared.
            if (match != null && _originalShadows.TryGetValue(match, out var original))
            {
                element.Effect = original;
                _originalShadows.Remove(match);
            }
            else
            {
                element.Effect = null;
            }
        });
    }
}
