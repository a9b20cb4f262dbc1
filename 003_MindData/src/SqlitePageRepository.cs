using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using Mind.Core.Pages;
using Mind.Core.Sync;

namespace Mind.Data;

/// <summary>
/// Repositorio de páginas sobre SQLite con FTS5 para la búsqueda.
/// </summary>
public sealed class SqlitePageRepository : IPageRepository, ISyncLocalStore
{
    /// <summary>
    /// MigrateAsync writes this number into user_version and refuses files stamped higher. A new
    /// script needs a bump here and a matching `version &lt; N` branch.
    /// </summary>
    private const int SchemaVersion = 3;
    /// <summary>
    /// GetManyAsync binds one parameter per id, so 1000 ids run as three queries of 400, 400 and
    /// 200.
    /// </summary>
    private const int MaxIdsPerQuery = 400; // SQLite limita a 999 parámetros por comando.

    /// <summary>
    /// ReadPage reads these columns by position 0..11, and the sync queries append synced_version
    /// as position 12. Reordering them means changing ReadPage and every GetInt64(12).
    /// </summary>
    private const string Columns =
        "id, parent_id, title, icon, content_json, content_text, sort_key, is_favorite, deleted_at, version, created_at, updated_at";

    /// <summary>
    /// Same as Columns without content_json and content_text. ReadOutline reads positions 0..9, so
    /// the page tree loads without page bodies.
    /// </summary>
    private const string OutlineColumns =
        "id, parent_id, title, icon, sort_key, is_favorite, deleted_at, version, created_at, updated_at";

    // Pragmas de conexión: espera a un escritor concurrente, sincronización y caché de páginas.
    private const string ConnectionPragmas = "PRAGMA busy_timeout = 5000;\nPRAGMA synchronous = NORMAL;\nPRAGMA temp_store = MEMORY;\nPRAGMA cache_size = -8000;\nPRAGMA mmap_size = 67108864;";

    /// <summary>
    /// pages keeps an explicit integer rowid because the external-content FTS5 table points at it
    /// through content_rowid. The delete triggers use FTS5's special 'delete' insert with the old
    /// values. unicode61 with remove_diacritics 2 makes search ignore accents, so "cancion" finds
    /// "canción".
    /// </summary>
    private const string SchemaV1 = """
        CREATE TABLE IF NOT EXISTS pages (
            rowid        INTEGER PRIMARY KEY,
            id           TEXT NOT NULL UNIQUE,
            parent_id    TEXT,
            title        TEXT NOT NULL DEFAULT '',
            icon         TEXT,
            content_json TEXT NOT NULL DEFAULT '[]',
            content_text TEXT NOT NULL DEFAULT '',
            sort_key     TEXT NOT NULL,
            is_favorite  INTEGER NOT NULL DEFAULT 0,
            deleted_at   TEXT,
            version      INTEGER NOT NULL DEFAULT 1,
            created_at   TEXT NOT NULL,
            updated_at   TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS ix_pages_parent ON pages(parent_id, sort_key);
        CREATE INDEX IF NOT EXISTS ix_pages_updated ON pages(updated_at);

        CREATE VIRTUAL TABLE IF NOT EXISTS pages_fts USING fts5(
            title, content_text, content='pages', content_rowid='rowid', tokenize='unicode61 remove_diacritics 2'
        );
        CREATE TRIGGER IF NOT EXISTS pages_ai AFTER INSERT ON pages BEGIN
            INSERT INTO pages_fts(rowid, title, content_text) VALUES (new.rowid, new.title, new.content_text);
        END;
        CREATE TRIGGER IF NOT EXISTS pages_ad AFTER DELETE ON pages BEGIN
            INSERT INTO pages_fts(pages_fts, rowid, title, content_text) VALUES ('delete', old.rowid, old.title, old.content_text);
        END;
        CREATE TRIGGER IF NOT EXISTS pages_au AFTER UPDATE OF title, content_text ON pages BEGIN
            INSERT INTO pages_fts(pages_fts, rowid, title, content_text) VALUES ('delete', old.rowid, old.title, old.content_text);
            INSERT INTO pages_fts(rowid, title, content_text) VALUES (new.rowid, new.title, new.content_text);
        END;
        """;

