using SyviVia.App.VisualEffects.Contracts;
using SyviVia.Core.Settings;

namespace SyviVia.App.VisualEffects;

/// <summary>
/// Factory for creating configured visual effects instances.
/// Centralizes creation and wiring of animation, sound, highlight, and preview controllers.
/// </summary>
public static class VisualEffectsFactory
{
    /// <summary>
    /// Creates a configured set of visual effects controllers.
    /// Controllers read their settings dynamically via delegates so any later settings changes
    /// take effect without recreating the controllers.
    /// </summary>
    /// <param name="getSettings">Delegate that returns current application settings.</param>
    /// <param name="logger">Optional logger for debug output.</param>
    /// <returns>Container with configured controllers.</returns>
    public static VisualEffectsContainer Create(Func<AppSettings> getSettings, Action<string>? logger = null)
    {
        // The sound controller is built first because the animation controller takes it as a
        // dependency. Each lambda calls getSettings() on every read rather than capturing a
        // settings snapshot, so later changes to the settings are picked up.
        var soundController = new SoundController(() => getSettings().Ui.Sound, logger);
        var animationController = new AnimationController(() => getSettings().Ui.Animations, soundController);
        // Highlight reads its own Effects.Highlight section, not the Animations section.
        var highlightController = new HighlightController(() => getSettings().Ui.Effects.Highlight);
        // Preview shares the Animations section with the animation controller, so one animation
        // setting affects both controllers.
        var previewController = new PreviewController(() => getSettings().Ui.Animations);

        // The container only holds the controllers it is given; all wiring to settings happens
        // here.
        return new VisualEffectsContainer(
            animationController,
            soundController,
            highlightController,
            previewController);
    }
}

/// <summary>
/// Container for all visual effects controllers.
/// </summary>
public class VisualEffectsContainer
{
    /// <summary>
    /// The animation controller.
    /// </summary>
    public IAnimationController Animation { get; }

    /// <summary>
    /// The sound controller.
    /// </summary>
    public ISoundController Sound { get; }

    /// <summary>
    /// The highlight controller.
    /// </summary>
    public IHighlightController Highlight { get; }

    /// <summary>
    /// The preview controller.
    /// </summary>
    public IPreviewController Preview { get; }

    /// <summary>
    /// Creates a new visual effects container with individual controllers.
    /// </summary>
    /// <param name="animation">Animation controller.</param>
    /// <param name="sound">Sound controller.</param>
    /// <param name="highlight">Highlight controller.</param>
    /// <param name="preview">Preview controller.</param>
    public VisualEffectsContainer(
        IAnimationController animation,
        ISoundController sound,
        IHighlightController highlight,
        IPreviewController preview)
    {
        Animation = animation;
        Sound = sound;
        Highlight = highlight;
        Preview = preview;
    }

    /// <summary>
    /// Checks if any effect is enabled.
    /// </summary>
    public bool AnyEffectsEnabled =>
        Animation.IsEnabled ||
        Sound.IsEnabled ||
        Highlight.IsEnabled ||
        Preview.IsEnabled;

    /// <summary>
    /// Checks if all effects are disabled (dead stop mode).
    /// </summary>
    public bool AllEffectsDisabled =>
        !Animation.IsEnabled &&
        !Sound.IsEnabled &&
        !Highlight.IsEnabled &&
        !Preview.IsEnabled &&
        Animation.IsDeadStop;
}
