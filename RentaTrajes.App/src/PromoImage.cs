/*
 * Draws a fixed 1080×1080 promotional poster with System.Drawing and saves it as a PNG at the
 * given path. Generar paints in layers from back to front: a vertical gradient background, an
 * accent stripe, centered header text, a checked list of benefits, a rounded price card with its
 * text, a pill sized to its measured label, and a footer. Rounded builds the rounded-rectangle
 * paths for the card and the pill. Every coordinate is an absolute pixel for this one canvas size,
 * so changing the size means moving every offset.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace RentaTrajes.App
{
    // ── Generador de la IMAGEN PROMOCIONAL (1080×1080) ──
    internal static class PromoImage
    {
        /// <summary>
        /// Drawing order matters here: each fill covers whatever was drawn before it, so the card
        /// and the pill are filled before their text is drawn on top of them.
        /// </summary>
        public static void Generar(string ruta)
        {
            var esquinaOscura = Color.FromArgb(22, 32, 46);
            var esquinaClara = Color.FromArgb(10, 18, 28);
            var acento = Color.FromArgb(58, 192, 214);
            var blanco = Color.White;
            var claro = Color.FromArgb(201, 210, 223);
            var muted = Color.FromArgb(138, 151, 168);
            var cardColor = Color.FromArgb(18, 27, 40);

            using var bmp = new Bitmap(1080, 1080);
            // Fixing the resolution at 96 dpi makes each font point equal 96/72 pixels. For
            // example, the size-92 brand font comes out about 123 px tall.
            bmp.SetResolution(96, 96); // 1080 px a 96 dpi
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Fondo: degradado vertical
            using (var fondo = new LinearGradientBrush(
                new Rectangle(0, 0, 1080, 1080), esquinaOscura, esquinaClara,
                LinearGradientMode.Vertical))
                g.FillRectangle(fondo, 0, 0, 1080, 1080);

            // Franja superior de acento
            using (var franja = new SolidBrush(acento)) g.FillRectangle(franja, 0, 0, 1080, 10);

            // C centers text across the full 1080-pixel width, starting at y, inside a box 260 px
            // tall. Long strings wrap within that width, and text that runs past the box is
            // clipped to it.
            var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near };
            void C(string txt, Font f, Brush b, float y) =>
                g.DrawString(txt, f, b, new RectangleF(0, y, 1080, 260), center);

            // Encabezado de marca
            using var fEtiq = new Font("Segoe UI", 22, FontStyle.Bold);
            C("SOFTWARE PARA TU NEGOCIO", fEtiq, new SolidBrush(muted), 66);
            using var fMarca = new Font("Segoe UI", 92, FontStyle.Bold);
            C("Rentea", fMarca, new SolidBrush(acento), 104);
            using var fSlogan = new Font("Segoe UI", 26);
            C("Renta de trajes y vestidos  ·  funciona sin internet", fSlogan, new SolidBrush(claro), 300);

            // Línea divisora
            using (var pen = new Pen(Color.FromArgb(45, 255, 255, 255), 2f))
                g.DrawLine(pen, 270, 372, 810, 372);

            // Beneficios (checks en acento)
            using var fCheck = new Font("Segoe UI", 28, FontStyle.Bold);
            using var fBen = new Font("Segoe UI", 28);
            using var brCheck = new SolidBrush(acento);
            using var brBen = new SolidBrush(blanco);
            var beneficios = new[]
            {
                "Rentas con folio y fecha de devolución",
                "Abonos y saldos: sabes quién debe",
                "Ticket con código de barras",
                "Corte de caja y catálogo de prendas"
            };
            // The benefit rows start at y 402 and step down 60 px each, giving rows at 402, 462,
            // 522 and 582. The last row ends above the card at 668.
            float x = 235, yb = 402, sep = 60;
            foreach (var b in beneficios)
            {
                g.DrawString("✓", fCheck, brCheck, x, yb);
                // The benefit text sits 50 px right of the check mark and 3 px lower, so the
                // regular-weight text lines up with the bold glyph.
                g.DrawString(b, fBen, brBen, x + 50, yb + 3);
                yb += sep;
            }

            // CARD de precio
            using (var card = Rounded(new RectangleF(165, 668, 750, 214), 26))
            using (var brCard = new SolidBrush(cardColor))
            {
                g.FillPath(brCard, card);
                using var penCard = new Pen(Color.FromArgb(60, 255, 255, 255), 1.5f);
                g.DrawPath(penCard, card);
            }
            using var fLic = new Font("Segoe UI", 21, FontStyle.Bold);
            C("LICENCIA VITALICIA  ·  UN SOLO PAGO", fLic, new SolidBrush(muted), 690);
            using var fPrecio = new Font("Segoe UI", 84, FontStyle.Bold);
            C("$1,990", fPrecio, new SolidBrush(acento), 720);
            using var fAnt = new Font("Segoe UI", 23);
            C("antes $3,990   ·   Precio de Fundador: solo 5 lugares", fAnt, new SolidBrush(claro), 842);

            // Píldora de prueba gratis
            using var fPrueba = new Font("Segoe UI", 27, FontStyle.Bold);
            var mide = g.MeasureString("PRUEBA GRATIS 15 DÍAS", fPrueba);
            // The pill gets 33 px of padding on each side and 10 px above and below its text. px
            // centers it; for example, text 400 px wide gives pw 466 and px 307.
            float pw = mide.Width + 66, ph = mide.Height + 20;
            float px = (1080f - pw) / 2, py = 916;
            // A radius of ph / 2 turns both short ends into full semicircles.
            using (var pill = Rounded(new RectangleF(px, py, pw, ph), ph / 2))
            using (var brPill = new SolidBrush(acento))
                g.FillPath(brPill, pill);
            // The label is drawn in the dark background color over the accent pill. It is centered
            // on both axes inside the pill's own rectangle.
            g.DrawString("PRUEBA GRATIS 15 DÍAS", fPrueba, new SolidBrush(esquinaOscura),
                new RectangleF(px, py, pw, ph),
                new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });

            // Footer de contacto
            using var fContacto = new Font("Segoe UI", 24, FontStyle.Bold);
            C("WhatsApp 555 010 0000      ·      www.rentea.example", fContacto, new SolidBrush(blanco), 1000);
            using var fBy = new Font("Segoe UI", 17);
            C("por Valsarix MX", fBy, new SolidBrush(muted), 1044);

            // A relative ruta is resolved against the current directory. The absolute path is also
            // the one printed to the console.
            var full = Path.GetFullPath(ruta);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            bmp.Save(full, System.Drawing.Imaging.ImageFormat.Png);
            Console.WriteLine("Imagen promocional: " + full);
        }

        /// <summary>
        /// Rounded places four arcs of diameter 2 × rad in the corners, clockwise from the top-left
        /// at 180°. CloseFigure joins them with straight edges. The caller disposes the path. If
        /// rad is more than half the shorter side, the arcs overlap.
        /// </summary>
        private static GraphicsPath Rounded(RectangleF r, float rad)
        {
            var p = new GraphicsPath();
            p.AddArc(r.X, r.Y, rad * 2, rad * 2, 180, 90);
            p.AddArc(r.Right - rad * 2, r.Y, rad * 2, rad * 2, 270, 90);
            p.AddArc(r.Right - rad * 2, r.Bottom - rad * 2, rad * 2, rad * 2, 0, 90);
            p.AddArc(r.X, r.Bottom - rad * 2, rad * 2, rad * 2, 90, 90);
            p.CloseFigure();
            return p;
        }
    }
}