    // v3: índice parcial de páginas pendientes ordenado por updated_at e índice de la papelera.
    // El disparador FTS deja de reindexar filas cuyo título y texto no cambian
    // (trash/restore/purge disparaban unos DELETE+INSERT de índice innecesarios).
    private const string SchemaV3 = """
        DROP INDEX IF EXISTS ix_pages_dirty;
        CREATE INDEX IF NOT EXISTS ix_pages_dirty ON pages(updated_at) WHERE version <> synced_version;
        CREATE INDEX IF NOT EXISTS ix_pages_trash ON pages(deleted_at) WHERE deleted_at IS NOT NULL;

        DROP TRIGGER IF EXISTS pages_au;
        CREATE TRIGGER pages_au AFTER UPDATE OF title, content_text ON pages
        WHEN old.title <> new.title OR old.content_text <> new.content_text BEGIN
            INSERT INTO pages_fts(pages_fts, rowid, title, content_text) VALUES ('delete', old.rowid, old.title, old.content_text);
            INSERT INTO pages_fts(rowid, title, content_text) VALUES (new.rowid, new.title, new.content_text);
        END;
        """;

    /// <summary>
    /// Key of the single sync_meta row used here. It holds the pull cursor as UTC round-trip text.
    /// </summary>
    private const string CursorKey = "pull_cursor";

    // v2: estado de sincronización. synced_version es la versión que el servidor reconoce;
    // version distinta de synced_version significa "hay cambios sin subir".
    // sync_meta guarda el cursor del pull.
    private const string SchemaV2 = """
        ALTER TABLE pages ADD COLUMN synced_version INTEGER NOT NULL DEFAULT 0;
        CREATE INDEX IF NOT EXISTS ix_pages_dirty ON pages(version, synced_version);
        CREATE TABLE IF NOT EXISTS sync_meta (
            key   TEXT PRIMARY KEY,
            value TEXT NOT NULL
        );
        """;

