using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SyviVia.App.VisualEffects.Contracts;
using SyviVia.Core.Settings;

namespace SyviVia.App.VisualEffects;

/// <summary>
/// Standard animasjonskontroller respecting settings.
/// </summary>
public class AnimationController : IAnimationController
{
    private readonly Func<AnimationSettings> _getSettings;
    private readonly ISoundController? _soundController;
    /// <summary>
    /// How to finish the call still animating each object's property. BeginAnimation replaces a
    /// running animation without raising its Completed, so the replaced call is finished here.
    /// </summary>
    private readonly Dictionary<(DependencyObject, DependencyProperty), Action> _running = new();
    
    public AnimationController(Func<AnimationSettings> getSettings, ISoundController? soundController = null)
    {
        _getSettings = getSettings;
        _soundController = soundController;
    }
    
    /// <summary>
    /// Settings are read through a delegate on every access, so changes made at runtime apply to
    /// the next animation.
    /// </summary>
    public bool IsEnabled => _getSettings().Enabled;
    public bool IsDeadStop => _getSettings().DeadStop;
    /// <summary>
    /// Speed is clamped to 0–2; durations are divided by it, so 2 halves a 300 ms flip to 150 ms
    /// and 0.5 doubles it to 600 ms.
    /// </summary>
    public double Speed => Math.Clamp(_getSettings().Speed, 0.0, 2.0); // 0 = deadstop, 1 = normal, 2 = fast
    
    public TimeSpan GetAdjustedDuration(TimeSpan baseDuration)
    {
        // Deadstop mode: return zero duration for instant display
        if (IsDeadStop || !IsEnabled)
        {
            return TimeSpan.Zero;
        }
        
        // Guards the division below; a speed of 0 would otherwise give an infinite duration.
        if (Speed <= 0.001) // Treat near-zero as deadstop
        {
            return TimeSpan.Zero;
        }
        
        return TimeSpan.FromMilliseconds(baseDuration.TotalMilliseconds / Speed);
    }
    
