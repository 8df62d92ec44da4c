using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Best.Mobile.Offline;

/// <summary>
/// The on-device SQLite cache: the last server view of each resource, and the queue of
/// edits waiting to be sent up. It is JSON-backed so it accepts whatever shape the server
/// already returns, rather than a second schema that would have to be kept in step.
/// </summary>
public sealed class LocalStore : IDisposable
{
    private readonly SqliteConnection db;
    private readonly SemaphoreSlim gate = new(1, 1);
    private SqliteTransaction? current;

    public LocalStore(string path)
    {
        // The special path ":memory:" gives a private in-memory database that lives only as long
        // as this connection.
        db = new SqliteConnection(path == ":memory:" ? "Data Source=:memory:" : $"Data Source={path}");
        db.Open();
        Exec("""
            CREATE TABLE IF NOT EXISTS records (
                resource TEXT NOT NULL, id INTEGER NOT NULL, json TEXT NOT NULL, search TEXT NOT NULL DEFAULT '',
                sort INTEGER NOT NULL, dirty INTEGER NOT NULL DEFAULT 0, PRIMARY KEY (resource, id));
            CREATE INDEX IF NOT EXISTS ix_records_sort ON records (resource, sort DESC);
            CREATE TABLE IF NOT EXISTS outbox (
                seq INTEGER PRIMARY KEY AUTOINCREMENT, resource TEXT NOT NULL, op TEXT NOT NULL, record_id INTEGER NOT NULL,
                client_key TEXT NOT NULL, payload TEXT NOT NULL, base_version INTEGER NULL, status TEXT NOT NULL DEFAULT 'pending',
                attempts INTEGER NOT NULL DEFAULT 0, last_error TEXT NULL, conflict_json TEXT NULL, created_utc TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_outbox_record ON outbox (resource, record_id);
            CREATE TABLE IF NOT EXISTS sync_state (resource TEXT PRIMARY KEY, since_utc TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            """);
    }

    /// <summary>
    /// The connection is disposed before the gate that guards it.
    /// </summary>
    public void Dispose() { db.Dispose(); gate.Dispose(); }

    // ---- internals ------------------------------------------------------

    private async Task<T> Locked<T>(Func<T> work)
    {
        await gate.WaitAsync();
        try { return work(); } finally { gate.Release(); }
    }

    private Task Locked(Action work) => Locked<object?>(() => { work(); return null; });

    private SqliteCommand Command(string sql, params (string Name, object? Value)[] args)
    {
        var c = db.CreateCommand();
        c.CommandText = sql;
        c.Transaction = current;
        foreach (var (name, value) in args) c.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return c;
    }

    private void Exec(string sql, params (string Name, object? Value)[] args)
    {
        using var c = Command(sql, args);
        c.ExecuteNonQuery();
    }

    private T? Scalar<T>(string sql, params (string Name, object? Value)[] args)
    {
        using var c = Command(sql, args);
        var value = c.ExecuteScalar();
        // SQLite hands back integers as long, so the value is converted to the requested type, or
        // to its underlying type if nullable. A missing row gives default: 0 for Scalar<long>,
        // null for Scalar<int?>.
        return value is null or DBNull ? default : (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
    }

    private static JsonObject Parse(string json) => JsonNode.Parse(json)!.AsObject();

    private static int IdOf(JsonObject record) => record["id"]!.GetValue<int>();

    // ---- meta: device id, counter, tombstones ---------------------------

    public Task<string?> GetMetaAsync(string key) => Locked(() => Scalar<string>("SELECT value FROM meta WHERE key = @k", ("@k", key)));

    public Task SetMetaAsync(string key, string value) => Locked(() =>
        Exec("INSERT INTO meta (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = @v", ("@k", key), ("@v", value)));

    /// <summary>Stable install id, created once. The one thing that keeps locally made keys distinct across devices.</summary>
    public async Task<string> DeviceIdAsync()
    {
        var existing = await GetMetaAsync("device");
        if (existing is not null) return existing;
        var created = ClientReference.NewDeviceId();
        await SetMetaAsync("device", created);
        return created;
    }

    /// <summary>Counter suffix for ClientReference keys. Monotonic, so two keys on a device never repeat.</summary>
    public Task<int> NextCounterAsync() => Locked(() =>
    {
        // With no stored counter the first value is 1. ClearAllAsync keeps 'counter', so numbering
        // carries on after sign-out instead of repeating earlier keys.
        var next = (Scalar<int?>("SELECT CAST(value AS INTEGER) FROM meta WHERE key = 'counter'") ?? 0) + 1;
        Exec("INSERT INTO meta (key, value) VALUES ('counter', @v) ON CONFLICT(key) DO UPDATE SET value = @v", ("@v", next.ToString(CultureInfo.InvariantCulture)));
        return next;
    });

    /// <summary>Negative id for records made offline, going down.</summary>
    public Task<int> NextTempIdAsync() => Locked(() =>
    {
        // The first id handed out is -1, then -2, and so on. ClearAllAsync removes 'tempid', so
        // after a clear the sequence restarts at -1.
        var current = Scalar<int?>("SELECT CAST(value AS INTEGER) FROM meta WHERE key = 'tempid'") ?? 0;
        var next = current - 1;
        Exec("INSERT INTO meta (key, value) VALUES ('tempid', @v) ON CONFLICT(key) DO UPDATE SET value = @v", ("@v", next.ToString(CultureInfo.InvariantCulture)));
        return next;
    });

    public Task<DateTime?> SinceAsync(string resource) => Locked(() =>
    {
        var value = Scalar<string>("SELECT since_utc FROM sync_state WHERE resource = @r", ("@r", resource));
        // RoundtripKind keeps the UTC kind that the "O" format recorded.
        return value is null ? (DateTime?)null : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    });

    public Task SetSinceAsync(string resource, DateTime utc) => Locked(() =>
        Exec("INSERT INTO sync_state (resource, since_utc) VALUES (@r, @t) ON CONFLICT(resource) DO UPDATE SET since_utc = @t",
            ("@r", resource), ("@t", utc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture))));

