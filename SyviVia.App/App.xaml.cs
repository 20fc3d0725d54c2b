using System;
using System.IO;
using System.Windows;
using Microsoft.Data.Sqlite;
using SyviVia.Core.Contracts;
using SyviVia.Core.Logging;
using SyviVia.Core.Settings;
using SyviVia.Core.Telemetry;
using SyviVia.Data.Sqlite;
using SyviVia.Core.Services;
using SyviVia.AI.Services;
using SyviVia.App.VisualEffects;

namespace SyviVia.App;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Gets the settings service instance.
    /// </summary>
    public static SettingsService SettingsService { get; private set; } = null!;

    /// <summary>
    /// Gets the application settings.
    /// </summary>
    public static AppSettings Settings { get; private set; } = null!;

    /// <summary>
    /// Gets the local logger.
    /// </summary>
    public static LocalLogger Logger { get; private set; } = null!;

    /// <summary>
    /// Gets the contact repository.
    /// </summary>
    public static IContactRepository ContactRepository { get; private set; } = null!;

    /// <summary>
    /// Gets the attachment repository.
    /// </summary>
    public static IAttachmentRepository AttachmentRepository { get; private set; } = null!;

    /// <summary>
    /// Gets the audit repository.
    /// </summary>
    public static IAuditRepository AuditRepository { get; private set; } = null!;

    /// <summary>
    /// Gets the attachment storage service.
    /// </summary>
    public static AttachmentStorageService AttachmentStorage { get; private set; } = null!;

    /// <summary>
    /// Gets the database backup service.
    /// </summary>
    public static DatabaseBackupService BackupService { get; private set; } = null!;

    /// <summary>
    /// Gets the AI provider instance.
    /// </summary>
    public static IAIProvider AIProvider { get; private set; } = null!;
    
    /// <summary>
    /// Gets the visual effects container.
    /// </summary>
    public static VisualEffectsContainer VisualEffects { get; private set; } = null!;

    /// <summary>
    /// Set once during startup from settings; read by InitializeDatabase and by the backup service
    /// construction, so it must be assigned before either runs.
    /// </summary>
    private static string _databasePath = null!;

    /// <summary>
    /// Writes timings only when telemetry is enabled; disposed on exit so its queue is written.
    /// </summary>
    private static PerformanceLogger? _performanceLogger;

    protected override void OnStartup(StartupEventArgs e)
    {
        var startupTimer = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Runs before everything else, so StartupUri navigation is queued before the services
            // below exist; a failure here still reaches the catch and shuts down with code 1.
            base.OnStartup(e);

            // Les settings
            SettingsService = new SettingsService();
            // Settings must be loaded first because every later step, including the logger level
            // and the database path, reads from it.
            Settings = SettingsService.Load();
            _performanceLogger = new PerformanceLogger(SettingsService.GetDefaultSettingsDirectory(), Settings.Telemetry.Enabled);

            // Sett databasebane basert på settings
            if (string.IsNullOrEmpty(Settings.Data.Storage.Path))
            {
                // An empty path is filled with the per-user default and persisted, so later runs
                // read the same location from settings.
                Settings.Data.Storage.Path = GetDefaultDatabasePath();
                SettingsService.Save(Settings);
            }
            _databasePath = Settings.Data.Storage.Path;

            // Initialiser logger
            Logger = new LocalLogger();
            // The level is applied straight after construction; SaveSettings reapplies it whenever
            // settings change.
            Logger.SetLevel(Settings.Diagnostics.Logging.Level);
            Logger.Info("SyviVia starter.");

            // Initialiser database og repositories
            InitializeDatabase();

            // Initialiser AI provider
            // The provider is created even when AI is disabled, with the enabled flag passed
            // along, so AIProvider is never left null after a successful startup.
            AIProvider = AIProviderFactory.Create(Settings.AI.Provider, Settings.AI.Enabled);
            Logger.Info($"AI provider initialisert: {Settings.AI.Provider} (Enabled: {Settings.AI.Enabled})");

            // Initialiser VisualEffects
            VisualEffects = VisualEffectsFactory.Create(() => Settings, msg => Logger.Debug(msg));
            Logger.Info($"VisualEffects initialisert: Animasjon={Settings.Ui.Animations.Enabled}, Lyd={Settings.Ui.Sound.Enabled}, DeadStop={Settings.Ui.Animations.DeadStop}");

            // Sett opp backup hvis aktivert
            if (Settings.Data.Backup.Enabled)
            {
                // BackupService stays null when backups are disabled; OnExit checks both the flag
                // and null before using it.
                BackupService = new DatabaseBackupService(_databasePath, Settings.Data.Backup.KeepLastN);
            }

            _performanceLogger.LogStartup(startupTimer.ElapsedMilliseconds);
            Logger.Info("SyviVia initialisert.");
        }
        catch (Exception ex)
        {
            // Any startup failure is shown to the user and ends the app with exit code 1 instead
            // of leaving half-initialised static services.
            MessageBox.Show(
                $"Feil ved oppstart:\n\n{ex.Message}",
                "SyviVia Feil",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // WPF navigates to StartupUri after OnStartup returns; cancelling it keeps MainWindow
            // from loading on the missing services.
            Navigating += (_, args) => args.Cancel = true;
            Shutdown(1);
        }
    }

    /// <summary>
    /// Creates the folder, then the schema, then the repositories; the schema must exist before any
    /// repository queries it.
    /// </summary>
    private void InitializeDatabase()
    {
        // Sikre at mappen finnes
        var directory = Path.GetDirectoryName(_databasePath);
        // A bare file name gives an empty directory, which would make CreateDirectory throw, so it
        // is skipped.
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Initialiser database skjema
        var connectionString = $"Data Source={_databasePath}";
        DatabaseSchema.Initialize(connectionString);

        // Initialiser repositories
        ContactRepository = new SqliteContactRepository(connectionString);
        AttachmentRepository = new SqliteAttachmentRepository(connectionString);
        AuditRepository = new SqliteAuditRepository(connectionString);

        // Initialiser attachment storage
        var storageRoot = Settings.Attachments.Storage.Root;
        // Unlike the database path, the default storage root is not written back to settings, so
        // it is recomputed on each start.
        if (string.IsNullOrEmpty(storageRoot))
        {
            storageRoot = GetDefaultStorageRoot();
        }
        AttachmentStorage = new AttachmentStorageService(
            storageRoot,
            Settings.Attachments.MaxFileSizeMb,
            Settings.Attachments.AllowedExtensions);

        Logger.Info($"Database initialisert: {_databasePath}");
    }

    private static string GetDefaultDatabasePath()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "SyviVia", "syvivia.sqlite");
    }

    private static string GetDefaultStorageRoot()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "SyviVia", "storage");
    }

    /// <summary>
    /// OnExit can run after a failed startup, where Settings or Logger may still be null.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // Opprett backup ved avslutning hvis aktivert
        if (Settings?.Data.Backup.Enabled == true && BackupService != null)
        {
            try
            {
                // Failures are logged and swallowed so a broken backup never blocks shutdown.
                // Pooled connections keep the database file open, which makes the copy fail on Windows.
                SqliteConnection.ClearAllPools();
                BackupService.CreateBackup();
                Logger.Info("Backup opprettet ved avslutning.");
            }
            catch (Exception ex)
            {
                Logger?.Error("Feil ved backup", ex);
            }
        }

        Logger?.Info("SyviVia avsluttes.");
        _performanceLogger?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Lagrer settings til disk.
    /// </summary>
    public static void SaveSettings()
    {
        // Saving also reapplies the log level so a changed level takes effect without a restart.
        SettingsService.Save(Settings);
        Logger.SetLevel(Settings.Diagnostics.Logging.Level);
        Logger.Info("Settings lagret.");
    }
}
