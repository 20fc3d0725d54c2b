using SyviVia.Core.Services;
using SyviVia.Data.Sqlite;

namespace SyviVia.Tests;

/// <summary>
/// A temporary folder with a database joined the way App.InitializeDatabase joins it.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("syvivia-tests-").FullName;
    public string DatabasePath => Path.Combine(Folder, "syvivia.sqlite");
    public SqliteContactRepository Contacts { get; }
    public SqliteAttachmentRepository Attachments { get; }
    public SqliteAuditRepository Audit { get; }
    public AttachmentStorageService Storage { get; }

    public TestDatabase()
    {
        var connectionString = $"Data Source={DatabasePath}";
        DatabaseSchema.Initialize(connectionString);
        Contacts = new SqliteContactRepository(connectionString);
        Attachments = new SqliteAttachmentRepository(connectionString);
        Audit = new SqliteAuditRepository(connectionString);
        Storage = new AttachmentStorageService(Path.Combine(Folder, "storage"), 1, new[] { ".png", ".pdf" });
    }

    /// <summary>
    /// Writes a file of the given size into the folder and returns its path.
    /// </summary>
    public string WriteFile(string name, int sizeBytes = 16)
    {
        var path = Path.Combine(Folder, name);
        File.WriteAllBytes(path, new byte[sizeBytes]);
        return path;
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, recursive: true);
    }
}
