using System.Text;
using System.Drawing;
using System.Drawing.Printing;

namespace RentaTrajes.App.Printing;

/// <summary>Imprime un ticket de texto en una impresora térmica de recibos.</summary>
public static class TicketPrinter
{
    // Márgenes de página, en centésimas de pulgada:
    //  - superior: separa el texto del borde superior del papel.
    //  - laterales: el área imprimible de las impresoras de tickets es menor
    //    que el ancho del papel; sin margen lateral se recorta cada línea.
    private const float MargenSuperior = 8; // centésimas de pulgada
    private const float InsetLateral = 8;   // centésimas de pulgada de cada lado

    /// <summary>Nombres de las impresoras instaladas en el sistema.</summary>
    public static IEnumerable<string> Impresoras()
    {
        foreach (string p in PrinterSettings.InstalledPrinters)
        {
            yield return p;
        }
    }

    /// <summary>Impresora predeterminada del sistema (null si no hay ninguna válida).</summary>
    public static string? Predeterminada()
    {
        var s = new PrinterSettings();
        return s.IsValid ? s.PrinterName : null;
    }

    /// <summary>
    /// Imprime el texto. Si <paramref name="impresora"/> es null se usa la guardada en
    /// Ajustes (vacía = predeterminada del sistema).
    /// </summary>
    public static void Imprimir(string texto, string? impresora = null, float fontSize = 9f, string? folioBarras = null)
    {
        // Impresora: explícita gana; si no, la configurada en Ajustes.
        impresora ??= string.IsNullOrWhiteSpace(Data.ShopInfo.Impresora)
            ? null
            : Data.ShopInfo.Impresora;

        // Modo de texto directo: envía el texto sin pasar por el dibujo de Windows.
        if (Data.ShopInfo.TextoDirecto)
        {
            ImprimirTextoDirecto(texto, impresora);
            return;
        }

        using var doc = new PrintDocument();
        if (!string.IsNullOrWhiteSpace(impresora))
        {
            doc.PrinterSettings.PrinterName = impresora;
        }
        if (!doc.PrinterSettings.IsValid)
        {
            throw new InvalidOperationException(
                "No hay una impresora válida seleccionada (" + (impresora ?? "predeterminada") + ").");
        }
        // Márgenes 0 y origen en el borde del papel.
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        doc.OriginAtMargins = false;

        // El texto se separa por líneas y se pagina con líneas completas.
        string[] lines = texto.Replace("\r\n", "\n").Split('\n');
        Image? logo = CargarLogo();
        // Columns map to paper width in hundredths of an inch, rounded: 48 or more give 72 mm,
        // about 283; 32 to 47 give 48 mm, about 189; fewer give 44 mm, about 173.
        float anchoImprimible = AnchoImprimibleCent(Data.ShopInfo.AnchoTicket); // centésimas de pulgada
        // The side inset is taken off both edges, so with 283 the text area is 267.
        float contenido = anchoImprimible - 2 * InsetLateral;
        var noWrap = new StringFormat(StringFormatFlags.NoWrap);
        // Folio y código de barras opcionales: el código se dibuja justo debajo
        // de la línea "FOLIO:..." del ticket.
        bool dibujarCodigo = folioBarras != null && Data.ShopInfo.ImprimirCodigoBarras;
        // These variables are captured by the PrintPage handler and keep their values between
        // pages, so each page picks up where the previous one stopped.
        int idx = 0;
        bool primeraPagina = true;
        bool codigoDibujado = false;
        bool horarioDibujado = false;
        doc.PrintPage += (_, e) =>
        {
            Graphics g = e.Graphics!;
            using Font printFont = AjustarFuente(g, lines, contenido, fontSize);
            const float x = InsetLateral;
            float y = MargenSuperior;
            float lh = printFont.GetHeight(g);
            float bottom = e.MarginBounds.Bottom;
            // The logo goes only on the first page and pushes the text down by its height plus
            // half a line.
            if (primeraPagina && logo != null)
            {
                float w = anchoImprimible * 0.6f;
                // The logo is never scaled up (f is at most 1). For example, at 283 wide the
                // target is about 170, so a 400-unit logo gets f of about 0.42.
                float f = Math.Min(1f, w / logo.Width);
                float lw = logo.Width * f, lx = (anchoImprimible - lw) / 2, lyh = logo.Height * f;
                g.DrawImage(logo, lx, MargenSuperior, lw, lyh);
                y = MargenSuperior + lyh + lh * 0.5f;
                primeraPagina = false;
            }
            // A line is drawn only if its whole height fits above the bottom edge. Otherwise it
            // waits for the next page.
            while (idx < lines.Length && y + lh <= bottom)
            {
                string line = lines[idx];
                g.DrawString(line, printFont, Brushes.Black, new RectangleF(x, y, contenido, lh), noWrap);
                y += lh;
                idx++;
                // Después de la línea "FOLIO:...", solo la primera vez que aparece,
                // se dibuja el código centrado en todo el ancho imprimible.
                if (!codigoDibujado && dibujarCodigo && line.TrimStart().StartsWith("FOLIO:", StringComparison.OrdinalIgnoreCase))
                {
                    y += DibujarCodigo(g, folioBarras!, 0f, anchoImprimible, y);
                    codigoDibujado = true;
                }
            }
            // Horario al final del contenido: se dibuja si cabe en esta página
            // o si la página está recién empezada; si no, va en una página aparte.
            if (idx >= lines.Length && Data.ShopInfo.ImprimirHorario && !horarioDibujado)
            {
                // This first call only measures the box, so the code can tell whether the whole
                // box fits before drawing anything.
                float altura = DibujarHorario(g, anchoImprimible, y, true);
                // A page that has only just started always takes the box, even if it is taller
                // than the page. Without this, every new page would be handed the box again and
                // stay blank.
                if (y + altura <= bottom || y <= MargenSuperior + 1f)
                {
                    DibujarHorario(g, anchoImprimible, y, false);
                    horarioDibujado = true;
                }
            }
            // A page keeps being requested while lines are left or the schedule box is still
            // waiting to be drawn.
            e.HasMorePages = idx < lines.Length || (Data.ShopInfo.ImprimirHorario && !horarioDibujado);
        };
        // The logo is released only after Print returns, because every page may draw it.
        try { doc.Print(); }
        finally { logo?.Dispose(); }
    }

