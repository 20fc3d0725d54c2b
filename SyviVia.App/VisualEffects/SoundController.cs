/*
 * Plays UI feedback sounds: most methods open a named MP3 from Assets/Sounds under the
 * executable's directory, while the click uses the system asterisk sound. Every public play method
 * first checks the enabled flag from the settings delegate, read afresh on each call, so toggling
 * sound applies at once. A missing file or a playback error is reported through the optional
 * logger and never thrown to the caller.
 */
using System.Windows;
using System.Windows.Media;
using SyviVia.App.VisualEffects.Contracts;
using SyviVia.Core.Settings;

namespace SyviVia.App.VisualEffects;

/// <summary>
/// Sound controller for UI feedback sounds using MediaPlayer (supports MP3).
/// </summary>
public class SoundController : ISoundController
{
    /// <summary>
    /// Called on every play and volume read, not cached, so the current settings are always used.
    /// </summary>
    private readonly Func<SoundSettings> _getSettings;
    private readonly Action<string>? _logger;
    private readonly string _soundsPath;
    private MediaPlayer? _mediaPlayer;
    
    public SoundController(Func<SoundSettings> getSettings, Action<string>? logger = null)
    {
        _getSettings = getSettings;
        _logger = logger;
        
        // Startup directory is where the exe is located
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        // The folder is fixed when the controller is built, from the executable's base directory
        // rather than the working directory.
        _soundsPath = Path.Combine(baseDir, "Assets", "Sounds");
    }
    
    public bool IsEnabled => _getSettings().Enabled;
    /// <summary>
    /// Out-of-range settings are pinned to MediaPlayer's range: 1.4 becomes 1.0 and -0.2 becomes
    /// 0.0.
    /// </summary>
    public double Volume => Math.Clamp(_getSettings().Volume, 0.0, 1.0);
    
    public void PlayFlipSound()
    {
        if (!IsEnabled)
            return;
            
        PlaySoundFile("blar-i-rolodex.mp3");
    }
    
    public void PlayClickSound()
    {
        if (!IsEnabled)
            return;
            
        // The click is routed to a system sound, so the volume setting does not apply to it.
        PlaySystemSound("click");
    }
    
    public void PlayNotificationSound()
    {
        if (!IsEnabled)
            return;
            
        PlaySoundFile("oppgave-ferdig.mp3");
    }
    
    public void PlayCustomSound(string soundResourceName)
    {
        if (!IsEnabled)
            return;
            
        // The name is resolved against the sounds folder like the built-in names; an unknown name
        // only produces a log line.
        PlaySoundFile(soundResourceName);
    }
    
    public void PlayBrowseSound()
    {
        if (!IsEnabled)
            return;
            
        PlaySoundFile("blar-i-rolodex.mp3");
    }
    
    public void PlayEmailSentSound()
    {
        if (!IsEnabled)
            return;
            
        PlaySoundFile("epost-sendt.mp3");
    }
    
    public void PlayMessageSentSound()
    {
        if (!IsEnabled)
            return;
            
        PlaySoundFile("melding-sendt.mp3");
    }
    
    public void PlayCardFallSound()
    {
        if (!IsEnabled)
            return;
            
        PlaySoundFile("kort-faller.mp3");
    }
    
    public void PlayCardBurnSound()
    {
        if (!IsEnabled)
            return;
            
        PlaySoundFile("kort-brenner.mp3");
    }
    
    public void PlayTaskCompleteSound()
    {
        if (!IsEnabled)
            return;
            
        PlaySoundFile("oppgave-ferdig.mp3");
    }
    
    private void PlaySoundFile(string fileName)
    {
        try
        {
            var filePath = Path.Combine(_soundsPath, fileName);
            
            // Checked before any player is created, so a missing file costs no player and plays
            // nothing.
            if (!File.Exists(filePath))
            {
                _logger?.Invoke($"[Sound] Fant ikke lydfil: {filePath}");
                return;
            }
            
            // The field holds only the latest player; each call creates a new one, so overlapping
            // sounds can play at once, and each closes itself when its sound ends.
            _mediaPlayer = new MediaPlayer();
            _mediaPlayer.MediaEnded += (player, _) => ((MediaPlayer)player!).Close();
            _mediaPlayer.Open(new Uri(filePath, UriKind.Absolute));
            // Volume is read at play time, so a later settings change affects only sounds started
            // after it.
            _mediaPlayer.Volume = Volume;
            _mediaPlayer.Play();
            
            _logger?.Invoke($"[Sound] Spilte {fileName} ved volum {Volume:F2}");
        }
        catch (Exception ex)
        {
            _logger?.Invoke($"[Sound] Feil ved avspilling av {fileName}: {ex.Message}");
        }
    }
    
    private void PlaySystemSound(string soundType)
    {
        try
        {
            // Only this one sound type is recognised; any other is logged and ignored.
            if (soundType == "click")
            {
                System.Media.SystemSounds.Asterisk.Play();
            }
            else
            {
                _logger?.Invoke($"[Sound] Ukjent lydtype: {soundType}");
            }
        }
        catch (Exception ex)
        {
            _logger?.Invoke($"[Sound] Feil ved avspilling: {ex.Message}");
        }
    }
}
