/*
 * Builds a PNG that frames a screenshot below a centered title and subtitle. The background is a
 * dark vertical gradient with an accent stripe along the top. The result is saved to the
 * destination, and its folder is created if needed.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace RentaTrajes.App
{
    // ── Imagen para la pagina WAB: titulo y subtitulo arriba, la captura abajo ──
    internal static class WabImage
    {
        public static void Componer(string origen, string titulo, string subtitulo, string destino)
        {
            var fondoArriba = Color.FromArgb(22, 32, 46);
            var fondoAbajo = Color.FromArgb(10, 18, 28);
            var acento = Color.FromArgb(58, 192, 214);
            var claro = Color.FromArgb(201, 210, 223);

            using var captura = Image.FromFile(origen);
            // 60 px de margen alrededor y 170 px de encabezado para los dos textos.
            const int margen = 60, encabezado = 170;
            // For a 1280×720 capture, the width is 1280 + 120 = 1400 and the height is 170 + 720 +
            // 60 = 950. The header takes the place of a top margin.
            int w = captura.Width + 2 * margen, h = encabezado + captura.Height + margen;
            using var bmp = new Bitmap(w, h);
            // A fixed 96 DPI keeps the point-sized fonts at the same pixel size on any machine.
            bmp.SetResolution(96, 96);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            using (var fondo = new LinearGradientBrush(new Rectangle(0, 0, w, h), fondoArriba, fondoAbajo, LinearGradientMode.Vertical))
                g.FillRectangle(fondo, 0, 0, w, h);
            using (var franja = new SolidBrush(acento)) g.FillRectangle(franja, 0, 0, w, 8);

            var centro = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near };
            using var fTitulo = new Font("Segoe UI", 40, FontStyle.Bold);
            using var fSub = new Font("Segoe UI", 22);
            using var brTitulo = new SolidBrush(acento);
            using var brSub = new SolidBrush(claro);
            // The title box spans 30–110 px and the subtitle box 105–155 px, both inside the 170
            // px header.
            g.DrawString(titulo, fTitulo, brTitulo, new RectangleF(0, 30, w, 80), centro);
            g.DrawString(subtitulo, fSub, brSub, new RectangleF(0, 105, w, 50), centro);

            g.DrawImage(captura, margen, encabezado, captura.Width, captura.Height);
            // Draws a thin white outline around the capture at alpha 60 of 255.
            using (var pen = new Pen(Color.FromArgb(60, 255, 255, 255), 2f))
                g.DrawRectangle(pen, margen, encabezado, captura.Width, captura.Height);

            var full = Path.GetFullPath(destino);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            bmp.Save(full, System.Drawing.Imaging.ImageFormat.Png);
        }
    }
}