    /// <summary>Ancho imprimible del ticket, en centésimas de pulgada, según las columnas
    /// configuradas: 72 mm para 48 columnas o más, 48 mm para 32 o más y 44 mm para menos.</summary>
    internal static float AnchoImprimibleCent(int anchoChars)
        => (float)Math.Round((anchoChars >= 48 ? 72 : anchoChars >= 32 ? 48 : 44) / 25.4 * 100);

    /// <summary>Fuente monoespaciada lo más grande posible (hasta <paramref name="tamMax"/>) para que la línea
    /// MÁS LARGA del texto quepa dentro de <paramref name="anchoDisponible"/> dibujada a una sola línea.</summary>
    internal static Font AjustarFuente(Graphics g, string[] lineas, float anchoDisponible, float tamMax)
    {
        // La línea más larga dicta el ancho a medir.
        int maxChars = 1;
        foreach (string l in lineas)
            if (l.Length > maxChars) maxChars = l.Length;
        // In a monospaced font every character has the same width, so a row of '0' as long as the
        // longest line gives that line's width.
        string medida = new string('0', maxChars);
        using var probe = new Font(FontFamily.GenericMonospace, tamMax);
        float ancho = g.MeasureString(medida, probe, new SizeF(9999, 9999), new StringFormat(StringFormatFlags.NoWrap)).Width;
        // A width of zero or less comes back at the full size, so the division below never works
        // on it.
        if (ancho <= anchoDisponible || ancho <= 0) return new Font(FontFamily.GenericMonospace, tamMax);
        // Se escala en proporción, con un suelo de 5 pt.
        float fit = Math.Max(5, tamMax * anchoDisponible / ancho);
        return new Font(FontFamily.GenericMonospace, fit);
    }

