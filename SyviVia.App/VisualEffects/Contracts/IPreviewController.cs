using System.Threading.Tasks;

namespace SyviVia.App.VisualEffects.Contracts
{
    /// <summary>
    /// Contract for preview/ghost effects during search and navigation.
    /// </summary>
    public interface IPreviewController
    {
        /// <summary>
        /// Gets whether preview effects are enabled.
        /// </summary>
        bool IsEnabled { get; }

        /// <summary>
        /// Shows a ghost/preview overlay of found results.
        /// </summary>
        /// <param name="targetElement">UI element showing the ghost.</param>
        /// <param name="ghostData">Data representing the ghost preview state.</param>
        /// <returns>Task representing the ghost display.</returns>
        Task ShowGhostPreviewAsync(object targetElement, object ghostData);

        /// <summary>
        /// Hides the current ghost/preview overlay.
        /// </summary>
        void HideGhostPreview();

        /// <summary>
        /// Applies a shadow/depth effect to simulate paper edge curl.
        /// </summary>
        /// <param name="targetElement">UI element to apply effect to.</param>
        /// <param name="intensity">Shadow intensity (0.0 to 1.0).</param>
        void ApplyPaperEdgeShadow(object targetElement, double intensity = 0.5);

        /// <summary>
        /// Removes paper edge shadow effect.
        /// </summary>
        /// <param name="targetElement">UI element to remove effect from.</param>
        void RemovePaperEdgeShadow(object targetElement);
    }
}
