namespace SyviVia.App.VisualEffects.Contracts
{
    /// <summary>
    /// Contract for playing sound effects paired with animations.
    /// </summary>
    public interface ISoundController
    {
        /// <summary>
        /// Gets whether sound effects are enabled globally.
        /// </summary>
        bool IsEnabled { get; }

        /// <summary>
        /// Gets the current volume level (0.0 to 1.0).
        /// </summary>
        double Volume { get; }

        /// <summary>
        /// Plays a flip animation sound effect.
        /// </summary>
        void PlayFlipSound();

        /// <summary>
        /// Plays a click/selection sound effect.
        /// </summary>
        void PlayClickSound();

        /// <summary>
        /// Plays a search result found notification sound.
        /// </summary>
        void PlayNotificationSound();

        /// <summary>
        /// Plays a custom sound from resource by name.
        /// </summary>
        /// <param name="soundResourceName">Resource name of sound.</param>
        void PlayCustomSound(string soundResourceName);

        // ── Hotmail character interaction sounds ──────────────────────────────

        /// <summary>Plays the email browse/navigation click sound.</summary>
        void PlayBrowseSound();

        /// <summary>Plays the email send confirmation sound.</summary>
        void PlayEmailSentSound();

        /// <summary>Plays the direct-message send confirmation sound.</summary>
        void PlayMessageSentSound();

        /// <summary>Plays the card-fall whump used by the Bonzi Dump sequence.</summary>
        void PlayCardFallSound();

        /// <summary>Plays the card-burn / fire crackle sound.</summary>
        void PlayCardBurnSound();

        /// <summary>Plays the Let's-Go task-completion chime.</summary>
        void PlayTaskCompleteSound();
    }
}