    /// <summary>Dibuja el código de barras (Code 39) del folio centrado en
    /// <paramref name="left"/>..<paramref name="left"/>+<paramref name="ancho"/> (centésimas de pulgada),
    /// debajo de <paramref name="top"/>. Devuelve cuánto bajó el cursor, para que el cuerpo del
    /// ticket siga debajo sin solaparse.</summary>
    private static float DibujarCodigo(Graphics g, string folio, float left, float ancho, float top)
    {
        string payload = Barcode39.Payload(folio);
        // A DPI of zero or less falls back to 96, so the pixel arithmetic does not divide by zero.
        float dpiX = g.DpiX <= 0 ? 96f : g.DpiX;
        float dpiY = g.DpiY <= 0 ? 96f : g.DpiY;
        float widthPx = ancho / 100f * dpiX;
        // Módulo entero en píxeles, lo más ancho posible, entre 2 y 4 px.
        int totalUnits = Math.Max(1, Barcode39.Unidades(payload));
        // The module is the whole number of pixels per unit. For example, 283 hundredths at 203
        // dpi is about 574 px, so with 200 units that gives 2.
        int modulo = (int)Math.Floor(widthPx / totalUnits);
        // The 2 to 4 px clamp overrides the value from the width, so the bitmap can come out wider
        // than the area.
        modulo = Math.Clamp(modulo, 2, 4);
        // Bars are about 0.32 inch tall, with a floor of 12 px.
        int barHeight = Math.Max(12, (int)Math.Round(0.32f * dpiY));

        using Bitmap bmp = Barcode39.Render(payload, modulo, barHeight);
        // Hundredths of an inch: pixels divided by dpi, times 100. For example, 600 px at 200 dpi
        // gives 300.
        float drawWidthCent = bmp.Width * 100f / dpiX;
        float drawHeightCent = bmp.Height * 100f / dpiY;
        // Centering never moves the code to the left of the start of the area, even when it is
        // wider than the area.
        float drawLeft = left + Math.Max(0, (ancho - drawWidthCent) / 2f);
        float drawTop = top + 6f;

        // Los modos del Graphics se guardan y se restauran tras dibujar el código.
        var savedInterp = g.InterpolationMode;
        var savedPixel = g.PixelOffsetMode;
        var savedSmooth = g.SmoothingMode;
        // Nearest neighbour with no smoothing keeps the bar edges sharp when the bitmap is scaled
        // to the printer.
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        g.DrawImage(bmp, drawLeft, drawTop, drawWidthCent, drawHeightCent);
        g.InterpolationMode = savedInterp;
        g.PixelOffsetMode = savedPixel;
        g.SmoothingMode = savedSmooth;

        // The cursor moves down by a 6-unit gap above, the code's height and 4 units below.
        return drawTop + drawHeightCent + 4f - top;
    }

    // ------------------------------------------------------------------
    // Modo de texto directo: bytes de texto plano a la impresora.
    // ------------------------------------------------------------------

    /// <summary>
    /// Envía el ticket como texto plano ESC/POS a la impresora indicada (vacía o null =
    /// predeterminada del sistema).
    /// </summary>
    private static void ImprimirTextoDirecto(string texto, string? impresora)
    {
        // An empty destination falls back to the system default printer. If there is none, the
        // empty string makes the check below throw.
        string destino = !string.IsNullOrWhiteSpace(impresora)
            ? impresora
            : Predeterminada() ?? "";
        if (string.IsNullOrWhiteSpace(destino))
            throw new InvalidOperationException("No hay una impresora válida para el modo de texto directo.");

        var bytes = new List<byte>();
        // ESC @ resets the printer before the text is sent.
        bytes.AddRange(new byte[] { 0x1B, 0x40 });                                    // ESC @ inicializa
        // After ASoloAscii every character is at or below '~', so ASCII encoding changes nothing
        // further.
        bytes.AddRange(Encoding.ASCII.GetBytes(TextoPlanoTicket(texto)));             // texto del ticket
        bytes.AddRange(Encoding.ASCII.GetBytes("\r\n\r\n\r\n\r\n"));                  // avance final del papel

        if (!RawPrinterHelper.Enviar(destino, bytes.ToArray()))
            throw new InvalidOperationException(
                $"No se pudo enviar el ticket a la impresora '{destino}' en modo de texto directo.");
    }

