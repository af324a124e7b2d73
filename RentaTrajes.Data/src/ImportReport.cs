/*
 * Tallies what an import wrote per category plus warnings, and builds the text summary shown to
 * the user.
 */
namespace RentaTrajes.Data;

public sealed class ImportReport
{
    public int Clientes { get; set; }
    public int Rentas { get; set; }
    public int Prendas { get; set; }
    public int Gastos { get; set; }
    public List<string> Avisos { get; } = new();
    public int Total => Clientes + Rentas + Prendas + Gastos;

    public string Resumen()
    {
        var partes = new List<string>();
        if (Clientes > 0) partes.Add($"Clientes: {Clientes}");
        if (Rentas > 0) partes.Add($"Rentas: {Rentas}");
        if (Prendas > 0) partes.Add($"Prendas al catálogo: {Prendas}");
        if (Gastos > 0) partes.Add($"Gastos: {Gastos}");
        // Lists only categories with a count above zero, one per line, and falls back to a single
        // message when all are zero.
        var s = partes.Count == 0 ? "No se importó nada." : string.Join("\n", partes);
        if (Avisos.Count > 0)
            s += $"\n\nAvisos ({Avisos.Count}):\n- " + string.Join("\n- ", Avisos.Take(12));
        return s;
    }
}
