using Microsoft.Data.Sqlite;

namespace SyviVia.Data.Sqlite;

/// <summary>
/// Creates the tables the repositories use. Every statement is "IF NOT EXISTS", so it is safe to
/// run at every start.
/// </summary>
public static class DatabaseSchema
{
    public static void Initialize(string connectionString)
    {
        using var connection = new SqliteConnection(connectionString);
        connection.Open();

        // Dates are stored as round-trip "O" text and enums by name; a contact's phones, e-mails,
        // addresses and tags are kept as JSON in their own columns.
        var sql = """
            CREATE TABLE IF NOT EXISTS contacts (
                id TEXT PRIMARY KEY,
                full_name TEXT NOT NULL,
                alias TEXT,
                company TEXT,
                role TEXT,
                organization_number TEXT,
                status TEXT NOT NULL,
                is_favorite INTEGER NOT NULL DEFAULT 0,
                photo_path TEXT,
                birthday TEXT,
                phones_json TEXT NOT NULL,
                emails_json TEXT NOT NULL,
                addresses_json TEXT NOT NULL,
                tags_json TEXT NOT NULL,
                created_utc TEXT NOT NULL,
                updated_utc TEXT NOT NULL,
                last_used_utc TEXT
            );

            CREATE TABLE IF NOT EXISTS attachments (
                id TEXT PRIMARY KEY,
                contact_id TEXT NOT NULL,
                kind TEXT NOT NULL,
                original_filename TEXT NOT NULL,
                stored_filename TEXT NOT NULL,
                stored_path TEXT NOT NULL,
                mime_type TEXT NOT NULL,
                size_bytes INTEGER NOT NULL,
                created_utc TEXT NOT NULL
            );

            CREATE INDEX IF NOT EXISTS ix_attachments_contact_id ON attachments (contact_id);

            CREATE TABLE IF NOT EXISTS audit_events (
                id TEXT PRIMARY KEY,
                created_utc TEXT NOT NULL,
                kind TEXT NOT NULL,
                entity_type TEXT,
                entity_id TEXT,
                summary TEXT NOT NULL,
                payload_json TEXT
            );
            """;

        using var command = new SqliteCommand(sql, connection);
        command.ExecuteNonQuery();
    }
}
