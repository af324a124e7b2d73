/*
 * Builds plain-text receipts and reports for a fixed-width printer: rental tickets in client or
 * store copy, payment receipts, period and shift cash cuts, accounts receivable and a preparation
 * checklist. Each public builder first resolves the width, falling back to ShopInfo.AnchoTicket
 * when it is zero or negative, then writes the shared shop header and appends lines to a
 * StringBuilder. Layout rests on private helpers: Center and Row pad to the width, Sep draws a
 * dash rule or an empty line, Parrafo wraps by words and Wrap cuts by characters. Shop details and
 * print toggles are read from the static ShopInfo settings each time a ticket is built.
 */
using System.Text;

namespace RentaTrajes.Data;

/// <summary>Construye el comprobante de texto con el ancho de columnas indicado
/// o, si no se indica, con el guardado en las opciones de la tienda.</summary>
public static class TicketBuilder
{
    // 0 = usar el ancho guardado en las opciones de la tienda
    public const int AnchoDefault = 0;

    public static string Renta(Renta r, Cliente c, decimal abono, TicketCopia copia, int ancho = AnchoDefault)
    {
        // AnchoDefault (0), the default argument, or any negative width falls back to the width
        // saved in the shop settings.
        if (ancho <= 0) ancho = ShopInfo.AnchoTicket;
        var sb = new StringBuilder();
        Encabezado(sb, ancho);
        // The same rental data yields both copies; the copy only changes this banner and the
        // closing block after the totals.
        sb.AppendLine(Center(copia == TicketCopia.Cliente ? "-- COPIA CLIENTE --" : "-- COPIA TIENDA --", ancho));
        sb.AppendLine(Sep(ancho));
        sb.AppendLine($"FOLIO: {r.Folio}");
        sb.AppendLine($"Registro:   {r.FechaRegistro:dd/MM/yyyy HH:mm}");
        sb.AppendLine($"Evento:     {r.FechaRenta:dd/MM/yyyy}");
        sb.AppendLine($"Devolucion: {r.FechaEntrega:dd/MM/yyyy}");
        sb.AppendLine(Sep(ancho));
        sb.AppendLine("CLIENTE:");
        sb.AppendLine("  " + c.NombreCompleto);
        if (!string.IsNullOrWhiteSpace(c.Telefono)) sb.AppendLine("  Tel: " + c.Telefono);
        if (!string.IsNullOrWhiteSpace(c.Direccion)) foreach (var l in Wrap("  Dir: " + c.Direccion, ancho)) sb.AppendLine(l);
        if (!string.IsNullOrWhiteSpace(c.Colonia)) sb.AppendLine("  Col: " + c.Colonia);
        if (!string.IsNullOrWhiteSpace(r.Evento)) sb.AppendLine("  Evento: " + r.Evento);
        sb.AppendLine(Sep(ancho));
        // 16 is the length of "CANT DESCRIPCION" and 8 leaves room for "IMPORTE" plus one space;
        // at width 32 this gives 8 spaces and a 31-character header, and at least one space is
        // kept on narrow widths.
        sb.AppendLine("CANT DESCRIPCION" + new string(' ', Math.Max(1, ancho - 16 - 8)) + "IMPORTE");
        foreach (var it in r.Items)
        {
            // PadRight only pads, so the quantity column is four characters wide only while the
            // quantity has at most four digits.
            var qty = it.Cantidad.ToString().PadRight(4);
            var imp = Money(it.Importe);
            // The description gets what remains after the 4-character quantity, the amount and one
            // space; at width 32 with "$1500" (5 characters) that is 32 - 4 - 5 - 1 = 22. If it
            // comes out zero or negative, Wrap returns the whole description as one line.
            int descW = ancho - 4 - imp.Length - 1;
            // Wrap always yields at least one line, an empty string for an empty description, so
            // lines[0] exists.
            var lines = Wrap(it.Descripcion, descW).ToList();
            // Padding the first chunk to descW lines the amount up on the right; continuation
            // lines are indented four spaces under the description.
            sb.AppendLine(qty + lines[0].PadRight(descW) + " " + imp);
            for (int i = 1; i < lines.Count; i++)
                sb.AppendLine(new string(' ', 4) + lines[i]);
        }
        sb.AppendLine(Sep(ancho));
        sb.AppendLine(Row("Subtotal:", Money(r.Subtotal), ancho));
        // Discount lines appear only for a positive discount. With Subtotal 2000, Descuento 200
        // and DescuentoPct 10 the label reads "Descuento (10%):", then -$200 and Total $1800; the
        // SALDO line below prints r.Total as stored.
        if (r.Descuento > 0)
        {
            string etiqueta = r.DescuentoPct > 0 ? $"Descuento ({r.DescuentoPct:0.##}%):" : "Descuento:";
            sb.AppendLine(Row(etiqueta, "-" + Money(r.Descuento), ancho));
            sb.AppendLine(Row("Total:", Money(r.Subtotal - r.Descuento), ancho));
        }
        // The abono shown is the amount passed in, not a sum of r.Abonos, and it is printed even
        // when zero.
        sb.AppendLine(Row("Abono:", "-" + Money(abono), ancho));
        sb.AppendLine(Row("SALDO:", Money(r.Total), ancho));
        sb.AppendLine();
        // The store copy ends with the optional ID notice, the ShopInfo.Pagare text wrapped by
        // words and an optional signature line; the client copy ends with the centered
        // ShopInfo.PieRecibo footer.
        if (copia == TicketCopia.Tienda)
        {
            if (ShopInfo.Resguardo) sb.AppendLine("IDENTIFICACION OFICIAL EN RESGUARDO");
            sb.AppendLine(Sep(ancho));
            foreach (var l in Parrafo(ShopInfo.Pagare, ancho)) sb.AppendLine(l);
            if (ShopInfo.Firma)
            {
                sb.AppendLine();
                sb.AppendLine(Center("_________________________", ancho));
                sb.AppendLine(Center("FIRMA DEL CLIENTE", ancho));
            }
        }
        else
        {
            // Each footer line is word-wrapped before centering, so Center truncates only a single
            // word wider than the ticket.
            foreach (var l in Parrafo(ShopInfo.PieRecibo, ancho)) sb.AppendLine(Center(l, ancho));
        }
        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>
    /// Prints the amounts given by the caller as they are; it neither subtracts monto from the
    /// rental balance nor compares saldoNuevo with r.Total.
    /// </summary>
    public static string Abono(Renta r, Cliente c, decimal monto, decimal saldoNuevo, TicketCopia copia, int ancho = AnchoDefault)
    {
        if (ancho <= 0) ancho = ShopInfo.AnchoTicket;
        var sb = new StringBuilder();
        Encabezado(sb, ancho);
        sb.AppendLine(Center(copia == TicketCopia.Cliente ? "-- COPIA CLIENTE --" : "-- COPIA TIENDA --", ancho));
        sb.AppendLine(Center("COMPROBANTE DE ABONO", ancho));
        sb.AppendLine(Sep(ancho));
        sb.AppendLine($"FOLIO: {r.Folio}");
        // The receipt date is the moment of printing, not a date stored with the payment.
        sb.AppendLine($"Fecha: {DateTime.Now:dd/MM/yyyy HH:mm}");
        sb.AppendLine("CLIENTE: " + c.NombreCompleto);
        sb.AppendLine(Sep(ancho));
        sb.AppendLine(Row("Abono:", Money(monto), ancho));
        sb.AppendLine(Row("Saldo restante:", Money(saldoNuevo), ancho));
        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>
    /// All totals come precomputed in c; the rental and expense lists are itemized but not summed
    /// here, and c.Neto is printed twice, in the summary and at the end.
    /// </summary>
    public static string Corte(Corte c, IEnumerable<RentaResumen> rentas, IEnumerable<Gasto> gastos, string usuario, int ancho = AnchoDefault)
    {
        if (ancho <= 0) ancho = ShopInfo.AnchoTicket;
        var sb = new StringBuilder();
        Encabezado(sb, ancho);
        sb.AppendLine(Center("CORTE DE CAJA", ancho));
        sb.AppendLine(Sep(ancho));
        sb.AppendLine($"Del:  {c.Desde:dd/MM/yyyy}");
        sb.AppendLine($"Al:   {c.Hasta:dd/MM/yyyy}");
        sb.AppendLine($"Impreso: {DateTime.Now:dd/MM/yyyy HH:mm}");
        if (!string.IsNullOrWhiteSpace(usuario)) sb.AppendLine($"Cajero:  {usuario}");
        sb.AppendLine(Sep(ancho));
        sb.AppendLine(Row("Rentas nuevas:", c.RentasNuevas.ToString(), ancho));
        sb.AppendLine(Row("Valor rentado:", Money(c.ValorRentado), ancho));
        sb.AppendLine(Row("Ingresos (abonos):", Money(c.Ingresos), ancho));
        sb.AppendLine(Row("Pendiente (activas):", Money(c.PendientePeriodo), ancho));
        sb.AppendLine(Row("Gastos:", "-" + Money(c.Gastos), ancho));
        sb.AppendLine(Row("NETO:", Money(c.Neto), ancho));
        sb.AppendLine(Sep(ancho));
        // Materializing once lets the heading count and the loop use the same items without
        // enumerating the source twice.
        var listaRentas = rentas.ToList();
        sb.AppendLine($"FOLIOS DEL PERIODO ({listaRentas.Count}):");
        foreach (var x in listaRentas)
        {
            var izq = $"{x.Folio} {x.FechaRenta:dd/MM}";
            var der = "saldo " + Money(x.Saldo);
            sb.AppendLine(Row(izq, der, ancho));
            // Client names are cut by characters, not words, so a long name can break mid-word.
            foreach (var l in Wrap("  " + x.Cliente, ancho)) sb.AppendLine(l);
        }
        sb.AppendLine(Sep(ancho));
        var listaGastos = gastos.ToList();
        sb.AppendLine($"GASTOS ({listaGastos.Count}):");
        foreach (var g in listaGastos)
            sb.AppendLine(Row($"{g.Fecha:dd/MM} {g.Concepto}", Money(g.Monto), ancho));
        sb.AppendLine(Sep(ancho));
        sb.AppendLine(Row("TOTAL NETO:", Money(c.Neto), ancho));
        sb.AppendLine();
        return sb.ToString();
    }

    public static string CuentasPorCobrar(IEnumerable<CuentaPorCobrar> cuentas, int ancho = AnchoDefault)
    {
        if (ancho <= 0) ancho = ShopInfo.AnchoTicket;
        var sb = new StringBuilder();
        Encabezado(sb, ancho);
        sb.AppendLine(Center("CUENTAS POR COBRAR", ancho));
        sb.AppendLine(Sep(ancho));
        sb.AppendLine($"Impreso: {DateTime.Now:dd/MM/yyyy HH:mm}");
        sb.AppendLine(Sep(ancho));
        var lista = cuentas.ToList();
        // Unlike Corte, the total is summed here from the listed balances, so it always equals the
        // sum of the printed rows.
        decimal total = 0;
        sb.AppendLine($"ACTIVAS CON SALDO ({lista.Count}):");
        foreach (var c in lista)
        {
            total += c.Saldo;
            var izq = $"{c.Folio} dev {c.FechaEntrega:dd/MM}";
            var der = "saldo " + Money(c.Saldo);
            sb.AppendLine(Row(izq, der, ancho));
            foreach (var l in Wrap("  " + c.Cliente, ancho)) sb.AppendLine(l);
            if (!string.IsNullOrWhiteSpace(c.Telefono)) sb.AppendLine("  Tel: " + c.Telefono);
        }
        sb.AppendLine(Sep(ancho));
        sb.AppendLine(Row("TOTAL POR COBRAR:", Money(total), ancho));
        sb.AppendLine();
        return sb.ToString();
    }

    public static string ListaPreparacion(IEnumerable<Pedido> pedidos, string filtro, int ancho = AnchoDefault)
    {
        if (ancho <= 0) ancho = ShopInfo.AnchoTicket;
        var sb = new StringBuilder();
        Encabezado(sb, ancho);
        sb.AppendLine(Center("LISTA DE PREPARACION", ancho));
        sb.AppendLine(Sep(ancho));
        sb.AppendLine($"Impreso: {DateTime.Now:dd/MM/yyyy HH:mm}");
        foreach (var l in Wrap("Filtro: " + (string.IsNullOrWhiteSpace(filtro) ? "Todos" : filtro), ancho))
            sb.AppendLine(l);
        sb.AppendLine(Sep(ancho));
        var lista = pedidos.ToList();
        sb.AppendLine($"PEDIDOS ({lista.Count}):");
        sb.AppendLine();
        foreach (var p in lista)
        {
            // Orders with an overdue return get a (!) after the return date.
            var venc = p.DevolucionVencida ? " (!)" : "";
            // The [ ] leaves a box to tick by hand on paper.
            foreach (var l in Wrap("[ ] " + p.Folio + "  " + p.Cliente, ancho)) sb.AppendLine(l);
            if (!string.IsNullOrWhiteSpace(p.Prendas))
                foreach (var l in Wrap("  " + p.Prendas, ancho)) sb.AppendLine(l);
            foreach (var l in Wrap("  Estatus: " + p.EstatusTexto + "   " + p.PagoTexto, ancho)) sb.AppendLine(l);
            foreach (var l in Wrap($"  Evento {p.Evento:dd/MM}   Devol {p.Devolucion:dd/MM}{venc}", ancho)) sb.AppendLine(l);
            sb.AppendLine();
        }
        sb.AppendLine(Sep(ancho));
        foreach (var l in Parrafo("NOTA: Marca el avance aqui y actualizalo en el sistema (Pedidos) al terminar.", ancho)) sb.AppendLine(l);
        sb.AppendLine();
        return sb.ToString();
    }

    public static string CorteTurno(CorteTurno c, IEnumerable<RentaResumen> rentas, IEnumerable<Gasto> gastos, int ancho = AnchoDefault)
    {
        if (ancho <= 0) ancho = ShopInfo.AnchoTicket;
        var sb = new StringBuilder();
        Encabezado(sb, ancho);
        sb.AppendLine(Center("CORTE DE TURNO", ancho));
        sb.AppendLine(Sep(ancho));
        // Desde supplies only the session start time and Hasta both the date and the cut time, so
        // a shift that crosses midnight shows only the ending date.
        sb.AppendLine($"Fecha:   {c.Hasta:dd/MM/yyyy}");
        sb.AppendLine($"Inicio de sesion: {c.Desde:HH:mm}");
        sb.AppendLine($"Hora de corte:    {c.Hasta:HH:mm}");
        sb.AppendLine($"Trabajador: {c.Usuario}");
        sb.AppendLine(Sep(ancho));
        sb.AppendLine(Row("Rentas nuevas:", c.RentasNuevas.ToString(), ancho));
        sb.AppendLine(Row("Abonos cobrados:", Money(c.Abonos), ancho));
        sb.AppendLine(Row("Gastos:", "-" + Money(c.Gastos), ancho));
        sb.AppendLine(Row("EFECTIVO NETO:", Money(c.Neto), ancho));
        sb.AppendLine(Sep(ancho));
        var listaRentas = rentas.ToList();
        sb.AppendLine($"FOLIOS DEL TURNO ({listaRentas.Count}):");
        foreach (var x in listaRentas)
        {
            var izq = $"{x.Folio} {x.FechaRenta:dd/MM}";
            var der = "saldo " + Money(x.Saldo);
            sb.AppendLine(Row(izq, der, ancho));
            foreach (var l in Wrap("  " + x.Cliente, ancho)) sb.AppendLine(l);
        }
        sb.AppendLine(Sep(ancho));
        var listaGastos = gastos.ToList();
        // Unlike Corte, the expense section is left out entirely when there are no expenses.
        if (listaGastos.Count > 0)
        {
            sb.AppendLine($"GASTOS ({listaGastos.Count}):");
            foreach (var g in listaGastos)
                sb.AppendLine(Row($"{g.Fecha:dd/MM} {g.Concepto}", Money(g.Monto), ancho));
            sb.AppendLine(Sep(ancho));
        }
        sb.AppendLine(Row("EFECTIVO NETO:", Money(c.Neto), ancho));
        foreach (var l in Parrafo("Reporte de lectura, no cierra caja.", ancho)) sb.AppendLine(Center(l, ancho));
        sb.AppendLine();
        return sb.ToString();
    }

    private static void Encabezado(StringBuilder sb, int ancho)
    {
        // Blank settings are skipped so unused fields leave no empty lines; the RFC and phone are
        // checked before adding their prefix, because the prefixed text would never be blank.
        void ln(string s) { if (!string.IsNullOrWhiteSpace(s)) sb.AppendLine(Center(s, ancho)); }

        ln(ShopInfo.Nombre);
        ln(ShopInfo.Giro);
        ln(ShopInfo.Propietario);
        if (!string.IsNullOrWhiteSpace(ShopInfo.Rfc)) ln("RFC: " + ShopInfo.Rfc);
        ln(ShopInfo.Direccion);
        ln(ShopInfo.Ciudad);
        if (!string.IsNullOrWhiteSpace(ShopInfo.Telefono)) ln("Tel: " + ShopInfo.Telefono);
        sb.AppendLine(Sep(ancho));
    }

    /// <summary>
    /// Rounds to whole units with no thousands separator: 1499.6 prints $1500 and a negative value
    /// prints as $-50.
    /// </summary>
    private static string Money(decimal v) => "$" + v.ToString("0");

    /// <summary>
    /// With separators off, each rule becomes an empty line instead of disappearing, so the
    /// vertical spacing stays the same.
    /// </summary>
    private static string Sep(int ancho) => ShopInfo.Separadores ? new string('-', ancho) : "";

    private static string Center(string s, int ancho)
    {
        // Text as wide as the ticket or wider is cut to the width; shorter text gets only left
        // padding, rounded down, so 7 characters at width 32 get (32 - 7) / 2 = 12 spaces.
        if (s.Length >= ancho) return s[..ancho];
        int pad = (ancho - s.Length) / 2;
        return new string(' ', pad) + s;
    }

    private static string Row(string left, string right, int ancho)
    {
        // Pushes the two parts to opposite edges: "Abono:" (6) and "-$200" (5) at width 32 get 21
        // spaces. When they don't fit, one space separates them and the line runs past the width.
        int gap = Math.Max(1, ancho - left.Length - right.Length);
        return left + new string(' ', gap) + right;
    }

    // Divide en líneas respetando los saltos manuales; cada línea se parte a lo ancho.
    private static IEnumerable<string> Parrafo(string? texto, int ancho)
    {
        // Windows line endings are normalized so each manual line break in the settings text is
        // kept; a null or empty text yields one empty line.
        foreach (var bruto in (texto ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            if (bruto.Length == 0) { yield return ""; continue; }
            // Se corta por PALABRAS; una palabra mayor al ancho se deja sola en su línea.
            var linea = new StringBuilder();
            // Consecutive spaces produce empty words, which are appended as extra spaces while the
            // line still fits.
            foreach (var palabra in bruto.Split(' '))
            {
                if (linea.Length == 0) linea.Append(palabra);
                else if (linea.Length + 1 + palabra.Length <= ancho) linea.Append(' ').Append(palabra);
                else { yield return linea.ToString(); linea.Clear(); linea.Append(palabra); }
            }
            if (linea.Length > 0) yield return linea.ToString();
        }
    }

    private static IEnumerable<string> Wrap(string? s, int ancho)
    {
        s ??= "";
        // A non-positive width returns the text whole, which also keeps the loop below from
        // stepping by zero.
        if (ancho <= 0) { yield return s; yield break; }
        if (s.Length == 0) { yield return ""; yield break; }
        // Cuts fixed-width chunks with no regard for words: 70 characters at width 32 give lines
        // of 32, 32 and 6.
        for (int i = 0; i < s.Length; i += ancho)
            yield return s.Substring(i, Math.Min(ancho, s.Length - i));
    }
}
