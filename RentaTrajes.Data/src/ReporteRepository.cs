/*
 * Builds cash reports from the rentas, abonos, gastos and clientes tables: a period cut, active
 * rentals still owing, rentals created in a range, and shift totals. Period methods widen dates to
 * whole days with an exclusive upper bound. The shift methods use the exact timestamps passed in
 * and include both ends. Every filter compares round-trip "o" strings. Each public method opens
 * one connection, and Scalar and ScalarTurno run their commands on the caller's connection.
 */
using Microsoft.Data.Sqlite;

namespace RentaTrajes.Data;

/// <summary>
/// Neto subtracts gastos from money actually received through abonos, not from the value rented.
/// </summary>
public sealed class Corte
{
    public DateTime Desde { get; init; }
    public DateTime Hasta { get; init; }
    public int RentasNuevas { get; init; }
    public decimal ValorRentado { get; init; }
    public decimal Ingresos { get; init; }
    public decimal PendientePeriodo { get; init; }
    public decimal Gastos { get; init; }
    public decimal Neto => Ingresos - Gastos;
}

public sealed class CuentaPorCobrar
{
    public string Folio { get; init; } = "";
    public string Cliente { get; init; } = "";
    public string Telefono { get; init; } = "";
    public DateTime FechaEntrega { get; init; }
    public DateTime FechaEvento { get; init; }
    public string Evento { get; init; } = "";
    public decimal Saldo { get; init; }
    /// <summary>
    /// Overdue is judged on the delivery date alone, compared with today.
    /// </summary>
    public bool Vencida => FechaEntrega.Date < DateTime.Today;
}

public sealed class CorteTurno
{
    public DateTime Desde { get; init; }
    public DateTime Hasta { get; init; }
    /// <summary>
    /// A null UsuarioId means the totals cover every user.
    /// </summary>
    public long? UsuarioId { get; init; }
    public string Usuario { get; init; } = "";
    public int RentasNuevas { get; init; }
    public decimal Abonos { get; init; }
    public decimal Gastos { get; init; }
    public decimal Neto => Abonos - Gastos;
}

public sealed class ReporteRepository
{
    private readonly Database _db;
    public ReporteRepository(Database db) => _db = db;

    public Corte Corte(DateTime desde, DateTime hasta)
    {
        using var cn = _db.OpenConnection();
        var d = desde.Date.ToString("o");
        // Same whole-day window as GastoRepository.Rango: from midnight of desde to midnight after
        // hasta, exclusive.
        var h = hasta.Date.AddDays(1).ToString("o");
        // Income is filtered by when each abono was created, but expenses by their fecha. A
        // back-dated expense therefore lands in the period of its fecha.
        var ingresos = Scalar(cn, "SELECT COALESCE(SUM(monto),0) FROM abonos WHERE created_at >= $d AND created_at < $h", d, h);
        var gastos   = Scalar(cn, "SELECT COALESCE(SUM(monto),0) FROM gastos WHERE fecha >= $d AND fecha < $h", d, h);
        // This count includes cancelled rentals, while ValorRentado below leaves them out.
        var nuevas = (int)Scalar(cn, "SELECT COUNT(*) FROM rentas WHERE created_at >= $d AND created_at < $h", d, h);
        decimal valor;
        using (var c = cn.CreateCommand())
        {
            // Each non-cancelled rental adds subtotal minus discount. For example, 1000 minus 100
            // adds 900.
            c.CommandText = "SELECT COALESCE(SUM(subtotal - descuento),0) FROM rentas WHERE created_at >= $d AND created_at < $h AND estado <> $e";
            c.Parameters.AddWithValue("$d", d); c.Parameters.AddWithValue("$h", h);
            c.Parameters.AddWithValue("$e", (int)EstadoRenta.Cancelada);
            valor = Convert.ToDecimal(c.ExecuteScalar() ?? 0d);
        }
        decimal pend;
        using (var c = cn.CreateCommand())
        {
            // Sums the total column of Activa rentals created in the period. CuentasPorCobrar also
            // reads total as the balance still owed.
            c.CommandText = "SELECT COALESCE(SUM(total),0) FROM rentas WHERE created_at >= $d AND created_at < $h AND estado = $e";
            c.Parameters.AddWithValue("$d", d); c.Parameters.AddWithValue("$h", h);
            c.Parameters.AddWithValue("$e", (int)EstadoRenta.Activa);
            pend = Convert.ToDecimal(c.ExecuteScalar() ?? 0d);
        }
        return new Corte
        {
            Desde = desde.Date, Hasta = hasta.Date, RentasNuevas = nuevas,
            ValorRentado = valor, Ingresos = ingresos, PendientePeriodo = pend, Gastos = gastos
        };
    }

