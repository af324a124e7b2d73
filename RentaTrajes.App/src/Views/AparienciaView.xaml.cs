/*
 * Builds the appearance screen in code, with one preview card per theme in Tema.Temas and one
 * colour swatch per entry in Tema.Acentos, each drawn from Tema's palettes and current selection.
 * Clicking a card, clicking a swatch or pressing Enter on an accepted hex code saves the choice
 * through Tema.GuardarYAplicar. Each save then calls Reconstruir, which discards and recreates
 * every card and swatch so the active markers follow the new selection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RentaTrajes.App.Views;

// Apariencia: temas, acentos y color hex libre.
public partial class AparienciaView : UserControl
{
    public AparienciaView()
    {
        InitializeComponent();
        Reconstruir();
    }

    /// <summary>
    /// Turns a hex string such as #C8F230 into a brush; ColorConverter throws on text it cannot
    /// parse, so typed input is checked with Tema.TryColor before it is saved.
    /// </summary>
    private static Brush B(string hex)
        => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

    private void Reconstruir()
    {
        // Both panels are cleared before refilling, so repeated calls after each change do not
        // duplicate cards or swatches.
        PanelTemas.Children.Clear();
        foreach (var (id, nombre) in Tema.Temas)
            PanelTemas.Children.Add(TarjetaTema(id, nombre));

        PanelAcentos.Children.Clear();
        foreach (var hex in Tema.Acentos)
            PanelAcentos.Children.Add(Swatch(hex));
    }

    // Miniatura: arriba la "página" del tema; abajo su nombre, con palomita si es el activo.
    private Border TarjetaTema(string id, string nombre)
    {
        // Colours come from the card's own theme rather than the active one, so each miniature
        // previews how that theme looks.
        var p = Tema.Paleta(id);
        var activa = id == Tema.TemaActual;

        var cabezal = new StackPanel();
        // Three bars sketch a heading and two text lines: widths 54, 92 and 66, heights 10, 6 and
        // 6, with bottom margins of 8, 5 and 0 spacing them.
        cabezal.Children.Add(Barra(p["Accent"], 54, 10, 8));
        cabezal.Children.Add(Barra(p["Text"], 92, 6, 5));
        cabezal.Children.Add(Barra(p["TextMuted"], 66, 6, 0));
        // Top corners are rounded and bottom corners square so this part joins the body below into
        // one 158-wide card.
        var pagina = new Border
        {
            Background = B(p["Bg2"]),
            CornerRadius = new CornerRadius(11, 11, 0, 0),
            Padding = new Thickness(13),
            Height = 78,
            Child = cabezal
        };

        var fila = new StackPanel { Orientation = Orientation.Horizontal };
        fila.Children.Add(new TextBlock
        {
            Text = nombre,
            Foreground = B(p["Text"]),
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center
        });
        if (activa)
        {
            fila.Children.Add(new TextBlock
            {
                Text = "  ✓",
                Foreground = B(p["Accent"]),
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        var cuerpo = new Border
        {
            Background = B(p["Bg"]),
            CornerRadius = new CornerRadius(0, 0, 11, 11),
            Padding = new Thickness(13, 10, 13, 10),
            Child = fila
        };

        // The 2-pixel border takes the theme's accent when this is the active theme and its Border
        // colour otherwise.
        var tarjeta = new Border
        {
            Width = 158,
            Margin = new Thickness(0, 0, 14, 0),
            CornerRadius = new CornerRadius(13),
            BorderThickness = new Thickness(2),
            BorderBrush = activa ? B(p["Accent"]) : B(p["Border"]),
            Cursor = Cursors.Hand,
            Child = new StackPanel
            {
                Children =
                {
                    pagina,
                    cuerpo
                }
            }
        };
        tarjeta.MouseLeftButtonUp += (_, _) =>
        {
            // Choosing a theme saves it with an empty accent and clears the hex box to match.
            Tema.GuardarYAplicar(App.Db, id, "");
            TxtHex.Text = "";
            Reconstruir();
        };
        return tarjeta;
    }

    private static Border Barra(string hex, double w, double h, double bottom)
        => new Border
        {
            Background = B(hex),
            Width = w,
            Height = h,
            CornerRadius = new CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, bottom)
        };

    private Border Swatch(string hex)
    {
        // The comparison ignores case, so #c8f230 and #C8F230 both mark the swatch as active.
        var activo = string.Equals(hex, Tema.AcentoActual, System.StringComparison.OrdinalIgnoreCase);
        // A white 3-pixel border marks the active accent; the others draw the same thickness in
        // transparent.
        var s = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(9),
            Margin = new Thickness(0, 0, 10, 10),
            Cursor = Cursors.Hand,
            Background = B(hex),
            BorderThickness = new Thickness(3),
            BorderBrush = activo ? B("#FFFFFF") : new SolidColorBrush(Colors.Transparent),
            ToolTip = hex
        };
        s.MouseLeftButtonUp += (_, _) =>
        {
            // Keeps the current theme, changes only the accent and echoes the hex into the text
            // box.
            Tema.GuardarYAplicar(App.Db, Tema.TemaActual, hex);
            TxtHex.Text = hex;
            TxtHexMsg.Text = "";
            Reconstruir();
        };
        return s;
    }

    private void Hex_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        var valor = TxtHex.Text.Trim();
        // A missing # is added, so C8F230 becomes #C8F230; empty input stays empty and is passed
        // to Tema.TryColor as is.
        if (valor.Length > 0 && !valor.StartsWith("#")) valor = "#" + valor;
        // Only a value Tema.TryColor accepts is saved; otherwise nothing is applied and the
        // example hint is shown.
        if (Tema.TryColor(valor, out _))
        {
            TxtHexMsg.Text = "";
            Tema.GuardarYAplicar(App.Db, Tema.TemaActual, valor);
            Reconstruir();
        }
        else
        {
            TxtHexMsg.Text = "Color inválido (ej. #C8F230)";
        }
    }
}
