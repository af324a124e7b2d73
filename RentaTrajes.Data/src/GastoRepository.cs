/*
 * Stores expenses in gastos and lists those whose fecha falls within a day range. Dates are saved
 * as round-trip "o" strings, and the range query compares those strings. Lexical order matches
 * time order only while every stored value uses that same format.
 */
using Microsoft.Data.Sqlite;

namespace RentaTrajes.Data;

public sealed class GastoRepository
{
    private readonly Database _db;
    public GastoRepository(Database db) => _db = db;

    public long Add(DateTime fecha, string concepto, decimal monto, long userId)
    {
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"INSERT INTO gastos (fecha, concepto, monto, created_by, created_at)
VALUES ($f, $c, $m, $by, $ca);
SELECT last_insert_rowid();";
        // fecha keeps its time of day, while Rango compares against midnight boundaries. The
        // concept is upper-cased like catalog names.
        cmd.Parameters.AddWithValue("$f", fecha.ToString("o"));
        cmd.Parameters.AddWithValue("$c", concepto.Trim().ToUpperInvariant());
        cmd.Parameters.AddWithValue("$m", (double)monto);
        cmd.Parameters.AddWithValue("$by", userId);
        cmd.Parameters.AddWithValue("$ca", DateTime.Now.ToString("o"));
        // The INSERT and last_insert_rowid() share one command, so the new id is returned.
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }

    public List<Gasto> Rango(DateTime desde, DateTime hasta)
    {
        var lista = new List<Gasto>();
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT * FROM gastos WHERE fecha >= $d AND fecha < $h ORDER BY fecha;";
        // The window runs from midnight of desde, inclusive, to midnight after hasta, exclusive.
        // With desde and hasta on the same day D, it covers all of D.
        cmd.Parameters.AddWithValue("$d", desde.Date.ToString("o"));
        cmd.Parameters.AddWithValue("$h", hasta.Date.AddDays(1).ToString("o"));
        using var r = cmd.ExecuteReader();
        while (r.Read())
            lista.Add(new Gasto
            {
                Id = r.GetInt64(r.GetOrdinal("id")),
                Fecha = DateTime.Parse(r.GetString(r.GetOrdinal("fecha")), null, System.Globalization.DateTimeStyles.RoundtripKind),
                Concepto = r.GetString(r.GetOrdinal("concepto")),
                Monto = Convert.ToDecimal(r.GetDouble(r.GetOrdinal("monto"))),
                CreatedBy = r.GetInt64(r.GetOrdinal("created_by")),
            });
        return lista;
    }
}