    public List<CuentaPorCobrar> CuentasPorCobrar()
    {
        var lista = new List<CuentaPorCobrar>();
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        // Only Activa rentals with total above zero are listed. The folio is cast to an integer so
        // that "10" sorts after "9" rather than before it.
        cmd.CommandText = @"SELECT r.folio,
       TRIM(c.nombre || ' ' || c.ap_paterno || ' ' || c.ap_materno) AS cliente,
       c.telefono, r.fecha_entrega, r.evento, r.total, r.fecha_renta
FROM rentas r JOIN clientes c ON c.id = r.cliente_id
WHERE r.estado = $activa AND r.total > 0
ORDER BY r.fecha_entrega ASC, CAST(r.folio AS INTEGER) ASC;";
        cmd.Parameters.AddWithValue("$activa", (int)EstadoRenta.Activa);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            lista.Add(new CuentaPorCobrar
            {
                Folio = r.GetString(0), Cliente = r.GetString(1), Telefono = r.GetString(2),
                FechaEntrega = DateTime.Parse(r.GetString(3), null, System.Globalization.DateTimeStyles.RoundtripKind),
                Evento = r.GetString(4), Saldo = Convert.ToDecimal(r.GetDouble(5)),
                FechaEvento = DateTime.Parse(r.GetString(6), null, System.Globalization.DateTimeStyles.RoundtripKind)
            });
        return lista;
    }

    public List<RentaResumen> RentasEnRango(DateTime desde, DateTime hasta)
    {
        var lista = new List<RentaResumen>();
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        // subtotal is selected at index 2 but not read. Saldo comes from total at index 3.
        cmd.CommandText = @"SELECT r.folio, r.fecha_renta, r.subtotal, r.total,
       TRIM(c.nombre || ' ' || c.ap_paterno || ' ' || c.ap_materno) AS cliente, c.telefono
FROM rentas r JOIN clientes c ON c.id = r.cliente_id
WHERE r.created_at >= $d AND r.created_at < $h
ORDER BY CAST(r.folio AS INTEGER);";
        cmd.Parameters.AddWithValue("$d", desde.Date.ToString("o"));
        cmd.Parameters.AddWithValue("$h", hasta.Date.AddDays(1).ToString("o"));
        using var r = cmd.ExecuteReader();
        while (r.Read())
            lista.Add(new RentaResumen
            {
                Folio = r.GetString(0),
                FechaRenta = DateTime.Parse(r.GetString(1), null, System.Globalization.DateTimeStyles.RoundtripKind),
                Cliente = r.GetString(4), Telefono = r.GetString(5),
                Saldo = Convert.ToDecimal(r.GetDouble(3))
            });
        return lista;
    }

    /// <summary>
    /// Binds only $d and $h, so it fits queries that use exactly those two parameters. COALESCE
    /// keeps empty sums at 0, and callers cast counts to int.
    /// </summary>
    private static decimal Scalar(SqliteConnection cn, string sql, string d, string h)
    {
        using var c = cn.CreateCommand();
        c.CommandText = sql;
        c.Parameters.AddWithValue("$d", d);
        c.Parameters.AddWithValue("$h", h);
        return Convert.ToDecimal(c.ExecuteScalar() ?? 0d);
    }

