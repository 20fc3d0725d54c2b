using System.Threading.Tasks;

namespace SyviVia.App.VisualEffects.Contracts
{
    /// <summary>
    /// Contract for highlighting UI elements (search hits, selections, etc.).
    /// </summary>
    public interface IHighlightController
    {
        /// <summary>
        /// Gets whether highlight effects are currently enabled.
        /// </summary>
        bool IsEnabled { get; }

        /// <summary>
        /// Highlights a search result or hit with a temporary colored border.
        /// </summary>
        /// <param name="targetElement">UI element to highlight.</param>
        /// <param name="durationMs">Duration of highlight effect in milliseconds.</param>
        /// <returns>Task representing the highlight effect.</returns>
        Task HighlightSearchHitAsync(object targetElement, int durationMs = 2000);

        /// <summary>
        /// Removes highlight from a previously highlighted element.
        /// </summary>
        /// <param name="targetElement">UI element to clear highlight from.</param>
        void ClearHighlight(object targetElement);

        /// <summary>
        /// Clears all active highlights.
        /// </summary>
        void ClearAllHighlights();
    }
}
