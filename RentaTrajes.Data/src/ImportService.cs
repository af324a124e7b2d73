/*
 * Writes the clients, catalog items, rentals and expenses from an importer into the database,
 * after a backup. The report carries the reader's warnings and counts each record inserted.
 */
namespace RentaTrajes.Data;

/// <summary>
/// Guarda en la base lo leido por un importador. Antes de escribir hace un respaldo; solo agrega,
/// nunca borra.
/// </summary>
public sealed class ImportService
{
    private readonly Database _db;
    public ImportService(Database db) => _db = db;

    public ImportReport Importar(ImportData data, long userId)
    {
        _db.Backup();
        var rep = new ImportReport();
        rep.Avisos.AddRange(data.Avisos);

        // Clients go in one transaction, so a failure leaves none of them; the later sections run
        // outside it.
        using (var cn = _db.OpenConnection())
        using (var tx = cn.BeginTransaction())
        {
            foreach (var c in data.Clientes) { RentaRepository.InsertCliente(cn, c); rep.Clientes++; }
            tx.Commit();
        }

        var catalogo = new CatalogoRepository(_db);
        foreach (var p in data.Prendas)
        {
            // An item whose name is already in the catalog is skipped with a warning, not updated.
            if (catalogo.ExisteNombre(p.Nombre))
            {
                rep.Avisos.Add($"La prenda \"{p.Nombre}\" ya está en el catálogo, se omitió.");
                continue;
            }
            catalogo.Add(p.Nombre, p.Precio);
            rep.Prendas++;
        }

        var rentas = new RentaRepository(_db);
        foreach (var ri in data.Rentas)
        {
            var r = ri.Renta;
            if (string.IsNullOrWhiteSpace(r.Folio)) r.Folio = rentas.SiguienteFolio();
            r.CreatedBy = userId;
            // Total is what is still owed: a subtotal of 1000, a discount of 100 and 300 paid give
            // 600.
            r.Total = r.Subtotal - r.Descuento - ri.Pagado;
            rentas.CrearRenta(ri.Cliente, r, ri.Pagado);
            rep.Rentas++;
        }

        var gastos = new GastoRepository(_db);
        foreach (var g in data.Gastos) { gastos.Add(g.Fecha, g.Concepto, g.Monto, userId); rep.Gastos++; }
        return rep;
    }
}