    /// <summary>
    /// Built once in the constructor. Pooling lets every method open and dispose its own connection
    /// without paying for a new file handle each time.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// Private so that instances only come from OpenAsync, which migrates the schema before any
    /// query runs.
    /// </summary>
    private SqlitePageRepository(string databasePath)
    {
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = true
        }.ToString();
    }

    /// <summary>Abre (creando si hace falta) el fichero SQLite y aplica el esquema.</summary>
    public static async Task<SqlitePageRepository> OpenAsync(string databasePath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        // GetFullPath makes a bare file name resolve to the current directory instead of an empty
        // directory name. SQLite creates a missing file but not missing folders.
        var directory = Path.GetDirectoryName(Path.GetFullPath(databasePath));
        Directory.CreateDirectory(directory!);
        var repository = new SqlitePageRepository(databasePath);
        // Migration finishes before the repository is handed out, so every other method can assume
        // the v3 schema.
        await repository.MigrateAsync(ct);
        return repository;
    }

    public async Task<Page?> GetAsync(Guid id, CancellationToken ct = default)
    {
        await using var connection = await OpenConnectionAsync(ct);
        await using var command = connection.CreateCommand();
        // Ids are stored as Guid.ToString() text (lowercase "D" form), so lookups must bind the
        // same form.
        command.CommandText = $"SELECT {Columns} FROM pages WHERE id = $id";
        command.Parameters.AddWithValue("$id", id.ToString());
        await using var reader = await command.ExecuteReaderAsync(ct);
        // Reads only the first row. id is UNIQUE, so there is at most one.
        return await reader.ReadAsync(ct) ? ReadPage(reader) : null;
    }

    public async Task<PageOutline?> GetOutlineAsync(Guid id, CancellationToken ct = default)
    {
        await using var connection = await OpenConnectionAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {OutlineColumns} FROM pages WHERE id = $id";
        command.Parameters.AddWithValue("$id", id.ToString());
        await using var reader = await command.ExecuteReaderAsync(ct);
        return await reader.ReadAsync(ct) ? ReadOutline(reader) : null;
    }

    public async Task<IReadOnlyList<Page>> GetManyAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct = default)
    {
        // Returns without opening a connection when there is nothing to look up.
        if (ids.Count == 0)
            return Array.Empty<Page>();

        await using var connection = await OpenConnectionAsync(ct);
        var pages = new List<Page>(ids.Count);
        // Rows come back in no set order, and ids with no row are simply absent. The result can
        // therefore be shorter than ids, or out of step with it when ids repeat.
        foreach (var chunk in ids.Chunk(MaxIdsPerQuery))
        {
            await using var command = connection.CreateCommand();
            // For a chunk of 3, Placeholders yields "$id0, $id1, $id2", matching the names bound
            // by the loop below.
            command.CommandText = $"SELECT {Columns} FROM pages WHERE id IN ({Placeholders(chunk.Length)})";
            for (var i = 0; i < chunk.Length; i++)
                command.Parameters.AddWithValue($"$id{i}", chunk[i].ToString());

            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                pages.Add(ReadPage(reader));
        }

        return pages;
    }

    public async Task<IReadOnlyList<Page>> ListAllAsync(CancellationToken ct = default)
    {
        await using var connection = await OpenConnectionAsync(ct);
        await using var command = connection.CreateCommand();
        // Returns trashed pages too (deleted_at set). Filtering is left to the caller.
        command.CommandText = $"SELECT {Columns} FROM pages";
        var pages = new List<Page>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            pages.Add(ReadPage(reader));
        return pages;
    }

    public async Task<IReadOnlyList<PageOutline>> ListOutlineAsync(CancellationToken ct = default)
    {
        await using var connection = await OpenConnectionAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {OutlineColumns} FROM pages";
        var pages = new List<PageOutline>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            pages.Add(ReadOutline(reader));
        return pages;
    }

    /// <summary>
    /// Wraps the page in a one-element collection so single and batch saves share the same upsert.
    /// </summary>
    public Task SaveAsync(Page page, CancellationToken ct = default) => SaveManyAsync([page], ct);

    public async Task SaveManyAsync(IReadOnlyCollection<Page> pages, CancellationToken ct = default)
    {
        if (pages.Count == 0)
            return;

        await using var connection = await OpenConnectionAsync(ct);
        // The whole batch commits together. If an error or cancellation comes before CommitAsync,
        // disposing the uncommitted transaction rolls it back.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(ct);

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // created_at is not in the update list, so an existing row keeps its first creation time.
        // synced_version is untouched too, so a save that raises version leaves the row pending
        // upload. The upsert keeps the rowid, so pages_au, not the insert and delete triggers,
        // refreshes search.
        command.CommandText =
            """
            INSERT INTO pages (id, parent_id, title, icon, content_json, content_text, sort_key, is_favorite, deleted_at, version, created_at, updated_at)
            VALUES ($id, $parent_id, $title, $icon, $content_json, $content_text, $sort_key, $is_favorite, $deleted_at, $version, $created_at, $updated_at)
            ON CONFLICT(id) DO UPDATE SET
                parent_id = excluded.parent_id, title = excluded.title, icon = excluded.icon,
                content_json = excluded.content_json, content_text = excluded.content_text,
                sort_key = excluded.sort_key, is_favorite = excluded.is_favorite, deleted_at = excluded.deleted_at,
                version = excluded.version, updated_at = excluded.updated_at
            """;
        // Parameters are created once and only their values change per page, so the statement is
        // reused for every row.
        var id = command.Parameters.Add("$id", SqliteType.Text);
        var parentId = command.Parameters.Add("$parent_id", SqliteType.Text);
        var title = command.Parameters.Add("$title", SqliteType.Text);
        var icon = command.Parameters.Add("$icon", SqliteType.Text);
        var contentJson = command.Parameters.Add("$content_json", SqliteType.Text);
        var contentText = command.Parameters.Add("$content_text", SqliteType.Text);
        var sortKey = command.Parameters.Add("$sort_key", SqliteType.Text);
        var isFavorite = command.Parameters.Add("$is_favorite", SqliteType.Integer);
        var deletedAt = command.Parameters.Add("$deleted_at", SqliteType.Text);
        var version = command.Parameters.Add("$version", SqliteType.Integer);
        var createdAt = command.Parameters.Add("$created_at", SqliteType.Text);
        var updatedAt = command.Parameters.Add("$updated_at", SqliteType.Text);

        foreach (var page in pages)
        {
            id.Value = page.Id.ToString();
            // The cast lets ?? fall back to DBNull.Value, which is how a SQL NULL is bound.
            parentId.Value = (object?)page.ParentId?.ToString() ?? DBNull.Value;
            title.Value = page.Title;
            icon.Value = (object?)page.Icon ?? DBNull.Value;
            contentJson.Value = page.ContentJson;
            contentText.Value = page.ContentText;
            sortKey.Value = page.SortKey;
            isFavorite.Value = page.IsFavorite ? 1 : 0;
            // A page with no DeletedAt is written as NULL, which is what keeps it out of the trash
            // filters.
            deletedAt.Value = (object?)FormatDate(page.DeletedAt) ?? DBNull.Value;
            version.Value = page.Version;
            createdAt.Value = FormatDate(page.CreatedAt);
            updatedAt.Value = FormatDate(page.UpdatedAt);
            await command.ExecuteNonQueryAsync(ct);
        }

        await transaction.CommitAsync(ct);
    }

    /// <summary>
    /// Writes tree and metadata fields only, leaving content_json, content_text and created_at as
    /// stored. An id with no row matches nothing and raises no error, unlike SaveManyAsync, which
    /// inserts. A title change still fires pages_au, so search sees the new title.
    /// </summary>
    public async Task UpdateOutlineAsync(IReadOnlyCollection<PageOutline> pages, CancellationToken ct = default)
    {
        if (pages.Count == 0)
            return;

        await using var connection = await OpenConnectionAsync(ct);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(ct);

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            UPDATE pages SET
                parent_id = $parent_id, title = $title, icon = $icon, sort_key = $sort_key,
                is_favorite = $is_favorite, deleted_at = $deleted_at, version = $version, updated_at = $updated_at
            WHERE id = $id
            """;
        var id = command.Parameters.Add("$id", SqliteType.Text);
        var parentId = command.Parameters.Add("$parent_id", SqliteType.Text);
        var title = command.Parameters.Add("$title", SqliteType.Text);
        var icon = command.Parameters.Add("$icon", SqliteType.Text);
        var sortKey = command.Parameters.Add("$sort_key", SqliteType.Text);
        var isFavorite = command.Parameters.Add("$is_favorite", SqliteType.Integer);
        var deletedAt = command.Parameters.Add("$deleted_at", SqliteType.Text);
        var version = command.Parameters.Add("$version", SqliteType.Integer);
        var updatedAt = command.Parameters.Add("$updated_at", SqliteType.Text);

        foreach (var page in pages)
        {
            id.Value = page.Id.ToString();
            parentId.Value = (object?)page.ParentId?.ToString() ?? DBNull.Value;
            title.Value = page.Title;
            icon.Value = (object?)page.Icon ?? DBNull.Value;
            sortKey.Value = page.SortKey;
            isFavorite.Value = page.IsFavorite ? 1 : 0;
            deletedAt.Value = (object?)FormatDate(page.DeletedAt) ?? DBNull.Value;
            version.Value = page.Version;
            updatedAt.Value = FormatDate(page.UpdatedAt);
            await command.ExecuteNonQueryAsync(ct);
        }

        await transaction.CommitAsync(ct);
    }

    /// <summary>
    /// Hard delete, one row per id inside one transaction. The pages_ad trigger removes each FTS
    /// entry, and ids with no row delete nothing.
    /// </summary>
    public async Task DeleteForeverAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct = default)
    {
        if (ids.Count == 0)
            return;

        await using var connection = await OpenConnectionAsync(ct);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(ct);

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM pages WHERE id = $id";
        var idParameter = command.Parameters.Add("$id", SqliteType.Text);

        foreach (var id in ids)
        {
            idParameter.Value = id.ToString();
            await command.ExecuteNonQueryAsync(ct);
        }

        await transaction.CommitAsync(ct);
    }

    /// <summary>
    /// Removes only trashed rows whose deletion time sorts before limit. The comparison is on UTC
    /// round-trip strings, which are fixed-width, so text order equals time order. Returns the
    /// number of rows removed.
    /// </summary>
    public async Task<int> DeleteTrashedBeforeAsync(DateTimeOffset limit, CancellationToken ct = default)
    {
        await using var connection = await OpenConnectionAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM pages WHERE deleted_at IS NOT NULL AND deleted_at < $limit";
        command.Parameters.AddWithValue("$limit", FormatDate(limit));
        return await command.ExecuteNonQueryAsync(ct);
    }

    public async Task<IReadOnlyList<Page>> ListLinkingAsync(Guid target, CancellationToken ct = default)
    {
        await using var connection = await OpenConnectionAsync(ct);
        await using var command = connection.CreateCommand();
        // Finds links by a substring match of the target GUID anywhere in content_json, skipping
        // trashed pages and the target itself. The leading % wildcard means no index helps, so
        // every row is scanned.
        command.CommandText =
            $"""
            SELECT {Columns} FROM pages
            WHERE deleted_at IS NULL AND id <> $id AND content_json LIKE $needle
            """;
        command.Parameters.AddWithValue("$id", target.ToString());
        // The "D" format gives the same lowercase hyphenated text as ToString(). SQLite LIKE also
        // ignores ASCII case, so uppercase GUIDs in the JSON still match.
        command.Parameters.AddWithValue("$needle", $"%{target:D}%");
        var pages = new List<Page>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            pages.Add(ReadPage(reader));
        return pages;
    }

    public async Task<IReadOnlyList<SearchHit>> SearchAsync(string query, int limit, CancellationToken ct = default)
    {
        var match = ToFtsQuery(query);
        // A null match means the input had no searchable characters. Both that case and a
        // non-positive limit return empty without touching the database.
        if (match is null || limit <= 0)
            return Array.Empty<SearchHit>();

        await using var connection = await OpenConnectionAsync(ct);
        await using var command = connection.CreateCommand();
        // snippet takes column 1 (content_text) with empty highlight markers, an ellipsis and up
        // to 12 tokens. bm25 weighs title hits five times content hits, and lower scores rank
        // better, so ascending order puts the best hit first. The FTS table also indexes trashed
        // pages, so deleted_at is filtered on the join.
        command.CommandText =
            """
            SELECT p.id, p.title, snippet(pages_fts, 1, '', '', '…', 12)
            FROM pages_fts
            JOIN pages p ON p.rowid = pages_fts.rowid
            WHERE pages_fts MATCH $match AND p.deleted_at IS NULL
            ORDER BY bm25(pages_fts, 5.0, 1.0)
            LIMIT $limit
            """;
        command.Parameters.AddWithValue("$match", match);
        command.Parameters.AddWithValue("$limit", limit);

        var hits = new List<SearchHit>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Collapses any whitespace run in the snippet, newlines included, into a single space.
            var snippet = string.Join(' ', reader.GetString(2).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            hits.Add(new SearchHit(Guid.Parse(reader.GetString(0)), reader.GetString(1), snippet));
        }

        return hits;
    }

    /// <summary>
    /// Convierte el texto del usuario en una expresión FTS5 segura: cada término se cita (lo que
    /// neutraliza los operadores FTS) y se marca con prefijo para búsqueda incremental.
    /// </summary>
    internal static string? ToFtsQuery(string query)
    {
        // Splits on whitespace, strips everything but letters and digits, keeps at most 8 terms,
        // then quotes each term and adds a prefix star. For example, "c++ niño-bus" becomes "c"
        // and "niñobus", giving `"c"* "niñobus"*`. Space-separated terms must all match, and since
        // quotes are stripped, no term can close its quoted string.
        var terms = (query ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(term => new string(term.Where(char.IsLetterOrDigit).ToArray()))
            .Where(term => term.Length > 0)
            .Take(8)
            .Select(term => "\"" + term + "\"*")
            .ToList();
        // Whitespace-only or punctuation-only input leaves no terms and yields null.
        return terms.Count == 0 ? null : string.Join(' ', terms);
    }

    /// <summary>
    /// Builds the IN list for count ids, such as "$id0, $id1" for 2.
    /// </summary>
    private static string Placeholders(int count) => string.Join(", ", Enumerable.Range(0, count).Select(i => $"$id{i}"));

    /// <summary>
    /// Maps positions 0..11 of Columns in order. is_favorite is true only when the stored value is
    /// exactly 1.
    /// </summary>
    private static Page ReadPage(SqliteDataReader r) => new(
        Guid.Parse(r.GetString(0)),
        r.IsDBNull(1) ? null : Guid.Parse(r.GetString(1)),
        r.GetString(2),
        r.IsDBNull(3) ? null : r.GetString(3),
        r.GetString(4),
        r.GetString(5),
        r.GetString(6),
        r.GetInt64(7) == 1,
        r.IsDBNull(8) ? null : ParseDate(r.GetString(8)),
        r.GetInt64(9),
        ParseDate(r.GetString(10)),
        ParseDate(r.GetString(11)));

    private static PageOutline ReadOutline(SqliteDataReader r) => new(
        Guid.Parse(r.GetString(0)),
        r.IsDBNull(1) ? null : Guid.Parse(r.GetString(1)),
        r.GetString(2),
        r.IsDBNull(3) ? null : r.GetString(3),
        r.GetString(4),
        r.GetInt64(5) == 1,
        r.IsDBNull(6) ? null : ParseDate(r.GetString(6)),
        r.GetInt64(7),
        ParseDate(r.GetString(8)),
        ParseDate(r.GetString(9)));

    /// <summary>
    /// Converts to UTC before formatting, so every stored string ends in Z and has the same width,
    /// which keeps text comparisons in time order.
    /// </summary>
    private static string FormatDate(DateTimeOffset value) => value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

    private static string? FormatDate(DateTimeOffset? value) => value is { } date ? FormatDate(date) : null;

    /// <summary>
    /// AssumeUniversal treats strings without an offset as UTC, and AdjustToUniversal returns every
    /// value with offset zero.
    /// </summary>
    private static DateTimeOffset ParseDate(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken ct)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(ct);
        await using var pragma = connection.CreateCommand();
        pragma.CommandText = ConnectionPragmas;
        await pragma.ExecuteNonQueryAsync(ct);
        return connection;
    }

    private async Task MigrateAsync(CancellationToken ct)
    {
        await using var connection = await OpenConnectionAsync(ct);
        await using var versionCommand = connection.CreateCommand();
        versionCommand.CommandText = "PRAGMA user_version";
        // A new file reports 0 here, so all three scripts run.
        var version = Convert.ToInt32(await versionCommand.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);

        if (version > SchemaVersion)
            throw new InvalidOperationException(
                "Este espacio se creó con una versión más nueva de Mind. Actualiza la app para abrirlo.");

        if (version == SchemaVersion)
            return;

        var script = new StringBuilder("PRAGMA journal_mode = WAL;");
        if (version < 1)
            script.Append(SchemaV1);
        // V2 must run before V3: its ALTER TABLE has no IF NOT EXISTS and must not run twice, and
        // V3 replaces the ix_pages_dirty index that V2 creates with a partial one.
        if (version < 2)
            script.Append(SchemaV2);
        if (version < 3)
            script.Append(SchemaV3);
        script.Append($"PRAGMA user_version = {SchemaVersion};");
        await using var migrate = connection.CreateCommand();
        migrate.CommandText = script.ToString();
        await migrate.ExecuteNonQueryAsync(ct);
    }

    // ---- ISyncLocalStore -------------------------------------------------
    // synced_version y sync_meta no cruzan a Page: se leen y escriben aquí, junto al resto del
    // estado de sincronización.

    public async Task<IReadOnlyList<SyncedPage>> ListDirtyAsync(CancellationToken ct = default)
    {
        await using var connection = await OpenConnectionAsync(ct);
        await using var command = connection.CreateCommand();
        // The WHERE clause matches the partial index ix_pages_dirty, and pages come oldest change
        // first. Trashed pages are included, so deletions are uploaded as well.
        command.CommandText = $"SELECT {Columns}, synced_version FROM pages WHERE version <> synced_version ORDER BY updated_at";
        var pages = new List<SyncedPage>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            pages.Add(new SyncedPage(ReadPage(reader), reader.GetInt64(12)));
        return pages;
    }

    public async Task<SyncedPage?> GetSyncedAsync(Guid id, CancellationToken ct = default)
    {
        await using var connection = await OpenConnectionAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {Columns}, synced_version FROM pages WHERE id = $id";
        command.Parameters.AddWithValue("$id", id.ToString());
        await using var reader = await command.ExecuteReaderAsync(ct);
        // synced_version sits at position 12, right after the twelve Columns.
        return await reader.ReadAsync(ct) ? new SyncedPage(ReadPage(reader), reader.GetInt64(12)) : null;
    }

    public async Task MarkSyncedAsync(Guid id, long version, CancellationToken ct = default)
    {
        await using var connection = await OpenConnectionAsync(ct);
        await using var command = connection.CreateCommand();
        // Setting synced_version to the uploaded version clears the pending state only if nothing
        // newer was saved. For example, if version 5 was uploaded but a local edit already made it
        // 6, then MarkSynced(id, 5) leaves 6 ≠ 5, so the row stays pending.
        command.CommandText = "UPDATE pages SET synced_version = $version WHERE id = $id";
        command.Parameters.AddWithValue("$version", version);
        command.Parameters.AddWithValue("$id", id.ToString());
        await command.ExecuteNonQueryAsync(ct);
    }

    public async Task ApplyRemoteAsync(Page page, CancellationToken ct = default)
    {
        // Save first, then mark, so the row ends with version equal to synced_version and is not
        // re-uploaded. The two calls run on separate connections.
        await SaveAsync(page, ct);
        await MarkSyncedAsync(page.Id, page.Version, ct);
    }

    /// <summary>
    /// Saves without touching synced_version, so any version change leaves the page pending upload.
    /// </summary>
    public Task SaveLocalAsync(Page page, CancellationToken ct = default) => SaveAsync(page, ct);

    public async Task<DateTimeOffset?> GetCursorAsync(CancellationToken ct = default)
    {
        await using var connection = await OpenConnectionAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM sync_meta WHERE key = $key";
        command.Parameters.AddWithValue("$key", CursorKey);
        // ExecuteScalar returns null when no row exists, so a store that has never pulled has no
        // cursor.
        return await command.ExecuteScalarAsync(ct) is string raw ? ParseDate(raw) : null;
    }

    public async Task SetCursorAsync(DateTimeOffset cursor, CancellationToken ct = default)
    {
        await using var connection = await OpenConnectionAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO sync_meta (key, value) VALUES ($key, $value)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value
            """;
        command.Parameters.AddWithValue("$key", CursorKey);
        // Written in the same UTC round-trip form as FormatDate, so ParseDate can read it back.
        command.Parameters.AddWithValue("$value", cursor.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        await command.ExecuteNonQueryAsync(ct);
    }

    public async Task ResetSyncStateAsync(CancellationToken ct = default)
    {
        await using var connection = await OpenConnectionAsync(ct);
        await using var command = connection.CreateCommand();
        // Setting every synced_version to 0 makes each page with version above 0 pending again,
        // and dropping sync_meta clears the cursor, so the next pull starts with none.
        command.CommandText = "UPDATE pages SET synced_version = 0; DELETE FROM sync_meta;";
        await command.ExecuteNonQueryAsync(ct);
    }
}
