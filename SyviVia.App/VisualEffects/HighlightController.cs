using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SyviVia.App.VisualEffects.Contracts;
using SyviVia.Core.Settings;

namespace SyviVia.App.VisualEffects;

/// <summary>
/// Controller for button highlight effects on search hits.
/// </summary>
public class HighlightController : IHighlightController
{
    private readonly Func<HighlightSettings> _getSettings;
    /// <summary>
    /// Weak references let highlighted elements be collected if they leave the visual tree before
    /// their highlight is cleared.
    /// </summary>
    private readonly HashSet<WeakReference<UIElement>> _activeHighlights = [];
    
    public HighlightController(Func<HighlightSettings> getSettings)
    {
        _getSettings = getSettings;
    }
    
    public bool IsEnabled => _getSettings().Enabled;
    
    public async Task HighlightSearchHitAsync(object? targetElement, int durationMs = 2000)
    {
        if (!IsEnabled)
            return;
            
        if (targetElement is not UIElement element)
            return;
        
        // The element is tracked before the animation starts so ClearAllHighlights can reach it
        // during the delay.
        _activeHighlights.Add(new WeakReference<UIElement>(element));
        
        // InvokeAsync returns the async lambda's task once its first await is reached; awaiting
        // that task as well makes this method finish only after the delay and clear.
        await await element.Dispatcher.InvokeAsync(async () =>
        {
            // Fade to 60%
            var fadeTo60 = new DoubleAnimation
            {
                From = 1.0,
                To = 0.6,
                Duration = new Duration(TimeSpan.FromMilliseconds(200)),
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(3)
            };
            
            // Three 200 ms dips with AutoReverse last 1200 ms, shorter than the default 2000 ms
            // wait before the clear.
            element.BeginAnimation(UIElement.OpacityProperty, fadeTo60);
            
            // Wait for duration
            if (durationMs > 0)
            {
                await Task.Delay(durationMs);
                ClearHighlight(element);
            }
        });
    }
    
    public void ClearHighlight(object? targetElement)
    {
        if (targetElement is not UIElement element)
            return;
            
        element.Dispatcher.Invoke(() =>
        {
            // Passing null removes the animation so the local Opacity of 1.0 becomes the effective
            // value again.
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = 1.0;
        });
        
        // Also prunes references whose element has already been collected.
        _activeHighlights.RemoveWhere(wr => 
            !wr.TryGetTarget(out var e) || ReferenceEquals(e, element));
    }
    
    public void ClearAllHighlights()
    {
        // Iterates a copy because ClearHighlight removes entries from the set during the loop.
        foreach (var weakRef in _activeHighlights.ToList())
        {
            if (weakRef.TryGetTarget(out var element))
            {
                ClearHighlight(element);
            }
        }
        _activeHighlights.Clear();
    }
}

/// <summary>
/// Hook for search integration - highlights when prefix is typed.
/// </summary>
public class PrefixHighlightHook
{
    private readonly IHighlightController _highlightController;
    private readonly Func<HighlightSettings> _getSettings;
    
    public PrefixHighlightHook(IHighlightController highlightController, Func<HighlightSettings> getSettings)
    {
        _highlightController = highlightController;
        _getSettings = getSettings;
    }
    
    private string _currentPrefix = string.Empty;
    public string CurrentPrefix => _currentPrefix;
    
    private bool _hasActiveFilter;
    public bool HasActiveFilter => _hasActiveFilter;
    
    public void SetPrefix(string prefix)
    {
        // Null is stored as empty so the string checks below never see null.
        _currentPrefix = prefix ?? string.Empty;
    }
    
    public void SetHasActiveFilter(bool hasFilter)
    {
        _hasActiveFilter = hasFilter;
    }
    
    public void Clear()
    {
        _currentPrefix = string.Empty;
        _hasActiveFilter = false;
        _highlightController.ClearAllHighlights();
    }
    
    /// <summary>
    /// Generates highlighted text runs (for WPF TextBlock inline formatting).
    /// Returns the formatted TextBlock with highlighted prefix portions.
    /// </summary>
    public System.Windows.Controls.TextBlock FormatWithHighlight(string text, double fontSize = 14)
    {
        var settings = _getSettings();
        var textBlock = new System.Windows.Controls.TextBlock
        {
            FontSize = fontSize
        };
        
        if (string.IsNullOrEmpty(text))
        {
            return textBlock;
        }
        
        // No prefix or highlighting disabled - return plain text WHITE
        if (string.IsNullOrEmpty(_currentPrefix) || !settings.Enabled)
        {
            textBlock.Inlines.Add(new System.Windows.Documents.Run(text) 
            { 
                Foreground = Brushes.White 
            });
            return textBlock;
        }
        
        // Find match (case-insensitive)
        var matchIndex = text.IndexOf(_currentPrefix, StringComparison.OrdinalIgnoreCase);
        
        if (matchIndex == -1)
        {
            // No match - return plain text WHITE
            textBlock.Inlines.Add(new System.Windows.Documents.Run(text) 
            { 
                Foreground = Brushes.White 
            });
            return textBlock;
        }
        
        // Add text before match
        if (matchIndex > 0)
        {
            textBlock.Inlines.Add(new System.Windows.Documents.Run(text.Substring(0, matchIndex)) 
            { 
                Foreground = Brushes.White 
            });
        }
        
        // Add highlighted match
        var matchLength = _currentPrefix.Length;
        var highlighted = new System.Windows.Documents.Run(text.Substring(matchIndex, matchLength))
        {
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromRgb(14, 99, 156)), // #0E639C - SyviVia accent blue
            FontWeight = FontWeights.SemiBold
        };
        textBlock.Inlines.Add(highlighted);
        
        // Add text after match
        if (matchIndex + matchLength < text.Length)
        {
            textBlock.Inlines.Add(new System.Windows.Documents.Run(text.Substring(matchIndex + matchLength)) 
            { 
                Foreground = Brushes.White 
            });
        }
        
        return textBlock;
    }
    
    /// <summary>
    /// Flash-highlight an element when it matches the search (alternative to inline formatting).
    /// </summary>
    public async void HighlightMatchAsync(UIElement element)
    {
        if (!_highlightController.IsEnabled)
            return;
        
        // A highlight needs either a typed prefix or an active filter.
        if (string.IsNullOrEmpty(_currentPrefix) && !_hasActiveFilter)
            return;
        
        await _highlightController.HighlightSearchHitAsync(element, 3000);
    }
}
