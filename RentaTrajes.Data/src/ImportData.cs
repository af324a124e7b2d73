/*
 * Holds records parsed from an import source before anything is written: clients, rentals with the
 * amount already paid, catalog items, expenses and warnings about skipped input.
 */
namespace RentaTrajes.Data;

public sealed class RentaImportada
{
    public Cliente Cliente { get; set; } = new();
    public Renta Renta { get; set; } = new();
    /// <summary>Pago que ya traia en la fuente.</summary>
    public decimal Pagado { get; set; }
}

public sealed class ImportData
{
    public List<Cliente> Clientes { get; } = new();
    public List<RentaImportada> Rentas { get; } = new();
    public List<PrendaCatalogo> Prendas { get; } = new();
    public List<Gasto> Gastos { get; } = new();
    public List<string> Avisos { get; } = new();
    /// <summary>
    /// Counts records only; warnings are not included.
    /// </summary>
    public int Total => Clientes.Count + Rentas.Count + Prendas.Count + Gastos.Count;
}
