/*
 * Persists install state for packages in one SQLite file under local application data, or at a
 * given path, through a single connection that stays open. The constructor creates the folder,
 * opens the connection and builds the schema before any other method can run. On older databases
 * it also adds the optional product columns. installed_products holds one row per product id, and
 * installed_files holds the destination paths of that product's last install. legacy_cleanup_files
 * is a history of removed legacy files, and no method here deletes its rows. Each public method
 * takes the same lock, so calls from different threads run one at a time on the shared connection.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace SELTAVEX.ControlCenter.Services;

public sealed class LocalDb : ILocalDb, IDisposable
{
    /// <summary>
    /// Opened once in the constructor and kept until Dispose. ADO.NET connections are not built for
    /// concurrent use, so every access after construction goes through _sync.
    /// </summary>
    private readonly SqliteConnection _conn;
    private readonly object _sync = new();

    /// <summary>
    /// A null dbPath selects launcher.db in the launcher's subfolder of LocalApplicationData. A
    /// schema failure throws out of the constructor, leaving no usable instance.
    /// </summary>
    public LocalDb(string? dbPath = null)
    {
        string path = dbPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BreakoutHunter", "launcher.db");

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        _conn = new SqliteConnection($"Data Source={path}");
        _conn.Open();
        InitSchema();
    }

    /// <summary>
    /// IF NOT EXISTS lets the script run on every start. installed_files has no key, so it can hold
    /// duplicate paths. The two indexes serve the per-product lookups and deletes.
    /// </summary>
    private void InitSchema()
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS installed_products (
                product_id   TEXT PRIMARY KEY,
                version      TEXT NOT NULL,
                installed_at TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS installed_files (
                product_id TEXT NOT NULL,
                dest_path  TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_installed_files_product
                ON installed_files (product_id);
            CREATE TABLE IF NOT EXISTS legacy_cleanup_files (
                id               INTEGER PRIMARY KEY AUTOINCREMENT,
                product_id       TEXT NOT NULL,
                legacy_file_name TEXT NOT NULL,
                original_path    TEXT NOT NULL,
                backup_path      TEXT NOT NULL,
                removed_at       TEXT NOT NULL,
                reason           TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_legacy_cleanup_files_product
                ON legacy_cleanup_files (product_id);
            """;
        cmd.ExecuteNonQuery();
        // CREATE TABLE IF NOT EXISTS leaves an existing older table unchanged, so later columns
        // are attached here instead. They stay nullable, so earlier rows remain valid.
        EnsureColumn("installed_products", "product_name", "TEXT");
        EnsureColumn("installed_products", "package_file_name", "TEXT");
        EnsureColumn("installed_products", "package_sha256", "TEXT");
        EnsureColumn("installed_products", "install_root", "TEXT");
        EnsureColumn("installed_products", "package_type", "TEXT");
        EnsureColumn("installed_products", "source_release_id", "TEXT");
    }

    private void EnsureColumn(string table, string column, string sqlType)
    {
        using var info = _conn.CreateCommand();
        info.CommandText = $"PRAGMA table_info({table})";
        using (var reader = info.ExecuteReader())
            while (reader.Read())
                if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                    return;
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {sqlType}";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Upserts one row per productId, overwriting every column of an existing row. Optional
    /// arguments left null therefore clear earlier values: installRoot given once and omitted on
    /// the next call leaves install_root NULL.
    /// </summary>
    public void RecordInstall(string productId, string version, DateTime installedAt,
        string? productName = null, string? packageFileName = null, string? packageSha256 = null,
        string? installRoot = null, string? packageType = null, string? sourceReleaseId = null)
    {
        lock (_sync)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO installed_products
                    (product_id, version, installed_at, product_name, package_file_name,
                     package_sha256, install_root, package_type, source_release_id)
                VALUES
                    ($pid, $ver, $at, $name, $pkg, $sha, $root, $type, $source)
                ON CONFLICT(product_id) DO UPDATE SET
                    version           = excluded.version,
                    installed_at      = excluded.installed_at,
                    product_name      = excluded.product_name,
                    package_file_name = excluded.package_file_name,
                    package_sha256    = excluded.package_sha256,
                    install_root      = excluded.install_root,
                    package_type      = excluded.package_type,
                    source_release_id = excluded.source_release_id;
                """;
            cmd.Parameters.AddWithValue("$pid", productId);
            cmd.Parameters.AddWithValue("$ver", version);
            // Written in round-trip "O" text so the readers can restore the exact ticks and
            // DateTimeKind; a UTC value ends in Z and parses back as Utc.
            cmd.Parameters.AddWithValue("$at", installedAt.ToString("O"));
            // DbValue stores null, empty or whitespace-only text as SQL NULL and trims the rest,
            // so "  abc " is stored as "abc".
            cmd.Parameters.AddWithValue("$name", DbValue(productName));
            cmd.Parameters.AddWithValue("$pkg", DbValue(packageFileName));
            cmd.Parameters.AddWithValue("$sha", DbValue(packageSha256));
            cmd.Parameters.AddWithValue("$root", DbValue(installRoot));
            cmd.Parameters.AddWithValue("$type", DbValue(packageType));
            cmd.Parameters.AddWithValue("$source", DbValue(sourceReleaseId));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// product_id is the primary key, so at most one row matches, and null is returned when there
    /// is none.
    /// </summary>
    public InstalledRecord? GetInstall(string productId)
    {
        lock (_sync)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = """
                SELECT product_id, version, installed_at, product_name, package_file_name,
                       package_sha256, install_root, package_type, source_release_id
                  FROM installed_products
                 WHERE product_id = $pid
                """;
            cmd.Parameters.AddWithValue("$pid", productId);
            using var r = cmd.ExecuteReader();
            if (!r.Read())
                return null;
            return new InstalledRecord(
                r.GetString(0),
                r.GetString(1),
                DateTime.Parse(r.GetString(2), null, System.Globalization.DateTimeStyles.RoundtripKind),
                ReadNullable(r, 3),
                ReadNullable(r, 4),
                ReadNullable(r, 5),
                ReadNullable(r, 6),
                ReadNullable(r, 7),
                ReadNullable(r, 8));
        }
    }

    /// <summary>
    /// There is no ORDER BY, so the order of the list is not defined; an empty table yields an
    /// empty list.
    /// </summary>
    public IReadOnlyList<InstalledRecord> GetAllInstalls()
    {
        lock (_sync)
        {
            var list = new List<InstalledRecord>();
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = """
                SELECT product_id, version, installed_at, product_name, package_file_name,
                       package_sha256, install_root, package_type, source_release_id
                  FROM installed_products
                """;
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new InstalledRecord(
                    r.GetString(0),
                    r.GetString(1),
                    DateTime.Parse(r.GetString(2), null, System.Globalization.DateTimeStyles.RoundtripKind),
                    ReadNullable(r, 3),
                    ReadNullable(r, 4),
                    ReadNullable(r, 5),
                    ReadNullable(r, 6),
                    ReadNullable(r, 7),
                    ReadNullable(r, 8)));
            return list;
        }
    }

    /// <summary>
    /// Deletes the old rows and inserts the new paths in one transaction. If anything throws before
    /// Commit, disposing tx rolls back both steps and the previous list stays intact. An empty list
    /// leaves the product with no file rows.
    /// </summary>
    public void RecordInstalledFiles(string productId, IReadOnlyList<string> destinationPaths)
    {
        lock (_sync)
        {
            using var tx = _conn.BeginTransaction();
            using (var del = _conn.CreateCommand())
            {
                // Microsoft.Data.Sqlite throws when a command on a connection with an open
                // transaction is not enlisted in it; the inserts below set it for the same reason.
                del.Transaction = tx;
                del.CommandText = "DELETE FROM installed_files WHERE product_id = $pid";
                del.Parameters.AddWithValue("$pid", productId);
                del.ExecuteNonQuery();
            }
            foreach (var path in destinationPaths)
            {
                using var ins = _conn.CreateCommand();
                ins.Transaction = tx;
                ins.CommandText = "INSERT INTO installed_files (product_id, dest_path) VALUES ($pid, $path)";
                ins.Parameters.AddWithValue("$pid", productId);
                ins.Parameters.AddWithValue("$path", path);
                ins.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    public IReadOnlyList<string> GetInstalledFiles(string productId)
    {
        lock (_sync)
        {
            var list = new List<string>();
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "SELECT dest_path FROM installed_files WHERE product_id = $pid";
            cmd.Parameters.AddWithValue("$pid", productId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(r.GetString(0));
            return list;
        }
    }

    /// <summary>
    /// Removes the product row and its file rows together and leaves its legacy cleanup history in
    /// place. An unknown id deletes nothing and does not throw.
    /// </summary>
    public void RemoveInstall(string productId)
    {
        lock (_sync)
        {
            using var tx = _conn.BeginTransaction();
            foreach (var sql in new[]
            {
                "DELETE FROM installed_products WHERE product_id = $pid",
                "DELETE FROM installed_files    WHERE product_id = $pid",
            })
            {
                using var cmd = _conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("$pid", productId);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>
    /// Appends a row on every call with no uniqueness check, so recording the same file twice
    /// stores two rows.
    /// </summary>
    public void RecordLegacyCleanupFile(
        string productId,
        string legacyFileName,
        string originalPath,
        string backupPath,
        DateTime removedAt,
        string reason)
    {
        lock (_sync)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO legacy_cleanup_files
                    (product_id, legacy_file_name, original_path, backup_path, removed_at, reason)
                VALUES
                    ($pid, $file, $original, $backup, $removedAt, $reason);
                """;
            cmd.Parameters.AddWithValue("$pid", productId);
            cmd.Parameters.AddWithValue("$file", legacyFileName);
            cmd.Parameters.AddWithValue("$original", originalPath);
            cmd.Parameters.AddWithValue("$backup", backupPath);
            cmd.Parameters.AddWithValue("$removedAt", removedAt.ToString("O"));
            cmd.Parameters.AddWithValue("$reason", reason);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// ORDER BY id returns rows in the order they were recorded, because the AUTOINCREMENT id grows
    /// with each insert.
    /// </summary>
    public IReadOnlyList<LegacyCleanupRecord> GetLegacyCleanupFiles(string productId)
    {
        lock (_sync)
        {
            var result = new List<LegacyCleanupRecord>();
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = """
                SELECT product_id, legacy_file_name, original_path, backup_path, removed_at, reason
                  FROM legacy_cleanup_files
                 WHERE product_id = $pid
                 ORDER BY id
                """;
            cmd.Parameters.AddWithValue("$pid", productId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                result.Add(new LegacyCleanupRecord(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    DateTime.Parse(reader.GetString(4), null, System.Globalization.DateTimeStyles.RoundtripKind),
                    reader.GetString(5)));
            return result;
        }
    }

    public void Dispose()
    {
        // Taking the lock makes disposal wait for any call already running on the connection.
        lock (_sync) _conn.Dispose();
    }

    private static object DbValue(string? value) =>
        string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();

    /// <summary>
    /// The optional columns can hold NULL, either from DbValue or from rows written before
    /// EnsureColumn added the column, hence the IsDBNull check.
    /// </summary>
    private static string? ReadNullable(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
}
