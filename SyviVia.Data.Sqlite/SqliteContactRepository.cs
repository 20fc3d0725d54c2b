/*
 * Persists Contact objects in the contacts table with Microsoft.Data.Sqlite, opening and disposing
 * a connection in every method. CreateAsync and UpdateAsync differ only in their SQL. Both hand
 * the whole contact to ExecuteWithContactAsync, which binds every column, turns absent values into
 * NULL and serializes the phone, e-mail, address and tag lists to JSON. All reads share
 * SelectColumns and ReadContactsAsync, which reverses that mapping. UpdateLastUsedAsync and
 * SetFavoriteAsync change single columns without loading the contact.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;

namespace SyviVia.Data.Sqlite;

/// <summary>
/// Each call opens its own connection, as in SqliteAuditRepository; dates are stored as "O" text.
/// </summary>
public class SqliteContactRepository : IContactRepository
{
    /// <summary>
    /// The column order here is the index order used in ReadContactsAsync; change both together.
    /// </summary>
    private const string SelectColumns = """
        SELECT id, full_name, alias, company, role, organization_number, status, is_favorite,
               photo_path, birthday, phones_json, emails_json, addresses_json, tags_json,
               created_utc, updated_utc, last_used_utc
        FROM contacts
        """;

    private readonly string _connectionString;

    public SqliteContactRepository(string connectionString)
    {
        _connectionString = connectionString;
    }

    public async Task<Contact?> GetByIdAsync(Guid id)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        using var command = new SqliteCommand($"{SelectColumns} WHERE id = @id", connection);
        command.Parameters.AddWithValue("@id", id.ToString());

        return (await ReadContactsAsync(command)).FirstOrDefault();
    }

    public async Task<Contact> CreateAsync(Contact contact)
    {
        var sql = """
            INSERT INTO contacts (id, full_name, alias, company, role, organization_number, status,
                is_favorite, photo_path, birthday, phones_json, emails_json, addresses_json, tags_json,
                created_utc, updated_utc, last_used_utc)
            VALUES (@id, @full_name, @alias, @company, @role, @organization_number, @status,
                @is_favorite, @photo_path, @birthday, @phones_json, @emails_json, @addresses_json, @tags_json,
                @created_utc, @updated_utc, @last_used_utc)
            """;
        // The caller supplies the Id. Inserting a second contact with an existing Id breaks the
        // primary key, and the resulting SqliteException reaches the caller.
        await ExecuteWithContactAsync(sql, contact);
        return contact;
    }

    public async Task<Contact> UpdateAsync(Contact contact)
    {
        var sql = """
            UPDATE contacts SET full_name = @full_name, alias = @alias, company = @company, role = @role,
                organization_number = @organization_number, status = @status, is_favorite = @is_favorite,
                photo_path = @photo_path, birthday = @birthday, phones_json = @phones_json,
                emails_json = @emails_json, addresses_json = @addresses_json, tags_json = @tags_json,
                created_utc = @created_utc, updated_utc = @updated_utc, last_used_utc = @last_used_utc
            WHERE id = @id
            """;
        // Every column is overwritten from the object, created_utc included, so the contact passed
        // in must be fully loaded. The same instance is returned whether or not a row matched its
        // id.
        await ExecuteWithContactAsync(sql, contact);
        return contact;
    }

    public async Task<bool> DeleteAsync(Guid id)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        using var command = new SqliteCommand("DELETE FROM contacts WHERE id = @id", connection);
        command.Parameters.AddWithValue("@id", id.ToString());

        // True only if a row was deleted. This statement touches only the contacts table.
        return await command.ExecuteNonQueryAsync() > 0;
    }

    public async Task<List<Contact>> ListAsync(int skip, int take, bool favoritesFirst = false)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        // Both orderings are fixed strings, so only LIMIT and OFFSET take caller values, and those
        // are bound as parameters. NOCASE folds ASCII letters only. With favoritesFirst, rows with
        // is_favorite 1 come before rows with 0, and each group is ordered by name.
        var orderBy = favoritesFirst ? "is_favorite DESC, full_name COLLATE NOCASE" : "full_name COLLATE NOCASE";
        using var command = new SqliteCommand($"{SelectColumns} ORDER BY {orderBy} LIMIT @take OFFSET @skip", connection);
        // Example: skip 40 and take 20 give the 41st through 60th contacts in the chosen order.
        command.Parameters.AddWithValue("@take", take);
        command.Parameters.AddWithValue("@skip", skip);

        return await ReadContactsAsync(command);
    }

    public async Task<List<Contact>> GetAllAsync(CancellationToken ct = default)
    {
        using var connection = new SqliteConnection(_connectionString);
        // The token reaches the open, the execute and each ReadAsync, so cancellation can stop a
        // long read between rows.
        await connection.OpenAsync(ct);

        using var command = new SqliteCommand($"{SelectColumns} ORDER BY full_name COLLATE NOCASE", connection);

        return await ReadContactsAsync(command, ct);
    }

    public async Task<int> CountAsync()
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        using var command = new SqliteCommand("SELECT COUNT(*) FROM contacts", connection);

        // COUNT(*) arrives boxed as a 64-bit integer. Convert narrows it, where a direct (int)
        // cast of the boxed value would fail.
        return Convert.ToInt32(await command.ExecuteScalarAsync());
    }

    public async Task UpdateLastUsedAsync(Guid id)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        using var command = new SqliteCommand("UPDATE contacts SET last_used_utc = @now WHERE id = @id", connection);
        // Only last_used_utc changes; unlike SetFavoriteAsync, updated_utc keeps its value. An
        // unknown id changes nothing and raises no error.
        command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("@id", id.ToString());

        await command.ExecuteNonQueryAsync();
    }

    public async Task<bool> SetFavoriteAsync(Guid id, bool isFavorite)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        using var command = new SqliteCommand(
            "UPDATE contacts SET is_favorite = @is_favorite, updated_utc = @now WHERE id = @id", connection);
        // Booleans are stored as 0 or 1, matching the INTEGER column and the non-zero test on
        // read.
        command.Parameters.AddWithValue("@is_favorite", isFavorite ? 1 : 0);
        command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("@id", id.ToString());

        // Also stamps updated_utc with the current UTC time; returns false when no contact has the
        // id.
        return await command.ExecuteNonQueryAsync() > 0;
    }

    private async Task ExecuteWithContactAsync(string sql, Contact contact)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        using var command = new SqliteCommand(sql, connection);
        command.Parameters.AddWithValue("@id", contact.Id.ToString());
        command.Parameters.AddWithValue("@full_name", contact.FullName);
        // Absent optional text is bound as DBNull.Value so the column gets SQL NULL. The object?
        // cast gives both sides of ?? the same type.
        command.Parameters.AddWithValue("@alias", (object?)contact.Alias ?? DBNull.Value);
        command.Parameters.AddWithValue("@company", (object?)contact.Company ?? DBNull.Value);
        command.Parameters.AddWithValue("@role", (object?)contact.Role ?? DBNull.Value);
        command.Parameters.AddWithValue("@organization_number", (object?)contact.OrganizationNumber ?? DBNull.Value);
        command.Parameters.AddWithValue("@status", contact.Status.ToString());
        command.Parameters.AddWithValue("@is_favorite", contact.IsFavorite ? 1 : 0);
        command.Parameters.AddWithValue("@photo_path", (object?)contact.PhotoPath ?? DBNull.Value);
        // The date is turned into "O" text before ??, so the fallback needs the (object) cast; a
        // null birthday is written as NULL.
        command.Parameters.AddWithValue("@birthday", contact.Birthday?.ToString("O") ?? (object)DBNull.Value);
        // Lists are serialized even when empty, giving "[]", which satisfies the NOT NULL columns
        // and reads back as an empty list.
        command.Parameters.AddWithValue("@phones_json", JsonSerializer.Serialize(contact.Phones));
        command.Parameters.AddWithValue("@emails_json", JsonSerializer.Serialize(contact.Emails));
        command.Parameters.AddWithValue("@addresses_json", JsonSerializer.Serialize(contact.Addresses));
        command.Parameters.AddWithValue("@tags_json", JsonSerializer.Serialize(contact.Tags));
        // Written on update as well as insert, from whatever value the object holds.
        command.Parameters.AddWithValue("@created_utc", contact.CreatedUtc.ToString("O"));
        command.Parameters.AddWithValue("@updated_utc", contact.UpdatedUtc.ToString("O"));
        command.Parameters.AddWithValue("@last_used_utc", contact.LastUsedUtc?.ToString("O") ?? (object)DBNull.Value);

        await command.ExecuteNonQueryAsync();
    }

    private static async Task<List<Contact>> ReadContactsAsync(SqliteCommand command, CancellationToken ct = default)
    {
        var contacts = new List<Contact>();
        using var reader = await command.ExecuteReaderAsync(ct);

        // Nullable columns are checked with IsDBNull before GetString. A JSON column holding the
        // literal null deserializes to null, and ?? new() turns that into an empty list.
        while (await reader.ReadAsync(ct))
        {
            // Column indexes follow SelectColumns.
            contacts.Add(new Contact
            {
                Id = Guid.Parse(reader.GetString(0)),
                FullName = reader.GetString(1),
                Alias = reader.IsDBNull(2) ? null : reader.GetString(2),
                Company = reader.IsDBNull(3) ? null : reader.GetString(3),
                Role = reader.IsDBNull(4) ? null : reader.GetString(4),
                OrganizationNumber = reader.IsDBNull(5) ? null : reader.GetString(5),
                Status = Enum.Parse<ContactStatus>(reader.GetString(6)),
                IsFavorite = reader.GetInt64(7) != 0,
                PhotoPath = reader.IsDBNull(8) ? null : reader.GetString(8),
                Birthday = reader.IsDBNull(9) ? null : ParseDate(reader.GetString(9)),
                Phones = JsonSerializer.Deserialize<List<ContactPhone>>(reader.GetString(10)) ?? new(),
                Emails = JsonSerializer.Deserialize<List<ContactEmail>>(reader.GetString(11)) ?? new(),
                Addresses = JsonSerializer.Deserialize<List<ContactAddress>>(reader.GetString(12)) ?? new(),
                Tags = JsonSerializer.Deserialize<List<string>>(reader.GetString(13)) ?? new(),
                CreatedUtc = ParseDate(reader.GetString(14)),
                UpdatedUtc = ParseDate(reader.GetString(15)),
                LastUsedUtc = reader.IsDBNull(16) ? null : ParseDate(reader.GetString(16))
            });
        }

        return contacts;
    }

    /// <summary>
    /// RoundtripKind restores the Kind written by "O": a value ending in Z comes back as Utc
    /// instead of being shifted to local time.
    /// </summary>
    private static DateTime ParseDate(string value) =>
        DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
