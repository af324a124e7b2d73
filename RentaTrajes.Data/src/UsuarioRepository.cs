/*
 * Stores program users in the usuarios table and checks logins against salted PBKDF2 hashes. Every
 * method opens its own connection. Every name passes through Normalizar before it is written or
 * compared, so " admin " and "ADMIN" reach the same row. Login, Add and Update rely on
 * PasswordHasher for hashing and checking.
 */
using Microsoft.Data.Sqlite;

namespace RentaTrajes.Data;

/// <summary>
/// Usuarios del programa. Los nombres se guardan sin espacios a los lados y en mayusculas, como el
/// ADMIN sembrado, asi que se comparan sin distinguir mayusculas.
/// </summary>
public sealed class UsuarioRepository
{
    private readonly Database _db;
    public UsuarioRepository(Database db) => _db = db;

    /// <summary>
    /// A null name is treated as empty instead of throwing.
    /// </summary>
    private static string Normalizar(string nombre) => (nombre ?? "").Trim().ToUpperInvariant();

    /// <summary>El usuario activo con ese nombre y contraseña; null si no hay.</summary>
    public Usuario? Login(string nombre, string password)
    {
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        // Only active users are searched, so a deactivated user cannot enter even with the right
        // password.
        cmd.CommandText = "SELECT id, nombre, rol, activo, password_hash FROM usuarios WHERE nombre = $n AND activo = 1;";
        cmd.Parameters.AddWithValue("$n", Normalizar(nombre));
        using var r = cmd.ExecuteReader();
        // An unknown name and a wrong password both return null, so the caller cannot tell them
        // apart.
        if (!r.Read() || !PasswordHasher.Verify(password ?? "", r.GetString(4))) return null;
        return Map(r);
    }

    public long Add(string nombre, string password, RolUsuario rol)
    {
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"INSERT INTO usuarios (nombre, password_hash, rol, activo, created_at)
VALUES ($n, $h, $r, 1, $c);
SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n", Normalizar(nombre));
        cmd.Parameters.AddWithValue("$h", PasswordHasher.Hash(password));
        cmd.Parameters.AddWithValue("$r", (int)rol);
        cmd.Parameters.AddWithValue("$c", DateTime.Now.ToString("o"));
        // The second statement returns the new row's id from this same connection.
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }

    /// <summary>Si otro usuario (no excluirId) ya tiene ese nombre.</summary>
    public bool ExisteNombre(string nombre, long excluirId)
    {
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        // Excluding the edited user's own id lets a save that keeps the same name pass.
        cmd.CommandText = "SELECT COUNT(*) FROM usuarios WHERE nombre = $n AND id <> $id;";
        cmd.Parameters.AddWithValue("$n", Normalizar(nombre));
        cmd.Parameters.AddWithValue("$id", excluirId);
        return (long)(cmd.ExecuteScalar() ?? 0L) > 0;
    }

    public List<Usuario> GetAll()
    {
        var lista = new List<Usuario>();
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        // The hash is not selected here, so Map reads only the first four columns.
        cmd.CommandText = "SELECT id, nombre, rol, activo FROM usuarios ORDER BY nombre;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) lista.Add(Map(r));
        return lista;
    }

    /// <summary>Con password null se conserva la contraseña actual.</summary>
    public void Update(long id, string nombre, RolUsuario rol, bool activo, string? password)
    {
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        // The hash column is added only when a new password is given, matching the conditional $h
        // parameter below.
        cmd.CommandText = "UPDATE usuarios SET nombre=$n, rol=$r, activo=$a"
            + (password != null ? ", password_hash=$h" : "") + " WHERE id=$id;";
        cmd.Parameters.AddWithValue("$n", Normalizar(nombre));
        cmd.Parameters.AddWithValue("$r", (int)rol);
        cmd.Parameters.AddWithValue("$a", activo ? 1 : 0);
        if (password != null) cmd.Parameters.AddWithValue("$h", PasswordHasher.Hash(password));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Borra al usuario solo si no registró rentas, abonos ni gastos; si tiene movimientos no lo
    /// toca y devuelve false.
    /// </summary>
    public bool Delete(long id)
    {
        using var cn = _db.OpenConnection();
        using (var check = cn.CreateCommand())
        {
            // Sums the rows that rentas, abonos and gastos record under this user; any nonzero
            // total blocks the delete.
            check.CommandText = @"SELECT (SELECT COUNT(*) FROM rentas WHERE created_by = $id)
     + (SELECT COUNT(*) FROM abonos WHERE created_by = $id)
     + (SELECT COUNT(*) FROM gastos WHERE created_by = $id);";
            check.Parameters.AddWithValue("$id", id);
            if ((long)(check.ExecuteScalar() ?? 0L) > 0) return false;
        }
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "DELETE FROM usuarios WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        return true;
    }

    public int CountAdminsActivos()
    {
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM usuarios WHERE rol = $r AND activo = 1;";
        cmd.Parameters.AddWithValue("$r", (int)RolUsuario.Admin);
        // SQLite returns COUNT(*) as a long, so it is unboxed as long before narrowing to int.
        return (int)(long)(cmd.ExecuteScalar() ?? 0L);
    }

    /// <summary>
    /// Reads by position: id, nombre, rol, activo. The rol column holds the enum's integer value,
    /// as Add and Update write it.
    /// </summary>
    private static Usuario Map(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0),
        Nombre = r.GetString(1),
        Rol = (RolUsuario)r.GetInt32(2),
        Activo = r.GetInt32(3) == 1,
    };
}