    /// <summary>
    /// Convierte el ticket a texto plano apto para el modo de texto directo: anexa el
    /// horario (si está activado) y deja solo caracteres ASCII con fin de línea CRLF.
    /// </summary>
    internal static string TextoPlanoTicket(string texto)
    {
        var sb = new StringBuilder();
        sb.Append(texto);
        if (Data.ShopInfo.ImprimirHorario)
        {
            string[] lineas = HorarioLineas();
            // A schedule with no lines adds neither the heading nor the blank line.
            if (lineas.Length != 0)
            {
                sb.AppendLine();
                sb.AppendLine("     *** HORARIO ***");
                foreach (string l in lineas)
                {
                    sb.AppendLine("   " + l);
                }
            }
        }

        // Fin de línea CRLF.
        return ASoloAscii(sb.ToString()).Replace("\r\n", "\n").Replace("\n", "\r\n");
    }

    private static string ASoloAscii(string s)
    {
        // Se descompone el texto y se quitan los acentos; lo que no sea ASCII queda como '?'.
        string descompuesto = (s ?? "").Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(descompuesto.Length);
        foreach (char ch in descompuesto)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.NonSpacingMark)
                continue;
            // Everything up to '~' passes through unchanged, control characters included.
            if (ch <= '~') { sb.Append(ch); continue; }
            sb.Append('?');
        }
        return sb.ToString();
    }

    // ------------------------------------------------------------------
    // Calibración de ancho: imprime un marco, una regla, una línea de
    // prueba con las columnas configuradas y códigos de prueba, para medir
    // el ancho real que imprime cada impresora.
    // ------------------------------------------------------------------

    /// <param name="impresora">Impresora donde imprimir; null = usar la guardada
    /// en Ajustes (mismo respaldo que Imprimir).</param>
    /// <exception cref="InvalidOperationException">No hay impresora válida.</exception>
    public static void ImprimirCalibracion(string? impresora = null)
    {
        impresora ??= string.IsNullOrWhiteSpace(Data.ShopInfo.Impresora)
            ? null
            : Data.ShopInfo.Impresora;

        using var doc = new PrintDocument();
        if (!string.IsNullOrWhiteSpace(impresora))
        {
            doc.PrinterSettings.PrinterName = impresora;
        }
        if (!doc.PrinterSettings.IsValid)
        {
            throw new InvalidOperationException(
                "No hay una impresora válida seleccionada (" + (impresora ?? "predeterminada") + ").");
        }

        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        doc.OriginAtMargins = false;

        // Mismo criterio que el ticket normal: el ancho imprimible sale de
        // las columnas elegidas en Ajustes.
        float ancho = AnchoImprimibleCent(Data.ShopInfo.AnchoTicket);
        // The same column count sets both the drawn width and the length of the test line.
        int chars = Data.ShopInfo.AnchoTicket;
        var noWrap = new StringFormat(StringFormatFlags.NoWrap);
        var centro = new StringFormat { Alignment = StringAlignment.Center };

        doc.PrintPage += (_, e) =>
        {
            Graphics g = e.Graphics!;
            float y = MargenSuperior;
            using var fTxt = new Font("Arial", 6.5f);
            using var fTit = new Font("Arial", 8f, FontStyle.Bold);

            g.DrawString("CALIBRACION - RENTEA", fTit, Brushes.Black, new RectangleF(0, y, ancho, 20), centro);
            y += 14;
            g.DrawString(
                $"Ancho dibujado: {ancho / 100f * 25.4f:0.0} mm ({chars} col)",
                fTxt, Brushes.Black, new RectangleF(0, y, ancho, 16), centro);
            y += 14;

            // Marco del ancho completo: si la impresora recorta, se ve cuánto falta.
            using (var pen = new Pen(Color.Black, 1f))
                g.DrawRectangle(pen, 0.5f, y, ancho - 1f, 24f);
            g.DrawString("Si el marco sale completo, el ancho es correcto", fTxt, Brushes.Black,
                new RectangleF(0, y + 6, ancho, 16), centro);
            y += 32;

            // Regla: marcas cada 5 mm (marca larga cada 10).
            for (int mm = 0; mm * 100f / 25.4f <= ancho; mm += 5)
            {
                float x = mm * 100f / 25.4f;
                g.DrawLine(Pens.Black, x, y, x, y + (mm % 10 == 0 ? 8f : 4f));
            }
            y += 10;
            g.DrawString("Regla: marcas cada 5 mm (largas cada 10)", fTxt, Brushes.Black,
                new RectangleF(0, y, ancho, 16), centro);
            y += 14;

            // Línea de prueba con la fuente del ticket: "W" es el carácter más
            // ancho, así que si esta línea cabe, cabe cualquier línea del ticket.
            string contLargo = new string('W', Math.Max(1, chars));
            // The test line uses the same fitting as the ticket, with the side insets taken off
            // the drawn width.
            using (var fLargo = AjustarFuente(g, [contLargo], ancho - 2 * InsetLateral, 9f))
            {
                float hl = fLargo.GetHeight(g);
                g.DrawString(contLargo, fLargo, Brushes.Black,
                    new RectangleF(InsetLateral, y, ancho - 2 * InsetLateral, hl + 2), noWrap);
                y += hl + 2;
                g.DrawString($"^ {chars} caracteres deben caber en UN renglon",
                    fTxt, Brushes.Black, new RectangleF(0, y, ancho, 16), centro);
                y += 16;
            }

            // Código de prueba a varios grosores de módulo.
            foreach (int mod in new[] { 2, 3, 4 })
            {
                // Mismo código de prueba: este ejemplo valida el grosor, no el folio.
                string payload = Barcode39.Payload("123456");
                int barH = Math.Max(12, (int)Math.Round(0.26f * g.DpiY));
                using Bitmap bmp = Barcode39.Render(payload, mod, barH);
                float anchoCent = bmp.Width * 100f / g.DpiX;
                float altoCent = bmp.Height * 100f / g.DpiY;
                // A module width whose code would not fit the paper is skipped and leaves no gap.
                if (anchoCent > ancho) continue;
                var sInterp = g.InterpolationMode;
                var sPixel = g.PixelOffsetMode;
                var sSmooth = g.SmoothingMode;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                g.DrawImage(bmp, (ancho - anchoCent) / 2, y, anchoCent, altoCent);
                g.InterpolationMode = sInterp;
                g.PixelOffsetMode = sPixel;
                g.SmoothingMode = sSmooth;
                y += altoCent + 1;
                g.DrawString($"grosor {mod} - 123456", fTxt, Brushes.Black,
                    new RectangleF(0, y, ancho, 14), centro);
                y += 13;
            }

            // The calibration sheet always fits on one page.
            e.HasMorePages = false;
        };
        doc.Print();
    }

    /// <summary>Líneas del horario: las de Ajustes, sin espacios sobrantes
    /// ni \r residuales, y sin filas en blanco.</summary>
    private static string[] HorarioLineas() =>
        (Data.ShopInfo.Horario ?? "").Replace("\r\n", "\n").Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToArray();

    /// <summary>Dibuja (o mide, si <paramref name="soloMedir"/>) el recuadro
    /// "HORARIO" + horarios desde <paramref name="top"/> y devuelve
    /// su altura total, para decidir si cabe en la página actual o hay que
    /// mandarlo entero a una página nueva.</summary>
    internal static float DibujarHorario(Graphics g, float ancho, float top, bool soloMedir)
    {
        string[] lineas = HorarioLineas();
        // An empty schedule measures 0, so the caller never calls Max on an empty list below.
        if (lineas.Length == 0) return 0f;

        const float inset = 8f;
        float anchoContenido = ancho - 2 * inset;
        var centro = new StringFormat { Alignment = StringAlignment.Center };

        using var fRot = new Font("Arial", 8.5f, FontStyle.Bold);
        // The extra 10 taken off leaves air between the text and the frame.
        using var fCont = AjustarFuenteProporcional(g, lineas, anchoContenido - 10, 14f, FontStyle.Bold);

        // The height of the heading text sets the space reserved for the heading.
        float altoRot = g.MeasureString("HORARIO", fRot).Height;
        float altoLinea = fCont.GetHeight(g);
        // The box height is 10 of padding, plus the heading, plus 3 of gap, plus one line height
        // for each schedule row.
        float alturaCaja = 10 + altoRot + 3 + lineas.Length * altoLinea;
        float topCaja = top + 6; // separación sobre el recuadro
        // The total adds the 6 gap above and 4 below, so the measured height and the drawn height
        // always match.
        float altura = 6 + alturaCaja + 4;

        if (soloMedir) return altura;

        using var pen = new Pen(Color.Black, 1.5f);
        g.DrawRectangle(pen, inset, topCaja, anchoContenido, alturaCaja);
        float y = topCaja + 5;
        g.DrawString("HORARIO", fRot, Brushes.Black, new RectangleF(inset, y, anchoContenido, altoRot + 2), centro);
        y += altoRot + 3;
        foreach (string l in lineas)
        {
            g.DrawString(l, fCont, Brushes.Black, new RectangleF(inset, y, anchoContenido, altoLinea + 2), centro);
            y += altoLinea;
        }
        return altura;
    }

    /// <summary>Fuente PROPORCIONAL (Arial, estilo dado) lo más grande posible
    /// — hasta <paramref name="tamMax"/>— para que la línea MÁS LARGA de
    /// <paramref name="lineas"/> quepa dentro de <paramref name="anchoDisponible"/>
    /// de un renglón. Piso de 6 pt.</summary>
    private static Font AjustarFuenteProporcional(Graphics g, string[] lineas,
        float anchoDisponible, float tamMax, FontStyle estilo)
    {
        using var probe = new Font("Arial", tamMax, estilo);
        // The widest line at the largest size sets the scale, and lineas must not be empty.
        float ancho = lineas.Max(l => g.MeasureString(l, probe).Width);
        if (ancho <= anchoDisponible || ancho <= 0)
            return new Font("Arial", tamMax, estilo);
        // The size is scaled in proportion, with a floor of 6 pt.
        return new Font("Arial", Math.Max(6f, tamMax * anchoDisponible / ancho), estilo);
    }

    /// <summary>Carga el logo de la tienda (archivo local) para imprimir en la cabecera del ticket; null si no está
    /// configurado o no se puede leer.</summary>
    public static Image? CargarLogo()
    {
        try
        {
            var p = Data.ShopInfo.LogoPath;
            // A missing or blank path returns null without trying to open a file.
            if (!string.IsNullOrWhiteSpace(p) && File.Exists(p))
            {
                // Image.FromFile keeps the file open until the image is disposed, so the caller
                // owns the image and must dispose it.
                return Image.FromFile(p);
            }
        }
        catch
        {
            // Logo opcional: si falla (ruta inválida, archivo dañado) se imprime sin logo.
        }
        return null;
    }
}

/// <summary>Resultado de la ventana de vista previa del ticket.</summary>
public enum ResultadoPreview
{
    NoGuardado = 0,
    Guardado = 1
}
