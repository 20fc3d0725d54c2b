using System;
using System.Threading.Tasks;

namespace SyviVia.App.VisualEffects.Contracts
{
    /// <summary>
    /// Contract for controlling UI animations and transitions.
    /// Handles flip animations, fade effects, and dead stop micro-animations.
    /// </summary>
    public interface IAnimationController
    {
        /// <summary>
        /// Gets whether animations are currently enabled globally.
        /// </summary>
        bool IsEnabled { get; }

        /// <summary>
        /// Gets whether dead stop micro-animations are enabled.
        /// </summary>
        bool IsDeadStop { get; }

        /// <summary>
        /// Gets the current animation speed multiplier (0.5x to 2.0x).
        /// </summary>
        double Speed { get; }

        /// <summary>
        /// Gets the duration for a transition animation based on preferences.
        /// </summary>
        /// <param name="baseDuration">Base duration before speed multiplier.</param>
        /// <returns>Adjusted TimeSpan considering speed setting.</returns>
        TimeSpan GetAdjustedDuration(TimeSpan baseDuration);

        /// <summary>
        /// Executes a flip animation between two states (email livery ↔ original).
        /// </summary>
        /// <param name="targetElement">UI element to animate (UIElement or similar).</param>
        /// <param name="onComplete">Callback invoked when animation completes.</param>
        /// <returns>Task representing the animation.</returns>
        Task RunFlipAsync(object targetElement, Action? onComplete = null);

        /// <summary>
        /// Executes a fade animation between opacity values.
        /// </summary>
        /// <param name="targetElement">UI element to animate.</param>
        /// <param name="fromOpacity">Starting opacity (0.0 to 1.0).</param>
        /// <param name="toOpacity">Ending opacity (0.0 to 1.0).</param>
        /// <returns>Task representing the animation.</returns>
        Task RunFadeAsync(object targetElement, double fromOpacity, double toOpacity);

        /// <summary>
        /// Executes a highlight pulse animation on a UI element.
        /// </summary>
        /// <param name="targetElement">UI element to highlight.</param>
        /// <returns>Task representing the animation.</returns>
        Task RunHighlightPulseAsync(object targetElement);

        /// <summary>
        /// Executes a subtle micro-bounce animation (dead stop effect).
        /// </summary>
        /// <param name="targetElement">UI element to subtly translate.</param>
        /// <returns>Task representing the animation.</returns>
        Task RunMicroBounceAsync(object targetElement);
    }
}
