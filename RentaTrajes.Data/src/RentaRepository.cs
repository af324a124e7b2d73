/*
 * Data access for suit rentals on SQLite, covering folio numbering, creating, searching, editing,
 * paying off and cancelling rentals, and listing orders by their order status. Each public method
 * opens its own connection from the injected Database and disposes it before returning. Methods
 * that write more than one table run all their steps in one transaction. The private loaders share
 * the caller's open connection. Money is stored as REAL and read back as decimal; timestamps are
 * stored as round-trip ("o") text and parsed with RoundtripKind, so their Kind and offset survive
 * a save and reload.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace RentaTrajes.Data;

public sealed class RentaRepository
{
    /// <summary>
    /// Source of connections; the repository holds no connection of its own.
    /// </summary>
    private readonly Database _db;
    public RentaRepository(Database db) { _db = db; }

    // ---- folios ----
    public string SiguienteFolio()
    {
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        // Folios are text, so they are cast to integers before taking the maximum. With folios "7"
        // and "12" this gives 13, whereas a text MAX would pick "7" and give 8. On an empty table
        // MAX is NULL, COALESCE turns it into 0, and the first folio is "1".
        cmd.CommandText = "SELECT COALESCE(MAX(CAST(folio AS INTEGER)), 0) + 1 FROM rentas;";
        long next = (long)(cmd.ExecuteScalar() ?? 1L);
        return next.ToString();
    }

    // ---- crear renta completa (cliente + items + abono inicial) ----
    public long CrearRenta(Cliente cliente, Renta renta, decimal abonoInicial)
    {
        using var cn = _db.OpenConnection();
        // Every insert below runs inside this transaction. If any step throws before Commit,
        // disposing it uncommitted rolls back the client, rental, items and payment together.
        using var tx = cn.BeginTransaction();

        // A new client row is always inserted here, even if the same person already exists.
        long clienteId = InsertCliente(cn, cliente);
        renta.ClienteId = clienteId;

        using (var cmd = cn.CreateCommand())
        {
            // The trailing last_insert_rowid() makes ExecuteScalar return the new rental id. The
            // items and the payment need that id as their foreign key.
            cmd.CommandText = @"INSERT INTO rentas
  (folio, cliente_id, evento, fecha_registro, fecha_renta, fecha_entrega,
   subtotal, descuento, descuento_pct, total, estado, estado_pedido, created_by, created_at, updated_at)
VALUES
  ($folio, $cid, $ev, $freg, $fren, $fent, $sub, $desc, $descpct, $tot, $est, $ep, $by, $ca, $ua);
SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$folio", renta.Folio);
            cmd.Parameters.AddWithValue("$cid", clienteId);
            cmd.Parameters.AddWithValue("$ev", renta.Evento);
            cmd.Parameters.AddWithValue("$freg", renta.FechaRegistro.ToString("o"));
            cmd.Parameters.AddWithValue("$fren", renta.FechaRenta.ToString("o"));
            cmd.Parameters.AddWithValue("$fent", renta.FechaEntrega.ToString("o"));
            cmd.Parameters.AddWithValue("$sub", (double)renta.Subtotal);
            cmd.Parameters.AddWithValue("$desc", (double)renta.Descuento);
            cmd.Parameters.AddWithValue("$descpct", (double)renta.DescuentoPct);
            cmd.Parameters.AddWithValue("$tot", (double)renta.Total);
            cmd.Parameters.AddWithValue("$est", (int)renta.Estado);
            // New rentals always start in the Apartado order status, whatever renta.EstadoPedido
            // holds.
            cmd.Parameters.AddWithValue("$ep", EstadoPedido.Apartado.ToString());
            cmd.Parameters.AddWithValue("$by", renta.CreatedBy);
            cmd.Parameters.AddWithValue("$ca", renta.CreatedAt.ToString("o"));
            cmd.Parameters.AddWithValue("$ua", renta.UpdatedAt.ToString("o"));
            renta.Id = (long)(cmd.ExecuteScalar() ?? 0L);
        }

        foreach (var item in renta.Items)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"INSERT INTO renta_items (renta_id, cantidad, descripcion, importe)
VALUES ($rid, $qty, $desc, $imp);";
            cmd.Parameters.AddWithValue("$rid", renta.Id);
            cmd.Parameters.AddWithValue("$qty", item.Cantidad);
            cmd.Parameters.AddWithValue("$desc", item.Descripcion);
            cmd.Parameters.AddWithValue("$imp", (double)item.Importe);
            cmd.ExecuteNonQuery();
        }

        // A zero or negative initial payment writes no abonos row, so the rental starts with no
        // payments.
        if (abonoInicial > 0)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"INSERT INTO abonos (renta_id, fecha, monto, created_by, created_at)
VALUES ($rid, $f, $m, $by, $ca);";
            cmd.Parameters.AddWithValue("$rid", renta.Id);
            cmd.Parameters.AddWithValue("$f", DateTime.Now.ToString("o"));
            cmd.Parameters.AddWithValue("$m", (double)abonoInicial);
            cmd.Parameters.AddWithValue("$by", renta.CreatedBy);
            cmd.Parameters.AddWithValue("$ca", DateTime.Now.ToString("o"));
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
        return renta.Id;
    }

    // ---- buscar por folio ----
    public RentaDetalle? BuscarPorFolio(string folio)
    {
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        // newest row first (latest "version")
        cmd.CommandText = @"SELECT * FROM rentas WHERE folio = $f ORDER BY id DESC LIMIT 1;";
        cmd.Parameters.AddWithValue("$f", folio.Trim());
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;

        var renta = MapRenta(r);
        // The reader is closed before the client, item and payment queries run on the same
        // connection.
        r.Close();

        // A rental whose client row is missing still comes back, with an empty Cliente in place of
        // the client.
        var cliente = CargarCliente(cn, renta.ClienteId) ?? new Cliente();

        renta.Items = CargarItems(cn, renta.Id);
        renta.Abonos = CargarAbonos(cn, renta.Id);

        return new RentaDetalle { Renta = renta, Cliente = cliente };
    }

    // ---- buscar (filtro) ----
    public List<RentaResumen> Buscar(string texto)
    {
        var lista = new List<RentaResumen>();
        // A null or blank search returns an empty list without opening a connection.
        texto = (texto ?? "").Trim();
        if (texto.Length == 0) return lista;

        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        // One row per matching rental, newest first, capped at 100. Pagado sums the rental's
        // payments, or 0 when it has none. Name and phone matches use a substring LIKE.
        cmd.CommandText = @"SELECT r.folio, r.fecha_renta, r.subtotal,
       COALESCE((SELECT SUM(a.monto) FROM abonos a WHERE a.renta_id = r.id), 0) AS pagado,
       c.nombre, c.ap_paterno, c.ap_materno, c.telefono, r.descuento
FROM rentas r
JOIN clientes c ON c.id = r.cliente_id
WHERE r.folio = $exact
   OR ($bynum = 1 AND CAST(r.folio AS INTEGER) = $folionum)
   OR TRIM(c.nombre || ' ' || c.ap_paterno || ' ' || c.ap_materno) LIKE $like
   OR c.telefono LIKE $like
ORDER BY r.id DESC
LIMIT 100;";
        // IsDigit alone also accepts non-ASCII digits and strings too long for a long. TryParse
        // must succeed too, so the Parse on the next line cannot throw.
        bool isNumber = texto.All(char.IsDigit) && long.TryParse(texto, out _);
        long folioNum = isNumber ? long.Parse(texto) : 0L;
        cmd.Parameters.AddWithValue("$exact", texto);
        cmd.Parameters.AddWithValue("$bynum", isNumber ? 1 : 0);
        cmd.Parameters.AddWithValue("$folionum", folioNum);
        cmd.Parameters.AddWithValue("$like", $"%{texto}%");

        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            decimal sub = Convert.ToDecimal(r.GetDouble(2));
            decimal abn = Convert.ToDecimal(r.GetDouble(3));
            decimal desc = Convert.ToDecimal(r.GetDouble(8));
            var cliente = string.Join(' ', new[] { r.GetString(4), r.GetString(5), r.GetString(6) }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            lista.Add(new RentaResumen
            {
                Folio = r.GetString(0),
                FechaRenta = DateTime.Parse(r.GetString(1), null, DateTimeStyles.RoundtripKind),
                Cliente = cliente,
                Telefono = r.GetString(7),
                Saldo = sub - desc - abn
            });
        }
        return lista;
    }

    // ---- agregar abono ----
    public decimal RegistrarAbono(long rentaId, decimal monto, long userId)
    {
        using var cn = _db.OpenConnection();
        // The insert, the recomputation and the status update share one transaction. The returned
        // balance therefore already includes the new payment, and the rental row matches it.
        using var tx = cn.BeginTransaction();
        using (var cmd = cn.CreateCommand())
        {
            cmd.CommandText = @"INSERT INTO abonos (renta_id, fecha, monto, created_by, created_at)
VALUES ($rid, $f, $m, $by, $ca);";
            cmd.Parameters.AddWithValue("$rid", rentaId);
            cmd.Parameters.AddWithValue("$f", DateTime.Now.ToString("o"));
            cmd.Parameters.AddWithValue("$m", (double)monto);
            cmd.Parameters.AddWithValue("$by", userId);
            cmd.Parameters.AddWithValue("$ca", DateTime.Now.ToString("o"));
            cmd.ExecuteNonQuery();
        }

        decimal newSaldo;
        using (var cmd = cn.CreateCommand())
        {
            // The subquery runs after the insert above, so the sum includes the payment just
            // added.
            cmd.CommandText = @"SELECT subtotal - descuento - COALESCE((SELECT SUM(monto) FROM abonos WHERE renta_id = $rid), 0)
FROM rentas WHERE id = $rid;";
            cmd.Parameters.AddWithValue("$rid", rentaId);
            // If no rental has this id, the query returns no row, ExecuteScalar gives null, and
            // the fallback yields 0.
            newSaldo = Convert.ToDecimal(cmd.ExecuteScalar() ?? 0.0);
        }

        using (var cmd = cn.CreateCommand())
        {
            // The total column is overwritten with the outstanding balance, not the rental price.
            // Pedidos later reads it as the balance.
            cmd.CommandText = @"UPDATE rentas SET total = $t, estado = $e, updated_at = $u WHERE id = $rid;";
            cmd.Parameters.AddWithValue("$t", (double)newSaldo);
            // An overpayment makes the balance negative, which also counts as paid off. For
            // example, subtotal 500, discount 0 and payments 520 give -20, and estado becomes 1.
            cmd.Parameters.AddWithValue("$e", newSaldo <= 0 ? 1 : 0); // 0=Activa, 1=Liquidada
            cmd.Parameters.AddWithValue("$u", DateTime.Now.ToString("o"));
            cmd.Parameters.AddWithValue("$rid", rentaId);
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
        return newSaldo;
    }

    // ---- helpers ----
    private static Cliente? CargarCliente(SqliteConnection cn, long id)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT * FROM clientes WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        // Columns are looked up by name, so the SELECT * column order does not matter.
        return new Cliente
        {
            Id = r.GetInt64(r.GetOrdinal("id")),
            Nombre = r.GetString(r.GetOrdinal("nombre")),
            ApellidoPaterno = r.GetString(r.GetOrdinal("ap_paterno")),
            ApellidoMaterno = r.GetString(r.GetOrdinal("ap_materno")),
            Telefono = r.GetString(r.GetOrdinal("telefono")),
            Telefono2 = r.GetString(r.GetOrdinal("telefono2")),
            Direccion = r.GetString(r.GetOrdinal("direccion")),
            Colonia = r.GetString(r.GetOrdinal("colonia")),
        };
    }

    private static List<RentaItem> CargarItems(SqliteConnection cn, long rentaId)
    {
        var list = new List<RentaItem>();
        using var cmd = cn.CreateCommand();
        // Ordering by id keeps items in insertion order. Note that ActualizarRenta deletes and
        // reinserts items, which gives them new ids.
        cmd.CommandText = "SELECT * FROM renta_items WHERE renta_id = $rid ORDER BY id;";
        cmd.Parameters.AddWithValue("$rid", rentaId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new RentaItem
            {
                Id = r.GetInt64(r.GetOrdinal("id")),
                RentaId = rentaId,
                Cantidad = r.GetInt32(r.GetOrdinal("cantidad")),
                Descripcion = r.GetString(r.GetOrdinal("descripcion")),
                Importe = Convert.ToDecimal(r.GetDouble(r.GetOrdinal("importe"))),
            });
        }
        return list;
    }

    private static List<Abono> CargarAbonos(SqliteConnection cn, long rentaId)
    {
        var list = new List<Abono>();
        using var cmd = cn.CreateCommand();
        // Payments are ordered by their stored round-trip text, which sorts the same as time order
        // when the entries share an offset.
        cmd.CommandText = "SELECT * FROM abonos WHERE renta_id = $rid ORDER BY fecha;";
        cmd.Parameters.AddWithValue("$rid", rentaId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new Abono
            {
                Id = r.GetInt64(r.GetOrdinal("id")),
                RentaId = rentaId,
                Fecha = DateTime.Parse(r.GetString(r.GetOrdinal("fecha")), null, DateTimeStyles.RoundtripKind),
                Monto = Convert.ToDecimal(r.GetDouble(r.GetOrdinal("monto"))),
                CreatedBy = r.GetInt64(r.GetOrdinal("created_by")),
            });
        }
        return list;
    }

    /// <summary>
    /// Builds a Renta from the reader's current row, so the caller must have called Read first.
    /// CreatedAt and UpdatedAt are not read from the row.
    /// </summary>
    private static Renta MapRenta(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")),
        Folio = r.GetString(r.GetOrdinal("folio")),
        ClienteId = r.GetInt64(r.GetOrdinal("cliente_id")),
        Evento = r.GetString(r.GetOrdinal("evento")),
        FechaRegistro = DateTime.Parse(r.GetString(r.GetOrdinal("fecha_registro")), null, DateTimeStyles.RoundtripKind),
        FechaRenta = DateTime.Parse(r.GetString(r.GetOrdinal("fecha_renta")), null, DateTimeStyles.RoundtripKind),
        FechaEntrega = DateTime.Parse(r.GetString(r.GetOrdinal("fecha_entrega")), null, DateTimeStyles.RoundtripKind),
        Subtotal = Convert.ToDecimal(r.GetDouble(r.GetOrdinal("subtotal"))),
        Descuento = Convert.ToDecimal(r.GetDouble(r.GetOrdinal("descuento"))),
        DescuentoPct = Convert.ToDecimal(r.GetDouble(r.GetOrdinal("descuento_pct"))),
        Total = Convert.ToDecimal(r.GetDouble(r.GetOrdinal("total"))),
        Estado = (EstadoRenta)r.GetInt32(r.GetOrdinal("estado")),
        EstadoPedido = EstadosPedido.Parse(r.GetString(r.GetOrdinal("estado_pedido"))),
        CreatedBy = r.GetInt64(r.GetOrdinal("created_by")),
    };

    /// <summary>
    /// Rewrites the client, the rental's editable fields and the full item list in one transaction.
    /// The folio, registration date, creator, estado and order status are left unchanged.
    /// </summary>
    public void ActualizarRenta(long rentaId, Cliente cliente, Renta renta, decimal pagado)
    {
        using var cn = _db.OpenConnection();
        using var tx = cn.BeginTransaction();

        using (var cmd = cn.CreateCommand())
        {
            cmd.CommandText = @"UPDATE clientes SET
  nombre=$n, ap_paterno=$ap, ap_materno=$am, telefono=$tel, telefono2=$tel2,
  direccion=$dir, colonia=$col
WHERE id=$id;";
            cmd.Parameters.AddWithValue("$n", cliente.Nombre);
            cmd.Parameters.AddWithValue("$ap", cliente.ApellidoPaterno);
            cmd.Parameters.AddWithValue("$am", cliente.ApellidoMaterno);
            cmd.Parameters.AddWithValue("$tel", cliente.Telefono);
            cmd.Parameters.AddWithValue("$tel2", cliente.Telefono2);
            cmd.Parameters.AddWithValue("$dir", cliente.Direccion);
            cmd.Parameters.AddWithValue("$col", cliente.Colonia);
            // The client row is chosen by cliente.Id, not through the rental. The caller must pass
            // the client that belongs to rentaId.
            cmd.Parameters.AddWithValue("$id", cliente.Id);
            cmd.ExecuteNonQuery();
        }

        using (var cmd = cn.CreateCommand())
        {
            cmd.CommandText = @"UPDATE rentas SET
  evento=$ev, fecha_renta=$fren, fecha_entrega=$fent,
  subtotal=$sub, descuento=$desc, descuento_pct=$descpct, total=$tot, updated_at=$ua
WHERE id=$id;";
            cmd.Parameters.AddWithValue("$ev", renta.Evento);
            cmd.Parameters.AddWithValue("$fren", renta.FechaRenta.ToString("o"));
            cmd.Parameters.AddWithValue("$fent", renta.FechaEntrega.ToString("o"));
            cmd.Parameters.AddWithValue("$sub", (double)renta.Subtotal);
            cmd.Parameters.AddWithValue("$desc", (double)renta.Descuento);
            cmd.Parameters.AddWithValue("$descpct", (double)renta.DescuentoPct);
            // The total is stored as the outstanding balance, using the paid amount the caller
            // supplies. For example, subtotal 1200, discount 200 and 400 paid store 600.
            cmd.Parameters.AddWithValue("$tot", (double)(renta.Subtotal - renta.Descuento - pagado));
            cmd.Parameters.AddWithValue("$ua", DateTime.Now.ToString("o"));
            cmd.Parameters.AddWithValue("$id", rentaId);
            cmd.ExecuteNonQuery();
        }

        // replace all items
        using (var cmd = cn.CreateCommand())
        {
            // Items are replaced wholesale, deleted and then reinserted, instead of matched one by
            // one. An empty renta.Items leaves the rental with no items.
            cmd.CommandText = "DELETE FROM renta_items WHERE renta_id=$id;";
            cmd.Parameters.AddWithValue("$id", rentaId);
            cmd.ExecuteNonQuery();
        }
        foreach (var item in renta.Items)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"INSERT INTO renta_items (renta_id, cantidad, descripcion, importe)
VALUES ($rid, $qty, $desc, $imp);";
            cmd.Parameters.AddWithValue("$rid", rentaId);
            cmd.Parameters.AddWithValue("$qty", item.Cantidad);
            cmd.Parameters.AddWithValue("$desc", item.Descripcion);
            cmd.Parameters.AddWithValue("$imp", (double)item.Importe);
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>
    /// Only the status and timestamp change. Items and payments stay, and Pedidos hides cancelled
    /// rentals from then on.
    /// </summary>
    public void Cancelar(long rentaId)
    {
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "UPDATE rentas SET estado=$e, updated_at=$u WHERE id=$id;";
        cmd.Parameters.AddWithValue("$e", (int)EstadoRenta.Cancelada);
        cmd.Parameters.AddWithValue("$u", DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("$id", rentaId);
        cmd.ExecuteNonQuery();
    }

    // ---- pedidos ----
    public void ActualizarEstadoPedido(long rentaId, EstadoPedido estado)
    {
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "UPDATE rentas SET estado_pedido=$ep, updated_at=$u WHERE id=$id;";
        // Stored as the enum name, the same text form CrearRenta writes and Pedidos filters on.
        cmd.Parameters.AddWithValue("$ep", estado.ToString());
        cmd.Parameters.AddWithValue("$u", DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("$id", rentaId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Lists non-cancelled rentals joined to their clients. The WHERE clause is built only from
    /// fixed fragments, and each filter value is bound as a parameter. A null filter lists every
    /// non-cancelled rental.
    /// </summary>
    public List<Pedido> Pedidos(PedidoFiltro? filtro = null)
    {
        filtro ??= new PedidoFiltro();
        var lista = new List<Pedido>();

        var where = new System.Text.StringBuilder("r.estado <> $cancelada");
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        cmd.Parameters.AddWithValue("$cancelada", (int)EstadoRenta.Cancelada);

        if (filtro.Estatus is { } est)
        {
            where.Append(" AND r.estado_pedido = $ep");
            cmd.Parameters.AddWithValue("$ep", est.ToString());
        }
        // The date filters compare the first 10 characters of the stored round-trip text,
        // "yyyy-MM-dd", as plain strings. Both bounds are inclusive and cover every time of day on
        // the boundary date. For example, an EventoHasta of a given day still matches an event at
        // 23:00 that day.
        if (filtro.EventoDesde is { } ed)
        {
            where.Append(" AND substr(r.fecha_renta, 1, 10) >= $ed");
            cmd.Parameters.AddWithValue("$ed", ed.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        }
        if (filtro.EventoHasta is { } eh)
        {
            where.Append(" AND substr(r.fecha_renta, 1, 10) <= $eh");
            cmd.Parameters.AddWithValue("$eh", eh.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        }
        if (filtro.DevolucionDesde is { } dd)
        {
            where.Append(" AND substr(r.fecha_entrega, 1, 10) >= $dd");
            cmd.Parameters.AddWithValue("$dd", dd.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        }
        if (filtro.DevolucionHasta is { } dh)
        {
            where.Append(" AND substr(r.fecha_entrega, 1, 10) <= $dh");
            cmd.Parameters.AddWithValue("$dh", dh.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        }
        // This relies on total holding the outstanding balance, as the write paths for updates and
        // payments store it.
        if (filtro.SoloConSaldo)
        {
            where.Append(" AND r.total > 0");
        }
        if (filtro.ExcluirDevueltos)
        {
            where.Append(" AND r.estado_pedido <> $devuelto");
            cmd.Parameters.AddWithValue("$devuelto", EstadoPedido.Devuelto.ToString());
        }

        cmd.CommandText = $@"SELECT r.id, r.folio,
       TRIM(c.nombre || ' ' || c.ap_paterno || ' ' || c.ap_materno) AS cliente,
       COALESCE((SELECT GROUP_CONCAT(descripcion, ', ') FROM renta_items WHERE renta_id = r.id), '') AS prendas,
       r.estado_pedido, r.total AS saldo, r.fecha_renta, r.fecha_entrega
FROM rentas r JOIN clientes c ON c.id = r.cliente_id
WHERE {where}
ORDER BY r.created_at DESC, CAST(r.folio AS INTEGER) DESC;";

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            lista.Add(new Pedido
            {
                Id = reader.GetInt64(0),
                Folio = reader.GetString(1),
                Cliente = reader.GetString(2),
                Prendas = reader.GetString(3),
                Estatus = EstadosPedido.Parse(reader.GetString(4)),
                Saldo = Convert.ToDecimal(reader.GetDouble(5)),
                Evento = DateTime.Parse(reader.GetString(6), null, System.Globalization.DateTimeStyles.RoundtripKind),
                Devolucion = DateTime.Parse(reader.GetString(7), null, System.Globalization.DateTimeStyles.RoundtripKind),
            });
        }
        return lista;
    }

    /// <summary>
    /// Always inserts a new client and returns its rowid. It runs on the caller's connection, so it
    /// joins any transaction the caller has open.
    /// </summary>
    internal static long InsertCliente(SqliteConnection cn, Cliente c)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"INSERT INTO clientes
  (nombre, ap_paterno, ap_materno, telefono, telefono2, direccion, colonia, created_at)
VALUES ($n, $ap, $am, $tel, $tel2, $dir, $col, $ca);
SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n", c.Nombre);
        cmd.Parameters.AddWithValue("$ap", c.ApellidoPaterno);
        cmd.Parameters.AddWithValue("$am", c.ApellidoMaterno);
        cmd.Parameters.AddWithValue("$tel", c.Telefono);
        cmd.Parameters.AddWithValue("$tel2", c.Telefono2);
        cmd.Parameters.AddWithValue("$dir", c.Direccion);
        cmd.Parameters.AddWithValue("$col", c.Colonia);
        cmd.Parameters.AddWithValue("$ca", c.CreatedAt.ToString("o"));
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }
}

/// <summary>
/// One search hit as returned by Buscar. Saldo is computed there from subtotal, discount and
/// payments, not read from the total column.
/// </summary>
public sealed class RentaResumen
{
    public string Folio { get; init; } = "";
    public DateTime FechaRenta { get; init; }
    public decimal Saldo { get; init; }
    public string Cliente { get; init; } = "";
    public string Telefono { get; init; } = "";
}