    public Task<bool> HasDataAsync() => Locked(() => Scalar<long>("SELECT COUNT(*) FROM records") > 0);

    /// <summary>Drop the cache but keep the device id, so a signed-out device doesn't become a different one.</summary>
    public Task ClearAllAsync() => Locked(() =>
        Exec("DELETE FROM records; DELETE FROM outbox; DELETE FROM sync_state; DELETE FROM meta WHERE key NOT IN ('device', 'counter');"));

    // ---- cache: server truth --------------------------------------------

    /// <summary>
    /// Refresh the local view of a record. Skipped if there is unsynced work for it, because
    /// the server currently holds an older version and would overwrite the edit the user made.
    /// </summary>
    public Task<bool> UpsertServerAsync(string resource, JsonObject record, string search, bool keepIfDirty = true) => Locked(() =>
    {
        var id = IdOf(record);
        // Never overwrite a local edit with the server's older copy -- that silently loses the
        // user's work.
        if (keepIfDirty && Scalar<long>("SELECT COUNT(*) FROM outbox WHERE resource = @r AND record_id = @i", ("@r", resource), ("@i", id)) > 0)
            return false;
        var json = record.ToJsonString();
        // A clean row with identical JSON is left untouched and reported as false. A dirty row
        // never short-circuits here.
        if (Scalar<string>("SELECT json FROM records WHERE resource = @r AND id = @i AND dirty = 0", ("@r", resource), ("@i", id)) == json) return false;
        // Server rows sort by their id, so higher ids list first.
        Exec("""
            INSERT INTO records (resource, id, json, search, sort, dirty) VALUES (@r, @i, @j, @s, @i, 0)
            ON CONFLICT(resource, id) DO UPDATE SET json = @j, search = @s, sort = @i, dirty = 0
            """, ("@r", resource), ("@i", id), ("@j", json), ("@s", search));
        return true;
    });

    /// <summary>
    /// Put a locally made record in the cache right away, marked dirty until it syncs.
    /// If it's already there (retyping away from zero quantity, etc.) the sort position is kept.
    /// </summary>
    public Task PutLocalAsync(string resource, JsonObject record, string search) => Locked(() =>
    {
        var id = IdOf(record);
        // Keep the original sort position on a retype, otherwise the row jumps to the top and
        // the user loses their place -- a real annoyance once a lot of zeroes get cleared.
        var sort = Scalar<long?>("SELECT sort FROM records WHERE resource = @r AND id = @i", ("@r", resource), ("@i", id))
            ?? (Scalar<long?>("SELECT MAX(sort) FROM records WHERE resource = @r", ("@r", resource)) ?? 0) + 1;
        Exec("""
            INSERT INTO records (resource, id, json, search, sort, dirty) VALUES (@r, @i, @j, @s, @o, 1)
            ON CONFLICT(resource, id) DO UPDATE SET json = @j, search = @s, dirty = 1
            """, ("@r", resource), ("@i", id), ("@j", record.ToJsonString()), ("@s", search), ("@o", sort));
    });