    public CorteTurno CorteDeTurno(long? userId, DateTime desde, DateTime hasta, string usuario)
    {
        using var cn = _db.OpenConnection();
        // No .Date here: the shift runs between the exact instants given, and the queries below
        // include hasta itself.
        var d = desde.ToString("o");
        var h = hasta.ToString("o");
        // The filter text and the $u binding in ScalarTurno both depend on userId.HasValue, so
        // they must change together.
        var filtroU = userId.HasValue ? " AND created_by = $u" : "";
        var abonos = ScalarTurno(cn,
            "SELECT COALESCE(SUM(monto),0) FROM abonos WHERE created_at >= $d AND created_at <= $h" + filtroU, userId, d, h);
        // Shift expenses are filtered by created_at, the moment they were recorded, unlike Corte
        // which uses fecha.
        var gastos = ScalarTurno(cn,
            "SELECT COALESCE(SUM(monto),0) FROM gastos WHERE created_at >= $d AND created_at <= $h" + filtroU, userId, d, h);
        var nuevas = (int)ScalarTurno(cn,
            "SELECT COUNT(*) FROM rentas WHERE created_at >= $d AND created_at <= $h" + filtroU, userId, d, h);
        return new CorteTurno
        {
            Desde = desde, Hasta = hasta, UsuarioId = userId, Usuario = usuario,
            RentasNuevas = nuevas, Abonos = abonos, Gastos = gastos
        };
    }

    /// <summary>Rentas creadas en el turno ({userId}=null → todos los usuarios).</summary>
    public List<RentaResumen> RentasDeTurno(long? userId, DateTime desde, DateTime hasta)
    {
        var lista = new List<RentaResumen>();
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        // Same mapping as RentasEnRango: Saldo is read from total, and the optional user filter is
        // on r.created_by.
        cmd.CommandText = @"SELECT r.folio, r.fecha_renta, r.subtotal, r.total,
       TRIM(c.nombre || ' ' || c.ap_paterno || ' ' || c.ap_materno) AS cliente, c.telefono
FROM rentas r JOIN clientes c ON c.id = r.cliente_id
WHERE r.created_at >= $d AND r.created_at <= $h"
            + (userId.HasValue ? " AND r.created_by = $u" : "")
            + " ORDER BY CAST(r.folio AS INTEGER);";
        cmd.Parameters.AddWithValue("$d", desde.ToString("o"));
        cmd.Parameters.AddWithValue("$h", hasta.ToString("o"));
        if (userId.HasValue) cmd.Parameters.AddWithValue("$u", userId.Value);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            lista.Add(new RentaResumen
            {
                Folio = r.GetString(0),
                FechaRenta = DateTime.Parse(r.GetString(1), null, System.Globalization.DateTimeStyles.RoundtripKind),
                Cliente = r.GetString(4), Telefono = r.GetString(5),
                Saldo = Convert.ToDecimal(r.GetDouble(3))
            });
        return lista;
    }

    /// <summary>Gastos del turno ({userId}=null → todos).</summary>
    public List<Gasto> GastosDeTurno(long? userId, DateTime desde, DateTime hasta)
    {
        var lista = new List<Gasto>();
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        // Uses the same inclusive shift window and optional user filter as CorteDeTurno, ordered
        // by recording time.
        cmd.CommandText = "SELECT * FROM gastos WHERE created_at >= $d AND created_at <= $h"
            + (userId.HasValue ? " AND created_by = $u" : "") + " ORDER BY created_at;";
        cmd.Parameters.AddWithValue("$d", desde.ToString("o"));
        cmd.Parameters.AddWithValue("$h", hasta.ToString("o"));
        if (userId.HasValue) cmd.Parameters.AddWithValue("$u", userId.Value);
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

    /// <summary>
    /// Binds $u only when userId has a value, matching the filter text that CorteDeTurno appends.
    /// </summary>
    private static decimal ScalarTurno(SqliteConnection cn, string sql, long? userId, string d, string h)
    {
        using var c = cn.CreateCommand();
        c.CommandText = sql;
        c.Parameters.AddWithValue("$d", d);
        c.Parameters.AddWithValue("$h", h);
        if (userId.HasValue) c.Parameters.AddWithValue("$u", userId.Value);
        return Convert.ToDecimal(c.ExecuteScalar() ?? 0d);
    }
}
