/*
 * Defines the shape of settings.json as a tree of plain classes that System.Text.Json maps key by
 * key, with AppSettings as the root and each section a nested object. Every property has an
 * initializer, so new AppSettings() is already a full default configuration, which
 * SettingsService.Load writes out when no file exists. A key missing from an existing file keeps
 * its default. Each key is fixed by its JsonPropertyName string, so renaming a C# property leaves
 * the file format alone, but editing an attribute string makes old files lose that value. No
 * values are range-checked here.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyviVia.Core.Settings;

/// <summary>
/// Application settings loaded from settings.json.
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Every section is created eagerly, so chains such as settings.Ui.Theme work on a default
    /// instance, and a section absent from the file keeps its new() instance.
    /// </summary>
    [JsonPropertyName("ui")]
    public UiSettings Ui { get; set; } = new();

    [JsonPropertyName("diagnostics")]
    public DiagnosticsSettings Diagnostics { get; set; } = new();

    [JsonPropertyName("data")]
    public DataSettings Data { get; set; } = new();

    [JsonPropertyName("attachments")]
    public AttachmentSettings Attachments { get; set; } = new();

    [JsonPropertyName("ai")]
    public AISettings AI { get; set; } = new();

    /// <summary>
    /// The key is "twilio", and it holds only the sms subsection with its maxLength value.
    /// </summary>
    [JsonPropertyName("twilio")]
    public TwilioIntegrationSettings Twilio { get; set; } = new();

    [JsonPropertyName("filters")]
    public FilterSettings Filters { get; set; } = new();

    [JsonPropertyName("telemetry")]
    public TelemetrySettings Telemetry { get; set; } = new();

    [JsonPropertyName("security")]
    public SecuritySettings Security { get; set; } = new();
}

/// <summary>
/// Groups display options. Its keys are lowercase, and the multi-word one, clip_favorite, uses
/// snake_case like the rolodex keys.
/// </summary>
public class UiSettings
{
    [JsonPropertyName("theme")]
    public string Theme { get; set; } = "neo-analog";

    [JsonPropertyName("animations")]
    public AnimationSettings Animations { get; set; } = new();

    [JsonPropertyName("sound")]
    public SoundSettings Sound { get; set; } = new();

    [JsonPropertyName("effects")]
    public EffectsSettings Effects { get; set; } = new();

    [JsonPropertyName("card")]
    public CardSettings Card { get; set; } = new();

    [JsonPropertyName("list")]
    public ListSettings List { get; set; } = new();

    /// <summary>
    /// The file key is "clip_favorite" while the property is ClipFavorite, and only the attribute
    /// string has to match the file.
    /// </summary>
    [JsonPropertyName("clip_favorite")]
    public ClipFavoriteSettings ClipFavorite { get; set; } = new();

    [JsonPropertyName("rolodex")]
    public RolodexSettings Rolodex { get; set; } = new();
}

public class HighlightSettings
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;
}

public class EffectsSettings
{
    [JsonPropertyName("highlight")]
    public HighlightSettings Highlight { get; set; } = new();
}

public class RolodexSettings
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// The value is in milliseconds and defaults to 800. Nothing here bounds it, so zero or
    /// negative values pass through unchanged.
    /// </summary>
    [JsonPropertyName("input_buffer_timeout_ms")]
    public int InputBufferTimeoutMs { get; set; } = 800;

    [JsonPropertyName("snap")]
    public SnapSettings Snap { get; set; } = new();

    [JsonPropertyName("alphabet_tabs")]
    public AlphabetTabsSettings AlphabetTabs { get; set; } = new();

    [JsonPropertyName("lock")]
    public RolodexLockSettings Lock { get; set; } = new();

    [JsonPropertyName("favorites")]
    public RolodexFavoritesSettings Favorites { get; set; } = new();

    [JsonPropertyName("last_used")]
    public RolodexLastUsedSettings LastUsed { get; set; } = new();
}

public class RolodexLockSettings
{
    /// <summary>
    /// Defaults to false, so this flag stays off unless the file sets it to true.
    /// </summary>
    [JsonPropertyName("remember_between_sessions")]
    public bool RememberBetweenSessions { get; set; } = false;
}

public class RolodexFavoritesSettings
{
    [JsonPropertyName("show_clip_on_ring")]
    public bool ShowClipOnRing { get; set; } = true;
}

public class RolodexLastUsedSettings
{
    [JsonPropertyName("show_indicator_on_ring")]
    public bool ShowIndicatorOnRing { get; set; } = true;
}

public class SnapSettings
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;
}

public class AlphabetTabsSettings
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;
}

public class TagFilterSettings
{
    /// <summary>
    /// MatchMode is a free string defaulting to "all_of". Deserialization accepts any text, so an
    /// unexpected value is not rejected here.
    /// </summary>
    [JsonPropertyName("match_mode")]
    public string MatchMode { get; set; } = "all_of";
}

public class LastUsedFilterSettings
{
    /// <summary>
    /// Defaults to 7, 30 and 90 days. A list in the file replaces these defaults rather than
    /// merging with them, and an empty array gives an empty list.
    /// </summary>
    [JsonPropertyName("presets_days")]
    public List<int> PresetsDays { get; set; } = new() { 7, 30, 90 };
}

public class DiagnosticsSettings
{
    [JsonPropertyName("logging")]
    public LoggingSettings Logging { get; set; } = new();
}

public class DataSettings
{
    [JsonPropertyName("storage")]
    public StorageSettings Storage { get; set; } = new();

    [JsonPropertyName("backup")]
    public BackupSettings Backup { get; set; } = new();

    [JsonPropertyName("privacy")]
    public PrivacySettings Privacy { get; set; } = new();
}

public class PrivacySettings
{
    /// <summary>
    /// The key is camelCase "maskSensitiveInLogs", unlike the snake_case keys elsewhere, and it
    /// defaults to true.
    /// </summary>
    [JsonPropertyName("maskSensitiveInLogs")]
    public bool MaskSensitiveInLogs { get; set; } = true;
}

public class CardSettings
{
    [JsonPropertyName("defaultSide")]
    public string DefaultSide { get; set; } = "front";
}

public class ListSettings
{
    [JsonPropertyName("sortFavoritesFirst")]
    public bool SortFavoritesFirst { get; set; } = true;

    [JsonPropertyName("showLastUsed")]
    public bool ShowLastUsed { get; set; } = true;
}

public class ClipFavoriteSettings
{
    [JsonPropertyName("style")]
    public string Style { get; set; } = "metal-clip";
}

public class AttachmentSettings
{
    [JsonPropertyName("storage")]
    public AttachmentStorageSettings Storage { get; set; } = new();

    /// <summary>
    /// The limit is a whole number of megabytes. Converting it to bytes, and checking for zero or
    /// negative values, is left to whatever reads it.
    /// </summary>
    [JsonPropertyName("maxFileSizeMb")]
    public int MaxFileSizeMb { get; set; } = 50;

    /// <summary>
    /// Entries carry the leading dot and are lowercase. A list in the file replaces all seven
    /// defaults, so an entry missing from the file is no longer in the list.
    /// </summary>
    [JsonPropertyName("allowedExtensions")]
    public List<string> AllowedExtensions { get; set; } = new()
    {
        ".png", ".jpg", ".jpeg", ".webp", ".pdf", ".docx", ".xlsx"
    };

    [JsonPropertyName("preview")]
    public AttachmentPreviewSettings Preview { get; set; } = new();

    [JsonPropertyName("profileImage")]
    public ProfileImageSettings ProfileImage { get; set; } = new();
}

public class AttachmentStorageSettings
{
    /// <summary>
    /// The "{AppData}" token is stored as literal text, and this class does not expand it.
    /// </summary>
    [JsonPropertyName("root")]
    public string Root { get; set; } = "{AppData}/SyviVia/storage";
}

public class AttachmentPreviewSettings
{
    [JsonPropertyName("pdfMode")]
    public string PdfMode { get; set; } = "embedded_if_available";
}

public class ProfileImageSettings
{
    [JsonPropertyName("policy")]
    public string Policy { get; set; } = "replace_old";
}

public class AIAuditSettings
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;
}

public class AIGenerationSettings
{
    [JsonPropertyName("toneDefault")]
    public string ToneDefault { get; set; } = "neutral";
}

public class TwilioSmsSettings
{
    /// <summary>
    /// Defaults to 800, and nothing here checks that it is positive.
    /// </summary>
    [JsonPropertyName("maxLength")]
    public int MaxLength { get; set; } = 800;
}

public class TelemetrySettings
{
    /// <summary>
    /// Telemetry is off by default.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = false;
}

public class SecuritySettings
{
    [JsonPropertyName("requireSecretStorageForLiveIntegrations")]
    public bool RequireSecretStorageForLiveIntegrations { get; set; } = true;
}

public class AnimationSettings
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Stops every animation at once, whatever Enabled and Speed say.
    /// </summary>
    [JsonPropertyName("deadStop")]
    public bool DeadStop { get; set; } = false;

    /// <summary>
    /// 1 is normal speed; AnimationController clamps it to 0–2.
    /// </summary>
    [JsonPropertyName("speed")]
    public double Speed { get; set; } = 1.0;
}

public class SoundSettings
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// From 0 to 1; SoundController clamps it to that range.
    /// </summary>
    [JsonPropertyName("volume")]
    public double Volume { get; set; } = 0.5;
}

public class LoggingSettings
{
    /// <summary>
    /// "Debug", "Info" or "Error"; LocalLogger treats an unknown value as "Info".
    /// </summary>
    [JsonPropertyName("level")]
    public string Level { get; set; } = "Info";
}

public class StorageSettings
{
    /// <summary>
    /// Path of the database file; empty by default, and the App fills it in at the first start.
    /// </summary>
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;
}

public class BackupSettings
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Defaults to 5. Zero or negative values are accepted as they are.
    /// </summary>
    [JsonPropertyName("keepLastN")]
    public int KeepLastN { get; set; } = 5;
}

public class AISettings
{
    /// <summary>
    /// AI is off by default, so every AI use case gets the disabled provider until it is turned on.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = false;

    /// <summary>
    /// A name AIProviderFactory knows: "local_stub_for_tests" or "openai_cloud".
    /// </summary>
    [JsonPropertyName("provider")]
    public string Provider { get; set; } = "local_stub_for_tests";

    [JsonPropertyName("audit")]
    public AIAuditSettings Audit { get; set; } = new();

    [JsonPropertyName("generation")]
    public AIGenerationSettings Generation { get; set; } = new();
}

public class TwilioIntegrationSettings
{
    [JsonPropertyName("sms")]
    public TwilioSmsSettings Sms { get; set; } = new();
}

public class FilterSettings
{
    [JsonPropertyName("tags")]
    public TagFilterSettings Tags { get; set; } = new();

    /// <summary>
    /// The key is camelCase "lastUsed", while RolodexSettings.LastUsed uses "last_used". Both
    /// spellings must stay as they are, or existing files stop filling these sections.
    /// </summary>
    [JsonPropertyName("lastUsed")]
    public LastUsedFilterSettings LastUsed { get; set; } = new();
}
