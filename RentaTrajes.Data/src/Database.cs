/*
 * Owns the SQLite file location and the schema. The constructor fixes the data and backup folders.
 * OpenConnection hands out a new open connection for each unit of work. Initialize brings the
 * schema up to date by applying numbered steps in order, makes a backup if the file already
 * existed, and adds a first administrator user when none exists. The schema_version table holds a
 * single row with the last step applied, and each step is recorded right after it runs.
 */
using Microsoft.Data.Sqlite;

namespace RentaTrajes.Data;

public sealed class Database
{
    public string DbPath { get; }
    public string BackupDir { get; }
    /// <summary>
    /// Rebuilt on every use. ReadWriteCreate creates the file if it is missing. ForeignKeys is a
    /// per-connection SQLite setting, so it must be on every connection for the REFERENCES and ON
    /// DELETE CASCADE clauses to take effect.
    /// </summary>
    private string ConnectionString => new SqliteConnectionStringBuilder
    {
        DataSource = DbPath,
        Mode = SqliteOpenMode.ReadWriteCreate,
        ForeignKeys = true,
    }.ToString();

    /// <summary>
    /// With no folder given, the data lives under the machine-wide application data folder. Both
    /// the data folder and the backup subfolder are created up front, and CreateDirectory does
    /// nothing if they already exist.
    /// </summary>
    public Database(string? dataDir = null)
    {
        dataDir ??= Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData), "Valsarix", "RentaTrajes");
        Directory.CreateDirectory(dataDir);
        DbPath = Path.Combine(dataDir, "datos.db");
        BackupDir = Path.Combine(dataDir, "respaldos");
        Directory.CreateDirectory(BackupDir);
    }

    /// <summary>Una conexion nueva por unidad de trabajo.</summary>
    public SqliteConnection OpenConnection()
    {
        var cn = new SqliteConnection(ConnectionString);
        cn.Open();
        return cn;
    }

    /// <summary>
    /// Crea/actualiza el esquema. En cada arranque: respaldo del archivo
    /// (si ya existia) y creacion del usuario ADMIN si la tabla esta vacia.
    /// </summary>
    public void Initialize()
    {
        // Checked before opening, because opening with ReadWriteCreate creates the file and would
        // make a brand-new database look like an existing one.
        bool existia = File.Exists(DbPath);
        using var cn = OpenConnection();
        Exec(cn, "PRAGMA journal_mode=WAL;");
        Exec(cn, "CREATE TABLE IF NOT EXISTS schema_version (version INTEGER NOT NULL);");

        // A fresh database has no version row, so it reads 0 and every step runs. A database at
        // version 3 runs only steps 4 and 5. The order matters: steps 4 and 5 alter the rentas
        // table created in step 1, and SeedAdmin writes to settings, which step 2 creates.
        int version = GetSchemaVersion(cn);
        if (version < 1) { ApplyV1(cn); SetSchemaVersion(cn, 1); }
        if (version < 2) { ApplyV2(cn); SetSchemaVersion(cn, 2); }
        if (version < 3) { ApplyV3(cn); SetSchemaVersion(cn, 3); }
        if (version < 4) { ApplyV4(cn); SetSchemaVersion(cn, 4); }
        if (version < 5) { ApplyV5(cn); SetSchemaVersion(cn, 5); }

        // The backup runs after the schema steps, so the copy already has the current schema.
        if (existia) Backup();
        SeedAdmin(cn);
    }

    /// <summary>
    /// Tabla settings: pares clave/valor de la configuracion (datos de la tienda,
    /// impresora, caja, dias de entrega).
    /// </summary>
    private void ApplyV2(SqliteConnection cn)
    {
        Exec(cn, @"CREATE TABLE settings (
    clave TEXT PRIMARY KEY,
    valor TEXT NOT NULL
);");
    }

    /// <summary>
    /// Catalogo de prendas (nombre + precio) para buscar precio al escribir un renglon.
    /// Nace vacia.
    /// </summary>
    private void ApplyV3(SqliteConnection cn)
    {
        Exec(cn, @"CREATE TABLE prendas (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre     TEXT NOT NULL,
    precio     REAL NOT NULL DEFAULT 0,
    activo     INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL
);
CREATE INDEX ix_prendas_nombre ON prendas(nombre);");
    }

    /// <summary>
    /// Descuento en rentas: `descuento` es el monto en pesos y `descuento_pct` el porcentaje.
    /// </summary>
    private void ApplyV4(SqliteConnection cn)
    {
        Exec(cn, "ALTER TABLE rentas ADD COLUMN descuento REAL NOT NULL DEFAULT 0;");
        Exec(cn, "ALTER TABLE rentas ADD COLUMN descuento_pct REAL NOT NULL DEFAULT 0;");
    }

    /// <summary>
    /// `estado_pedido`: estado del pedido como columna editable aparte de `estado`.
    /// Default 'Apartado'; los registros previos se ajustan con BackfillEstadoPedido.
    /// </summary>
    private void ApplyV5(SqliteConnection cn)
    {
        Exec(cn, "ALTER TABLE rentas ADD COLUMN estado_pedido TEXT NOT NULL DEFAULT 'Apartado';");
        // ALTER TABLE gives every existing row the default 'Apartado', so the backfill right after
        // it moves the past or non-active rentals to 'Devuelto'.
        BackfillEstadoPedido(cn, DateTime.Today);
    }

    /// <summary>
    /// Queda 'Apartado' solo si la renta esta activa (estado 0) y su fecha de renta no ha
    /// pasado; en otro caso pasa a 'Devuelto'.
    /// </summary>
    internal static void BackfillEstadoPedido(SqliteConnection cn, DateTime hoy)
    {
        // fecha_renta is compared as text on its first 10 characters against today's date in
        // invariant yyyy-MM-dd format. This ordering is correct only for dates stored with that
        // prefix. For example, an active rental whose date is earlier than today becomes
        // 'Devuelto', and any non-active rental becomes 'Devuelto' whatever its date. The method
        // takes the date as a parameter rather than reading the clock.
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"UPDATE rentas SET estado_pedido = 'Devuelto'
WHERE NOT (estado = $activa AND substr(fecha_renta, 1, 10) >= $hoy);";
        cmd.Parameters.AddWithValue("$activa", (int)EstadoRenta.Activa);
        cmd.Parameters.AddWithValue("$hoy", hoy.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    private void ApplyV1(SqliteConnection cn)
    {
        Exec(cn, @"CREATE TABLE usuarios (
    id            INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre        TEXT NOT NULL UNIQUE,
    password_hash TEXT NOT NULL,
    rol           INTEGER NOT NULL DEFAULT 0,
    activo        INTEGER NOT NULL DEFAULT 1,
    created_at    TEXT NOT NULL
);

CREATE TABLE clientes (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre      TEXT NOT NULL,
    ap_paterno  TEXT NOT NULL DEFAULT '',
    ap_materno  TEXT NOT NULL DEFAULT '',
    telefono    TEXT NOT NULL DEFAULT '',
    telefono2   TEXT NOT NULL DEFAULT '',
    direccion   TEXT NOT NULL DEFAULT '',
    colonia     TEXT NOT NULL DEFAULT '',
    created_at  TEXT NOT NULL
);

CREATE TABLE rentas (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    folio          TEXT NOT NULL,
    cliente_id     INTEGER NOT NULL REFERENCES clientes(id),
    evento         TEXT NOT NULL DEFAULT '',
    fecha_registro TEXT NOT NULL,
    fecha_renta    TEXT NOT NULL,
    fecha_entrega  TEXT NOT NULL,
    subtotal       REAL NOT NULL DEFAULT 0,
    total          REAL NOT NULL DEFAULT 0,
    estado         INTEGER NOT NULL DEFAULT 0,
    created_by     INTEGER NOT NULL REFERENCES usuarios(id),
    created_at     TEXT NOT NULL,
    updated_at     TEXT NOT NULL
);
CREATE INDEX ix_rentas_folio ON rentas(folio);
CREATE INDEX ix_rentas_cliente ON rentas(cliente_id);

CREATE TABLE renta_items (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    renta_id    INTEGER NOT NULL REFERENCES rentas(id) ON DELETE CASCADE,
    cantidad    INTEGER NOT NULL DEFAULT 1,
    descripcion TEXT NOT NULL DEFAULT '',
    importe     REAL NOT NULL DEFAULT 0
);
CREATE INDEX ix_items_renta ON renta_items(renta_id);

CREATE TABLE abonos (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    renta_id   INTEGER NOT NULL REFERENCES rentas(id) ON DELETE CASCADE,
    fecha      TEXT NOT NULL,
    monto      REAL NOT NULL DEFAULT 0,
    created_by INTEGER NOT NULL REFERENCES usuarios(id),
    created_at TEXT NOT NULL
);
CREATE INDEX ix_abonos_renta ON abonos(renta_id);

CREATE TABLE gastos (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    fecha      TEXT NOT NULL,
    concepto   TEXT NOT NULL DEFAULT '',
    monto      REAL NOT NULL DEFAULT 0,
    created_by INTEGER NOT NULL REFERENCES usuarios(id),
    created_at TEXT NOT NULL
);
CREATE INDEX ix_gastos_fecha ON gastos(fecha);");
    }

    /// <summary>Copia en linea con la API de respaldo de SQLite; conserva los 30 mas recientes.</summary>
    public string Backup()
    {
        // Uses SQLite's online backup into a new file named with the local time down to the
        // second.
        string dest = Path.Combine(BackupDir, $"datos-{DateTime.Now:yyyyMMdd-HHmmss}.db");
        using (var src = OpenConnection())
        using (var dst = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dest }.ToString()))
        {
            dst.Open();
            src.BackupDatabase(dst);
        }

        // Keeps the 30 newest files by creation time and deletes the rest. A file that cannot be
        // deleted is skipped and tried again on the next backup. The return value is the path of
        // the new copy.
        var viejos = new DirectoryInfo(BackupDir).GetFiles("datos-*.db")
            .OrderByDescending(f => f.CreationTimeUtc)
            .Skip(30);
        foreach (var v in viejos)
        {
            try { v.Delete(); } catch { /* en uso, se borrara despues */ }
        }
        return dest;
    }

    private void SeedAdmin(SqliteConnection cn)
    {
        using (var check = cn.CreateCommand())
        {
            check.CommandText = "SELECT COUNT(*) FROM usuarios;";
            // Runs only while usuarios is empty, so restarts never add a second administrator.
            if ((long)(check.ExecuteScalar() ?? 0L) > 0) return;
        }
        using var cmd = cn.CreateCommand();
        // Inserts the administrator with rol 1, marked active and with a hashed default password,
        // then sets setup.admin_pendiente to "1" in settings. INSERT OR REPLACE makes that flag
        // write succeed even if the key already exists.
        cmd.CommandText = @"INSERT INTO usuarios (nombre, password_hash, rol, activo, created_at)
VALUES ($n, $h, 1, 1, $c);";
        cmd.Parameters.AddWithValue("$n", "ADMIN");
        cmd.Parameters.AddWithValue("$h", PasswordHasher.Hash("admin"));
        cmd.Parameters.AddWithValue("$c", DateTime.Now.ToString("o"));
        cmd.ExecuteNonQuery();

        using var flag = cn.CreateCommand();
        flag.CommandText = "INSERT OR REPLACE INTO settings (clave, valor) VALUES ('setup.admin_pendiente', '1');";
        flag.ExecuteNonQuery();
    }

    private static int GetSchemaVersion(SqliteConnection cn)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT version FROM schema_version LIMIT 1;";
        // SQLite returns integers as long, and an empty table gives null, which maps to version 0.
        return cmd.ExecuteScalar() is long v ? (int)v : 0;
    }

    private static void SetSchemaVersion(SqliteConnection cn, int version)
    {
        // Deletes before inserting so the table keeps exactly one row.
        Exec(cn, "DELETE FROM schema_version;");
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "INSERT INTO schema_version (version) VALUES ($v);";
        cmd.Parameters.AddWithValue("$v", version);
        cmd.ExecuteNonQuery();
    }

    private static void Exec(SqliteConnection cn, string sql)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
