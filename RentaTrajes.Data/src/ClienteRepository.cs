/*
 * Finds clients whose full name or either phone contains a given text. It returns at most limite
 * rows, sorted by name and paternal surname.
 */
using Microsoft.Data.Sqlite;

namespace RentaTrajes.Data;

public sealed class ClienteRepository
{
    private readonly Database _db;
    public ClienteRepository(Database db) => _db = db;

    /// <summary>Busca por nombre o teléfono.</summary>
    public List<Cliente> Buscar(string texto, int limite = 20)
    {
        // Null or blank text yields an empty list without opening a connection.
        texto = (texto ?? "").Trim();
        var lista = new List<Cliente>();
        if (texto.Length == 0) return lista;

        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        // Deduplica ("mantiene solo el último") y busca también por teléfono alterno
        cmd.CommandText = @"SELECT id, nombre, ap_paterno, ap_materno, telefono, telefono2, direccion, colonia
FROM clientes
WHERE id IN (SELECT MAX(id) FROM clientes GROUP BY nombre, ap_paterno, telefono)
  AND ( (nombre || ' ' || ap_paterno || ' ' || ap_materno) LIKE $like
        OR telefono LIKE $like OR telefono2 LIKE $like )
ORDER BY nombre, ap_paterno
LIMIT $lim;";
        // The surrounding % signs make this a containment match. For example, "555" matches the
        // phone "3315550000" or any name containing those characters.
        cmd.Parameters.AddWithValue("$like", "%" + texto + "%");
        cmd.Parameters.AddWithValue("$lim", limite);

        using var r = cmd.ExecuteReader();
        // Values are read by position, so indexes 0 to 7 must follow the SELECT list order.
        while (r.Read())
            lista.Add(new Cliente
            {
                Id = r.GetInt64(0),
                Nombre = r.GetString(1),
                ApellidoPaterno = r.GetString(2),
                ApellidoMaterno = r.GetString(3),
                Telefono = r.GetString(4),
                Telefono2 = r.GetString(5),
                Direccion = r.GetString(6),
                Colonia = r.GetString(7),
            });
        return lista;
    }

}
