namespace SyviVia.Core.Services;

/// <summary>
/// Writes dated copies of the database file beside it and keeps only the newest ones.
/// </summary>
public class DatabaseBackupService
{
    private readonly string _databasePath;
    private readonly int _keepLastN;

    public DatabaseBackupService(string databasePath, int keepLastN)
    {
        _databasePath = databasePath;
        _keepLastN = keepLastN;
    }

    /// <summary>
    /// Copies the database to "name.backup_yyyyMMdd_HHmmss_fff.ext" in its folder, then deletes
    /// all but the newest N copies. Returns the new copy's path, or null when there is no database
    /// file yet.
    /// </summary>
    public string? CreateBackup()
    {
        if (!File.Exists(_databasePath)) return null;

        var directory = Path.GetDirectoryName(Path.GetFullPath(_databasePath))!;
        var name = Path.GetFileNameWithoutExtension(_databasePath);
        var extension = Path.GetExtension(_databasePath);
        var backupPath = Path.Combine(directory, $"{name}.backup_{DateTime.Now:yyyyMMdd_HHmmss_fff}{extension}");
        File.Copy(_databasePath, backupPath, overwrite: true);

        // The timestamp in the name sorts in time order, so the oldest copies come first.
        var backups = Directory.GetFiles(directory, $"{name}.backup_*{extension}");
        Array.Sort(backups, StringComparer.Ordinal);
        for (var i = 0; i < backups.Length - Math.Max(_keepLastN, 1); i++)
        {
            File.Delete(backups[i]);
        }

        return backupPath;
    }
}
