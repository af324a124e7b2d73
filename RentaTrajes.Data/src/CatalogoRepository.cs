/*
 * Reads and writes the prendas catalog table through SQLite. Each call opens its own connection
 * from the shared Database and disposes it before returning. Names are trimmed and upper-cased in
 * ExisteNombre, Add and Update alike, so a duplicate check compares the same normalized form that
 * gets stored. Prices go in as double and come back through Convert.ToDecimal in Map.
 */
using Microsoft.Data.Sqlite;

namespace RentaTrajes.Data;

public sealed class CatalogoRepository
{
    private readonly Database _db;
    public CatalogoRepository(Database db) => _db = db;

    public List<PrendaCatalogo> Listar(bool soloActivas = false)
    {
        var lista = new List<PrendaCatalogo>();
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        // With soloActivas false, inactive items are returned too; both queries sort
        // alphabetically by the stored upper-cased name.
        cmd.CommandText = soloActivas
            ? "SELECT * FROM prendas WHERE activo = 1 ORDER BY nombre;"
            : "SELECT * FROM prendas ORDER BY nombre;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) lista.Add(Map(r));
        return lista;
    }

    public bool ExisteNombre(string nombre, long excluirId = 0)
    {
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        // excluirId lets an edit skip its own row: when updating id 5, passing 5 keeps its current
        // name from counting as a duplicate. The default 0 excludes only a row whose id is 0.
        cmd.CommandText = "SELECT COUNT(*) FROM prendas WHERE nombre = $n AND id <> $id;";
        cmd.Parameters.AddWithValue("$n", nombre.Trim().ToUpperInvariant());
        cmd.Parameters.AddWithValue("$id", excluirId);
        return (long)(cmd.ExecuteScalar() ?? 0L) > 0;
    }

    public long Add(string nombre, decimal precio)
    {
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        // The INSERT and last_insert_rowid() run in one command on one connection, so
        // ExecuteScalar yields the new row's id. New items always start with activo = 1.
        cmd.CommandText = @"INSERT INTO prendas (nombre, precio, activo, created_at)
VALUES ($n, $p, 1, $c);
SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n", nombre.Trim().ToUpperInvariant());
        cmd.Parameters.AddWithValue("$p", (double)precio);
        // created_at is local time in round-trip "o" format.
        cmd.Parameters.AddWithValue("$c", DateTime.Now.ToString("o"));
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }

    public void Update(long id, string nombre, decimal precio, bool activo)
    {
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "UPDATE prendas SET nombre=$n, precio=$p, activo=$a WHERE id=$id;";
        cmd.Parameters.AddWithValue("$n", nombre.Trim().ToUpperInvariant());
        cmd.Parameters.AddWithValue("$p", (double)precio);
        cmd.Parameters.AddWithValue("$a", activo ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public void Delete(long id)
    {
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "DELETE FROM prendas WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Columns are looked up by name, so the column order of SELECT * does not matter. activo is
    /// true only when it is exactly 1.
    /// </summary>
    private static PrendaCatalogo Map(SqliteDataReader r) => new()
    {
        Id     = r.GetInt64(r.GetOrdinal("id")),
        Nombre = r.GetString(r.GetOrdinal("nombre")),
        Precio = Convert.ToDecimal(r.GetDouble(r.GetOrdinal("precio"))),
        Activo = r.GetInt32(r.GetOrdinal("activo")) == 1,
    };
}
