/*
 * Stores audit events as rows in a SQLite table named audit_events and reads them back, opening a
 * new connection for each call from the connection string given at construction. CreateAsync turns
 * ids, timestamps and the kind enum into text and writes absent optional fields as NULL. Each list
 * method binds its own filter and row limit to a newest-first SELECT and passes the command to
 * ReadAuditEventsAsync, which parses every row back into an AuditEvent. Reading depends on the
 * text formats that writing produces.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;

namespace SyviVia.Data.Sqlite;

public class SqliteAuditRepository : IAuditRepository
{
    private readonly string _connectionString;

    public SqliteAuditRepository(string connectionString)
    {
        _connectionString = connectionString;
    }

    public async Task CreateAsync(AuditEvent auditEvent)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var sql = """
            INSERT INTO audit_events (id, created_utc, kind, entity_type, entity_id, summary, payload_json)
            VALUES (@id, @created_utc, @kind, @entity_type, @entity_id, @summary, @payload_json)
            """;

        using var command = new SqliteCommand(sql, connection);
        command.Parameters.AddWithValue("@id", auditEvent.Id.ToString());
        // The "O" round-trip format keeps full precision and the DateTimeKind, and
        // ReadAuditEventsAsync parses it with RoundtripKind. The ORDER BY created_utc clauses
        // below compare these strings as text.
        command.Parameters.AddWithValue("@created_utc", auditEvent.CreatedUtc.ToString("O"));
        // Stored as the enum member's name, so renaming a member makes Enum.Parse throw when
        // reading older rows.
        command.Parameters.AddWithValue("@kind", auditEvent.Kind.ToString());
        command.Parameters.AddWithValue("@entity_type", (object?)auditEvent.EntityType ?? DBNull.Value);
        // AddWithValue needs DBNull.Value to write SQL NULL, and the object casts give both sides
        // of ?? one type.
        command.Parameters.AddWithValue("@entity_id", auditEvent.EntityId?.ToString() ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@summary", auditEvent.Summary);
        command.Parameters.AddWithValue("@payload_json", (object?)auditEvent.PayloadJson ?? DBNull.Value);

        await command.ExecuteNonQueryAsync();
    }

    public async Task<List<AuditEvent>> ListByEntityAsync(string entityType, Guid entityId, int limit = 50)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var sql = """
            SELECT id, created_utc, kind, entity_type, entity_id, summary, payload_json
            FROM audit_events
            WHERE entity_type = @entity_type AND entity_id = @entity_id
            ORDER BY created_utc DESC
            LIMIT @limit
            """;

        using var command = new SqliteCommand(sql, connection);
        command.Parameters.AddWithValue("@entity_type", entityType);
        // Matches only when the stored text equals Guid.ToString() in the same default format that
        // CreateAsync writes.
        command.Parameters.AddWithValue("@entity_id", entityId.ToString());
        // SQLite treats a negative LIMIT as no limit, so passing -1 returns every matching row.
        command.Parameters.AddWithValue("@limit", limit);

        return await ReadAuditEventsAsync(command);
    }

    public async Task<List<AuditEvent>> ListRecentAsync(int limit = 100)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var sql = """
            SELECT id, created_utc, kind, entity_type, entity_id, summary, payload_json
            FROM audit_events
            ORDER BY created_utc DESC
            LIMIT @limit
            """;

        using var command = new SqliteCommand(sql, connection);
        command.Parameters.AddWithValue("@limit", limit);

        return await ReadAuditEventsAsync(command);
    }

    public async Task<List<AuditEvent>> ListByKindAsync(AuditEventKind kind, int limit = 100)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var sql = """
            SELECT id, created_utc, kind, entity_type, entity_id, summary, payload_json
            FROM audit_events
            WHERE kind = @kind
            ORDER BY created_utc DESC
            LIMIT @limit
            """;

        using var command = new SqliteCommand(sql, connection);
        command.Parameters.AddWithValue("@kind", kind.ToString());
        command.Parameters.AddWithValue("@limit", limit);

        return await ReadAuditEventsAsync(command);
    }

    /// <summary>
    /// Reads columns by position, so every SELECT that calls this must list the seven columns in
    /// this order. A row whose id, timestamp or kind fails to parse throws and discards the whole
    /// list.
    /// </summary>
    private static async Task<List<AuditEvent>> ReadAuditEventsAsync(SqliteCommand command)
    {
        var events = new List<AuditEvent>();
        using var reader = await command.ExecuteReaderAsync();
        
        while (await reader.ReadAsync())
        {
            events.Add(new AuditEvent
            {
                Id = Guid.Parse(reader.GetString(0)),
                CreatedUtc = DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                Kind = Enum.Parse<AuditEventKind>(reader.GetString(2)),
                EntityType = reader.IsDBNull(3) ? null : reader.GetString(3),
                EntityId = reader.IsDBNull(4) ? null : Guid.Parse(reader.GetString(4)),
                Summary = reader.GetString(5),
                PayloadJson = reader.IsDBNull(6) ? null : reader.GetString(6)
            });
        }

        return events;
    }
}