    public Task<JsonObject?> GetAsync(string resource, int id) => Locked(() =>
    {
        var json = Scalar<string>("SELECT json FROM records WHERE resource = @r AND id = @i", ("@r", resource), ("@i", id));
        return json is null ? null : Parse(json);
    });

    /// <summary>
    /// Page through a resource newest-first, filtered by text search. Returns the page and the
    /// total count matching the filter.
    ///
    /// Search runs against the same text <see cref="ResourceAdapter.Search"/> built from the
    /// server data.
    /// </summary>
    public Task<(IReadOnlyList<JsonObject> Page, int Total)> ListAsync(string resource, string? search, int page, int pageSize) => Locked(() =>
    {
        var where = "resource = @r" + (string.IsNullOrWhiteSpace(search) ? string.Empty : " AND search LIKE @q ESCAPE '\\'");
        var filter = new List<(string, object?)> { ("@r", resource) };
        // The backslash is escaped first so the escapes added for % and _ are not doubled. For
        // example, "50%_" becomes %50\%\_%.
        if (!string.IsNullOrWhiteSpace(search)) filter.Add(("@q", "%" + search.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%"));

        // The total counts every match for the filter, not just the rows on this page.
        var total = (int)Scalar<long>($"SELECT COUNT(*) FROM records WHERE {where}", filter.ToArray());
        var rows = new List<JsonObject>();
        using var cmd = Command($"SELECT json FROM records WHERE {where} ORDER BY sort DESC, id DESC LIMIT @n OFFSET @o",
            [.. filter, ("@n", pageSize), ("@o", (Math.Max(1, page) - 1) * pageSize)]);
        using var read = cmd.ExecuteReader();
        while (read.Read()) rows.Add(Parse(read.GetString(0)));
        return ((IReadOnlyList<JsonObject>)rows, total);
    });

    public Task<IReadOnlyList<JsonObject>> AllAsync(string resource) => Locked(() =>
    {
        var rows = new List<JsonObject>();
        using var cmd = Command("SELECT json FROM records WHERE resource = @r ORDER BY sort DESC, id DESC", ("@r", resource));
        using var read = cmd.ExecuteReader();
        while (read.Read()) rows.Add(Parse(read.GetString(0)));
        return (IReadOnlyList<JsonObject>)rows;
    });

    /// <summary>Synchronous lookup of a cached record.</summary>
    public JsonObject? Find(string resource, int id)
    {
        // This takes the same non-reentrant gate. Calling it, or any Locked method, from inside
        // Locked work blocks forever.
        gate.Wait();
        try
        {
            var json = Scalar<string>("SELECT json FROM records WHERE resource = @r AND id = @i", ("@r", resource), ("@i", id));
            return json is null ? null : Parse(json);
        }
        finally { gate.Release(); }
    }

    // ---- outbox ----------------------------------------------------------

    private static PendingChange Read(SqliteDataReader r) => new(
        r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt32(3), r.GetString(4), Parse(r.GetString(5)),
        r.IsDBNull(6) ? null : r.GetInt64(6), r.GetString(7), r.GetInt32(8),
        r.IsDBNull(9) ? null : r.GetString(9), r.IsDBNull(10) ? null : r.GetString(10),
        DateTime.Parse(r.GetString(11), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));

    public Task<PendingChange> EnqueueAsync(string resource, string op, int recordId, string clientKey, JsonObject payload, long? baseVersion = null) => Locked(() =>
    {
        // One change per record. Editing a record you haven't synced yet folds into its
        // existing entry instead of queueing a second upload for the same thing.
        // In particular a create followed by an edit must remain one create, never create+update.
        long seq;
        // The earliest entry for the record wins. Only payload and status change, so op,
        // client_key and base_version stay those of the first entry. A create followed by edits is
        // still sent as a create.
        if (Scalar<long?>("SELECT seq FROM outbox WHERE resource = @r AND record_id = @i ORDER BY seq LIMIT 1", ("@r", resource), ("@i", recordId)) is { } existing)
        {
            seq = existing;
            // Editing again clears any failed or conflict state and the stored server copy; the
            // entry goes back to pending.
            Exec("UPDATE outbox SET payload = @p, status = 'pending', last_error = NULL, conflict_json = NULL WHERE seq = @s",
                ("@p", payload.ToJsonString()), ("@s", existing));
        }
        else
        {
            Exec("""
                INSERT INTO outbox (resource, op, record_id, client_key, payload, base_version, created_utc)
                VALUES (@r, @o, @i, @k, @p, @b, @t)
                """,
                ("@r", resource), ("@o", op), ("@i", recordId), ("@k", clientKey), ("@p", payload.ToJsonString()), ("@b", baseVersion),
                ("@t", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)));
            // The gate serialises all work on this connection, so last_insert_rowid is the row
            // inserted just above.
            seq = Scalar<long>("SELECT last_insert_rowid()");
        }
        using var cmd = Command($"SELECT {ChangeColumns} FROM outbox WHERE seq = @s", ("@s", seq));
        using var read = cmd.ExecuteReader();
        // The row was written or found just above, so Read returns true here.
        read.Read();
        return Read(read);
    });

    /// <summary>Columns in the order <see cref="Read"/> expects.</summary>
    private const string ChangeColumns = "seq, resource, op, record_id, client_key, payload, base_version, status, attempts, last_error, conflict_json, created_utc";

    private List<PendingChange> Changes(string where, params (string, object?)[] args)
    {
        var list = new List<PendingChange>();
        using var cmd = Command($"SELECT {ChangeColumns} FROM outbox {where} ORDER BY seq", args);
        using var read = cmd.ExecuteReader();
        while (read.Read()) list.Add(Read(read));
        return list;
    }

    public Task<IReadOnlyList<PendingChange>> PendingAsync() => Locked(() => (IReadOnlyList<PendingChange>)Changes("WHERE status = 'pending'"));

    public Task<IReadOnlyList<PendingChange>> ChangesAsync(string? resource = null) =>
        Locked(() => (IReadOnlyList<PendingChange>)(resource is null ? Changes(string.Empty) : Changes("WHERE resource = @r", ("@r", resource))));

    /// <summary>The edit waiting for a record, if there is one.</summary>
    public Task<PendingChange?> ChangeForAsync(string resource, int recordId) => Locked(() =>
        Changes("WHERE resource = @r AND record_id = @i", ("@r", resource), ("@i", recordId)).FirstOrDefault());

    public Task<(int Pending, int Failed, int Conflicts)> CountsAsync() => Locked(() =>
        ((int)Scalar<long>("SELECT COUNT(*) FROM outbox WHERE status = 'pending'"), (int)Scalar<long>("SELECT COUNT(*) FROM outbox WHERE status = 'failed'"), (int)Scalar<long>("SELECT COUNT(*) FROM outbox WHERE status = 'conflict'")));

    /// <summary>Remove an entry that synced successfully.</summary>
    public Task CompleteAsync(long seq) => Locked(() => Exec("DELETE FROM outbox WHERE seq = @s", ("@s", seq)));

    /// <summary>
    /// The attempts count only goes up on failure or conflict; a successful sync deletes the row.
    /// </summary>
    public Task FailAsync(long seq, string error) => Locked(() =>
        Exec("UPDATE outbox SET status = 'failed', attempts = attempts + 1, last_error = @e WHERE seq = @s", ("@s", seq), ("@e", error)));

    /// <summary>
    /// Park a change the server refused on the base version. The local row is kept untouched
    /// and the server's copy is stored alongside it so the user can decide: keep theirs, or
    /// take the other version.
    /// </summary>
    public Task ConflictAsync(long seq, string serverRecordJson) => Locked(() =>
        Exec("UPDATE outbox SET status = 'conflict', attempts = attempts + 1, conflict_json = @c, last_error = 'Changed by someone else' WHERE seq = @s",
            ("@s", seq), ("@c", serverRecordJson)));

    /// <summary>Put a failed change back to pending, optionally against a new base version ("keep my changes").</summary>
    public Task RetryAsync(long seq, long? newBaseVersion = null) => Locked(() =>
        Exec("UPDATE outbox SET status = 'pending', last_error = NULL, conflict_json = NULL, base_version = COALESCE(@b, base_version) WHERE seq = @s",
            ("@s", seq), ("@b", newBaseVersion)));

    /// <summary>Drop a change entirely. The server's copy of the record is left alone.</summary>
    public Task DiscardAsync(long seq) => Locked(() =>
    {
        var change = Changes("WHERE seq = @s", ("@s", seq)).FirstOrDefault();
        if (change is null) return;
        // The outbox row goes first; the record row is then fixed up to match.
        Exec("DELETE FROM outbox WHERE seq = @s", ("@s", seq));
        // A record that only ever existed locally goes away with its own create.
        if (change.Op == "create") Exec("DELETE FROM records WHERE resource = @r AND id = @i", ("@r", change.Resource), ("@i", change.RecordId));
        else Exec("UPDATE records SET dirty = 0 WHERE resource = @r AND id = @i", ("@r", change.Resource), ("@i", change.RecordId));
    });

    /// <summary>
    /// A locally created record has been accepted by the server: it now has a real id and the
    /// version it was actually given. Replaces the temporary row and re-points anything that
    /// referred to the temporary id.
    /// </summary>
    public Task ReplaceRecordAsync(string resource, int oldId, JsonObject serverRecord, string search, IReadOnlyDictionary<string, string> foreignKeys) => Locked(() =>
    {
        var id = IdOf(serverRecord);
        // Deleting the temporary row, inserting the real one and re-pointing references succeed or
        // fail together. If Commit is not reached, disposing the transaction rolls everything
        // back.
        using var transaction = db.BeginTransaction();
        // Command attaches this field to every statement, so all the Exec and Scalar calls below
        // join the transaction. It is reset in the finally block so later commands never carry a
        // disposed transaction.
        current = transaction;
        try
        {
            // When the server keeps the same id there is nothing to delete, and the upsert below
            // updates the row in place.
            if (oldId != id) Exec("DELETE FROM records WHERE resource = @r AND id = @i", ("@r", resource), ("@i", oldId));
            Exec("""
                INSERT INTO records (resource, id, json, search, sort, dirty) VALUES (@r, @i, @j, @s, @i, 0)
                ON CONFLICT(resource, id) DO UPDATE SET json = @j, search = @s, sort = @i, dirty = 0
                """, ("@r", resource), ("@i", id), ("@j", serverRecord.ToJsonString()), ("@s", search));
            if (oldId != id)
            {
                // Queued entries follow the record to its new id, so later edits still fold into
                // the same entry through EnqueueAsync.
                Exec("UPDATE outbox SET record_id = @n WHERE resource = @r AND record_id = @o", ("@n", id), ("@r", resource), ("@o", oldId));
                // Only fields whose mapped target resource is this one are rewritten. A field
                // pointing at another resource may hold the same number with a different meaning.
                foreach (var field in foreignKeys.Where(f => f.Value == resource).Select(f => f.Key))
                    Retarget(field, oldId, id);
            }
            transaction.Commit();
        }
        finally { current = null; }
    });

    /// <summary>
    /// Point locally cached records and pending changes at a newly assigned id. Only touches
    /// rows whose <paramref name="field"/> reference actually used the old value.
    /// </summary>
    private void Retarget(string field, int oldId, int newId)
    {
        // The pattern assumes compact JSON as written by ToJsonString, so "field":value has no
        // spaces. It over-matches on prefixes: with oldId -1 and field "orderId", the pattern
        // %"orderId":-1% also matches "orderId":-12. The parsed comparison below filters those
        // rows out.
        var needle = $"%\"{field}\":{oldId}%";

        // Rows are collected first and updated afterwards, so no UPDATE runs on this connection
        // while the reader is still open over the same table.
        var rows = new List<(string Resource, int Id, string Json)>();
        using (var cmd = Command("SELECT resource, id, json FROM records WHERE json LIKE @p", ("@p", needle)))
        using (var read = cmd.ExecuteReader())
            while (read.Read()) rows.Add((read.GetString(0), read.GetInt32(1), read.GetString(2)));
        foreach (var (resource, id, json) in rows)
        {
            var record = Parse(json);
            // Only a top-level numeric field equal to the old id is rewritten. Text inside other
            // fields or nested objects that merely matched the LIKE is left as it was.
            if (record[field] is JsonValue v && v.TryGetValue<int>(out var value) && value == oldId)
            {
                record[field] = newId;
                Exec("UPDATE records SET json = @j WHERE resource = @r AND id = @i", ("@j", record.ToJsonString()), ("@r", resource), ("@i", id));
            }
        }

        var payloads = new List<(long Seq, string Payload)>();
        using (var cmd = Command("SELECT seq, payload FROM outbox WHERE payload LIKE @p", ("@p", needle)))
        using (var read = cmd.ExecuteReader())
            while (read.Read()) payloads.Add((read.GetInt64(0), read.GetString(1)));
        foreach (var (seq, payload) in payloads)
        {
            var record = Parse(payload);
            if (record[field] is JsonValue v && v.TryGetValue<int>(out var value) && value == oldId)
            {
                record[field] = newId;
                Exec("UPDATE outbox SET payload = @p WHERE seq = @s", ("@p", record.ToJsonString()), ("@s", seq));
            }
        }
    }
}
