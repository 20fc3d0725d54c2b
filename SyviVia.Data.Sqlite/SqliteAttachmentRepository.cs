/*
 * Stores and reads rows of the attachments table with Microsoft.Data.Sqlite, opening and disposing
 * one connection per call. Ids and contact ids are written as Guid text, the kind as its enum name
 * and the creation time as round-trip "O" text. Every read goes through ReadAttachmentsAsync,
 * which reverses that mapping with Guid.Parse, Enum.Parse and DateTime.Parse. GetProfileImageAsync
 * builds on ListByContactIdAndKindAsync, so the newest-first ordering of that query decides which
 * image it returns.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;

namespace SyviVia.Data.Sqlite;

/// <summary>
/// Each call opens its own connection, as in SqliteAuditRepository; lists come newest first.
/// </summary>
public class SqliteAttachmentRepository : IAttachmentRepository
{
    /// <summary>
    /// The column order here fixes the indexes ReadAttachmentsAsync reads by, so a new column has
    /// to be added to both in the same position.
    /// </summary>
    private const string SelectColumns = """
        SELECT id, contact_id, kind, original_filename, stored_filename, stored_path, mime_type,
               size_bytes, created_utc
        FROM attachments
        """;

    private readonly string _connectionString;

    /// <summary>
    /// Only the connection string is kept; no connection is held between calls.
    /// </summary>
    public SqliteAttachmentRepository(string connectionString)
    {
        _connectionString = connectionString;
    }

    public async Task<Attachment?> GetByIdAsync(Guid id)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        using var command = new SqliteCommand($"{SelectColumns} WHERE id = @id", connection);
        command.Parameters.AddWithValue("@id", id.ToString());

        // The id is the primary key, so at most one row matches; FirstOrDefault gives that row or
        // null when none does.
        return (await ReadAttachmentsAsync(command)).FirstOrDefault();
    }

    public async Task CreateAsync(Attachment attachment)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var sql = """
            INSERT INTO attachments (id, contact_id, kind, original_filename, stored_filename, stored_path,
                mime_type, size_bytes, created_utc)
            VALUES (@id, @contact_id, @kind, @original_filename, @stored_filename, @stored_path,
                @mime_type, @size_bytes, @created_utc)
            """;

        using var command = new SqliteCommand(sql, connection);
        command.Parameters.AddWithValue("@id", attachment.Id.ToString());
        command.Parameters.AddWithValue("@contact_id", attachment.ContactId.ToString());
        // The kind is stored by name, so renaming an AttachmentKind member would make existing
        // rows fail Enum.Parse on read.
        command.Parameters.AddWithValue("@kind", attachment.Kind.ToString());
        command.Parameters.AddWithValue("@original_filename", attachment.OriginalFilename);
        command.Parameters.AddWithValue("@stored_filename", attachment.StoredFilename);
        command.Parameters.AddWithValue("@stored_path", attachment.StoredPath);
        command.Parameters.AddWithValue("@mime_type", attachment.MimeType);
        command.Parameters.AddWithValue("@size_bytes", attachment.SizeBytes);
        // "O" keeps full precision and the DateTimeKind. The ORDER BY created_utc queries sort
        // this text, which follows time order while all values share the same format and offset.
        command.Parameters.AddWithValue("@created_utc", attachment.CreatedUtc.ToString("O"));

        await command.ExecuteNonQueryAsync();
    }

    public async Task<bool> DeleteAsync(Guid id)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        using var command = new SqliteCommand("DELETE FROM attachments WHERE id = @id", connection);
        command.Parameters.AddWithValue("@id", id.ToString());

        // True only when a row was removed; an unknown id gives false, not an error.
        return await command.ExecuteNonQueryAsync() > 0;
    }

    public async Task<List<Attachment>> ListByContactIdAsync(Guid contactId)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        // Newest first, by the text order of created_utc.
        using var command = new SqliteCommand(
            $"{SelectColumns} WHERE contact_id = @contact_id ORDER BY created_utc DESC", connection);
        command.Parameters.AddWithValue("@contact_id", contactId.ToString());

        return await ReadAttachmentsAsync(command);
    }

    public async Task<List<Attachment>> ListByContactIdAndKindAsync(Guid contactId, AttachmentKind kind)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        using var command = new SqliteCommand(
            $"{SelectColumns} WHERE contact_id = @contact_id AND kind = @kind ORDER BY created_utc DESC", connection);
        command.Parameters.AddWithValue("@contact_id", contactId.ToString());
        command.Parameters.AddWithValue("@kind", kind.ToString());

        return await ReadAttachmentsAsync(command);
    }

    public async Task<Attachment?> GetProfileImageAsync(Guid contactId)
    {
        // A contact may have several profile-image rows; because the list is newest first, the
        // most recently created one is returned, or null when there is none.
        return (await ListByContactIdAndKindAsync(contactId, AttachmentKind.ProfileImage)).FirstOrDefault();
    }

    private static async Task<List<Attachment>> ReadAttachmentsAsync(SqliteCommand command)
    {
        var attachments = new List<Attachment>();
        using var reader = await command.ExecuteReaderAsync();

        // The whole result is read into the list here, because the caller disposes the connection
        // as soon as this returns.
        while (await reader.ReadAsync())
        {
            // Column indexes follow SelectColumns.
            attachments.Add(new Attachment
            {
                Id = Guid.Parse(reader.GetString(0)),
                ContactId = Guid.Parse(reader.GetString(1)),
                Kind = Enum.Parse<AttachmentKind>(reader.GetString(2)),
                OriginalFilename = reader.GetString(3),
                StoredFilename = reader.GetString(4),
                StoredPath = reader.GetString(5),
                MimeType = reader.GetString(6),
                SizeBytes = reader.GetInt64(7),
                CreatedUtc = DateTime.Parse(reader.GetString(8), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
            });
        }

        return attachments;
    }
}