    public async Task RunFlipAsync(object? targetElement, Action? onComplete = null)
    {
        var duration = GetAdjustedDuration(TimeSpan.FromMilliseconds(300));
        
        // With zero duration the callback still runs, so callers relying on onComplete to swap
        // card content keep working.
        if (duration == TimeSpan.Zero)
        {
            // Direct display without animation
            onComplete?.Invoke();
            return;
        }
        
        // A non-UIElement target also completes immediately rather than throwing.
        if (targetElement is not UIElement element)
        {
            onComplete?.Invoke();
            return;
        }
        
        // Play flip sound if sound controller available
        _soundController?.PlayFlipSound();
        
        // The task completes only when the second half finishes, so awaiting callers see the whole
        // flip.
        var tcs = new TaskCompletionSource<bool>();
        
        await element.Dispatcher.InvokeAsync(() =>
        {
            // An existing ScaleTransform is reused; any other RenderTransform on the element is
            // replaced.
            var transform = element.RenderTransform as ScaleTransform ?? new ScaleTransform(1, 1);
            element.RenderTransform = transform;
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            
            var halfDuration = new Duration(TimeSpan.FromMilliseconds(duration.TotalMilliseconds / 2));
            var finish = Track(transform, ScaleTransform.ScaleXProperty, () =>
            {
                onComplete?.Invoke();
                tcs.TrySetResult(true);
            });
            
            // First half: scale down (flip closing)
            var scaleDown = new DoubleAnimation(1, 0, halfDuration)
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            
            // The scale-up is chained from the scale-down's Completed event so the card closes
            // fully to 0 before opening again.
            scaleDown.Completed += (_, _) =>
            {
                // A flip finished by a newer one must not start its second half.
                if (tcs.Task.IsCompleted) return;
                // Second half: scale up (flip opening)
                var scaleUp = new DoubleAnimation(0, 1, halfDuration)
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                
                scaleUp.Completed += (_, _) => finish();
                
                transform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleUp);
            };
            
            transform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleDown);
        });
        
        await tcs.Task;
    }
    
    public async Task RunFadeAsync(object? targetElement, double fromOpacity, double toOpacity)
    {
        var duration = GetAdjustedDuration(TimeSpan.FromMilliseconds(200));
        
        // Checked before the zero-duration path because the direct set needs an element to write
        // to.
        if (targetElement is not UIElement element)
            return;
        
        if (duration == TimeSpan.Zero)
        {
            // Direct set
            await element.Dispatcher.InvokeAsync(() =>
            {
                // Setting Opacity locally does not override an opacity animation still holding the
                // property, as in the highlight pulse, so that animation is finished and removed
                // first.
                Track(element, UIElement.OpacityProperty, () => { })();
                element.BeginAnimation(UIElement.OpacityProperty, null);
                element.Opacity = toOpacity;
            });
            return;
        }
        
        var tcs = new TaskCompletionSource<bool>();
        
        await element.Dispatcher.InvokeAsync(() =>
        {
            var animation = new DoubleAnimation(fromOpacity, toOpacity, new Duration(duration))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };
            
            var finish = Track(element, UIElement.OpacityProperty, () => tcs.TrySetResult(true));
            animation.Completed += (_, _) => finish();
            element.BeginAnimation(UIElement.OpacityProperty, animation);
        });
        
        await tcs.Task;
    }
    
    public async Task RunHighlightPulseAsync(object? targetElement)
    {
        var duration = GetAdjustedDuration(TimeSpan.FromMilliseconds(400));
        
        if (targetElement is not UIElement element)
            return;
            
        if (duration == TimeSpan.Zero)
        {
            // Deadstop: no pulse
            return;
        }
        
        var tcs = new TaskCompletionSource<bool>();
        
        await element.Dispatcher.InvokeAsync(() =>
        {
            // Each leg is half the adjusted duration and AutoReverse runs it back, so the whole
            // pulse lasts the adjusted duration, e.g. 400 ms at speed 1.
            var pulse = new DoubleAnimation(1.0, 0.5, new Duration(TimeSpan.FromMilliseconds(duration.TotalMilliseconds / 2)))
            {
                AutoReverse = true
            };
            
            var finish = Track(element, UIElement.OpacityProperty, () => tcs.TrySetResult(true));
            pulse.Completed += (_, _) => finish();
            element.BeginAnimation(UIElement.OpacityProperty, pulse);
        });
        
        await tcs.Task;
    }
    
    public async Task RunMicroBounceAsync(object? targetElement)
    {
        var duration = GetAdjustedDuration(TimeSpan.FromMilliseconds(150));
        
        if (targetElement is not UIElement element)
            return;
            
        if (duration == TimeSpan.Zero)
        {
            // Deadstop: no bounce
            return;
        }
        
        // Play click sound if sound controller available
        _soundController?.PlayClickSound();
        
        var tcs = new TaskCompletionSource<bool>();
        
        await element.Dispatcher.InvokeAsync(() =>
        {
            var transform = element.RenderTransform as ScaleTransform ?? new ScaleTransform(1, 1);
            element.RenderTransform = transform;
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            
            // With AutoReverse the bounce takes twice the adjusted duration: 150 ms up to 1.15 and
            // 150 ms back at speed 1.
            var bounce = new DoubleAnimation(1.0, 1.15, new Duration(duration))
            {
                AutoReverse = true,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            
            // ScaleX stands for both axes: every flip and bounce animates it.
            var finish = Track(transform, ScaleTransform.ScaleXProperty, () => tcs.TrySetResult(true));
            bounce.Completed += (_, _) => finish();
            // The same animation drives both axes so the element scales uniformly.
            transform.BeginAnimation(ScaleTransform.ScaleXProperty, bounce);
            transform.BeginAnimation(ScaleTransform.ScaleYProperty, bounce);
        });
        
        await tcs.Task;
    }

    /// <summary>
    /// Finishes the call still animating the property, then records <paramref name="complete"/>
    /// as this call's finish. The returned action runs it once, whether its animation completes
    /// or a later call replaces it.
    /// </summary>
    private Action Track(DependencyObject target, DependencyProperty property, Action complete)
    {
        var key = (target, property);
        if (_running.Remove(key, out var replaced)) replaced();
        var done = false;
        Action finish = null!;
        finish = () =>
        {
            if (done) return;
            done = true;
            if (_running.TryGetValue(key, out var current) && current == finish) _running.Remove(key);
            complete();
        };
        _running[key] = finish;
        return finish;
    }
}
