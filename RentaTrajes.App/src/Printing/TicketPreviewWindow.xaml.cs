using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RentaTrajes.Data;
using Brush = System.Windows.Media.Brush;

namespace RentaTrajes.App.Printing;

/// <summary>Vista previa del ticket ANTES de imprimir: en pantalla se ve el recibo tal como va a
/// salir, y desde aqui se elige la impresora (sin tocar la predeterminada del sistema) y se imprime.
/// Si se le pasa un commit, el ticket se GUARDA antes de imprimir; si no se puede guardar, no se
/// imprime. En modo solo-ver (commit null) no se guarda nada.</summary>
public partial class TicketPreviewWindow : Window
{
    /// <summary>Qué se hizo con la vista previa: la acción que la llamó decide según esto.</summary>
    public ResultadoPreview Resultado { get; private set; }

    private readonly List<string> _copias;
    /// <summary>Folio (o ficha) para el codigo de barras; null en los tickets que no lo llevan.</summary>
    private readonly string _folioBarras;
    /// <summary>La escritura del ticket: valida y GUARDA. Devuelve false si algo estorba — entonces
    /// no se imprime.</summary>
    private readonly Func<bool> _commit;
    /// <summary>
    /// This is set once the commit succeeds, so later print or close attempts never save the same
    /// ticket twice.
    /// </summary>
    private bool _yaGuardado;

    public TicketPreviewWindow(string titulo, IEnumerable<string> copias, string folioBarras = null,
                               Func<bool> commit = null)
    {
        InitializeComponent();
        _copias = copias.ToList();
        // A blank folio is stored as null, which turns the barcode off everywhere else.
        _folioBarras = string.IsNullOrWhiteSpace(folioBarras) ? null : folioBarras;
        _commit = commit;
        bool textoDirecto = ShopInfo.TextoDirecto;
        // En modo texto directo el titulo lo dice, porque asi es como saldra impreso.
        TxtTitulo.Text = textoDirecto ? titulo + "  ·  modo texto directo (así saldrá impreso)" : titulo;
        // In direct-text mode each copy is shown as plain text only. The logo, barcode and opening
        // hours are skipped.
        if (textoDirecto)
        {
            foreach (string copia in _copias)
            {
                StackPanel bloque = new() { Margin = new Thickness(0, 0, 0, 24) };
                bloque.Children.Add(TextoTicket(TicketPrinter.TextoPlanoTicket(copia)));
                Copias.Children.Add(bloque);
            }
            PrepararImpresoras();
            return;
        }
        BitmapImage logo = CargarLogoPreview();
        foreach (string copia in _copias)
        {
            StackPanel bloque = new() { Margin = new Thickness(0, 0, 0, 24) };
            if (logo != null)
            {
                bloque.Children.Add(new Image
                {
                    Source = logo, Width = 120, HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 6), Stretch = Stretch.Uniform
                });
            }
            // Si hay codigo de barras y el ticket tiene renglon de folio, el codigo va justo debajo de ese renglon.
            Image codigo = _folioBarras != null && ShopInfo.ImprimirCodigoBarras ? ImagenCodigo(_folioBarras) : null;
            // The barcode is placed only when the copy has a "FOLIO:" line. If it has none, the
            // copy is shown whole and without a barcode.
            int lineaCodigo = codigo == null ? -1 : IndiceLineaFolio(copia);
            if (codigo != null && lineaCodigo >= 0)
            {
                // The split here must match IndiceLineaFolio's, or the index would point at the
                // wrong line.
                string[] lineas = copia.Replace("\r\n", "\n").Split('\n');
                bloque.Children.Add(TextoTicket(string.Join("\n", lineas.Take(lineaCodigo + 1))));
                bloque.Children.Add(codigo);
                bloque.Children.Add(TextoTicket(string.Join("\n", lineas.Skip(lineaCodigo + 1))));
            }
            else { bloque.Children.Add(TextoTicket(copia)); }
            Border horario = BloqueHorario();
            if (horario != null) { bloque.Children.Add(horario); }
            Copias.Children.Add(bloque);
        }
        PrepararImpresoras();
    }

    /// <summary>La lista de impresoras y cuál queda marcada — igual en la muestra que en un ticket real.</summary>
    private void PrepararImpresoras()
    {
        foreach (string impresora in TicketPrinter.Impresoras()) { CmbImpresora.Items.Add(impresora); }
        CmbImpresora.SelectedItem = !string.IsNullOrWhiteSpace(ShopInfo.Impresora)
                                    && CmbImpresora.Items.Contains(ShopInfo.Impresora)
            ? ShopInfo.Impresora : TicketPrinter.Predeterminada();
        // Falls back to the first printer when neither the configured printer nor the default is
        // in the list.
        if (CmbImpresora.SelectedItem == null && CmbImpresora.Items.Count > 0) { CmbImpresora.SelectedIndex = 0; }
        // With no printers, printing is disabled, but closing still works.
        BtnImprimir.IsEnabled = CmbImpresora.Items.Count > 0;
    }

    /// <summary>Una muestra con datos de muestra, para ver el ticket en vivo sin capturar una renta real.
    /// Trae el recibo en copia del cliente y en copia de la tienda, que son las dos versiones que se
    /// imprimen. No guarda nada.</summary>
    public static TicketPreviewWindow Muestra()
    {
        Cliente cliente = new()
        {
            Nombre = "JUAN", ApellidoPaterno = "PEREZ",
            Telefono = "4641234567", Colonia = "CENTRO", Direccion = "AV HIDALGO 123 COL CENTRO",
        };
        Renta renta = new()
        {
            Folio = "261", Evento = "BODA", FechaRenta = DateTime.Today, FechaEntrega = DateTime.Today.AddDays(2),
            Subtotal = 900m, Total = 600m,
            Items =
            {
                new RentaItem { Cantidad = 1, Descripcion = "TRAJE NEGRO SLIM FIT", Importe = 600m },
                new RentaItem { Cantidad = 1, Descripcion = "CORBATA VINO", Importe = 300m },
            },
        };
        const decimal abono = 300m;
        string copiaCliente = TicketBuilder.Renta(renta, cliente, abono, TicketCopia.Cliente);
        string copiaTienda = TicketBuilder.Renta(renta, cliente, abono, TicketCopia.Tienda);
        // El folio lleva su código de barras igual que el recibo real.
        return new TicketPreviewWindow("Vista previa · ticket de muestra", new[] { copiaCliente, copiaTienda }, renta.Folio);
    }

    /// <summary>Un texto del ticket en fuente monoespaciada, de solo lectura, en negro sobre blanco
    /// como el papel.</summary>
    private static TextBox TextoTicket(string texto) => new()
    {
        Text = texto,
        IsReadOnly = true,
        BorderThickness = new Thickness(0),
        Background = Brushes.White,
        Foreground = Brushes.Black,
        FontFamily = new FontFamily("Consolas, Courier New"),
        FontSize = 13,
    };

    /// <summary>El recuadro con el horario de la tienda, tal como va en el ticket; null si no se
    /// imprime horario o esta vacio.</summary>
    private static Border BloqueHorario()
    {
        if (!ShopInfo.ImprimirHorario) { return null; }
        List<string> lineas = (ShopInfo.Horario ?? "").Replace("\r\n", "\n").Split('\n')
                                                      .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (lineas.Count == 0) { return null; }
        StackPanel adentro = new();
        adentro.Children.Add(new TextBlock
        {
            Text = "HORARIO", FontWeight = FontWeights.Bold, FontSize = 12, Foreground = Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 2)
        });
        foreach (string linea in lineas)
        {
            adentro.Children.Add(new TextBlock
            {
                Text = linea, FontWeight = FontWeights.Bold, FontSize = 17, FontFamily = new FontFamily("Arial"),
                Foreground = Brushes.Black, HorizontalAlignment = HorizontalAlignment.Center
            });
        }
        return new Border
        {
            BorderBrush = Brushes.Black, BorderThickness = new Thickness(1.5), Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(2, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Child = adentro
        };
    }

    /// <summary>Indice (0 = primera linea) de la linea que lleva el FOLIO del ticket; -1 si no hay.</summary>
    private static int IndiceLineaFolio(string texto)
    {
        string[] lineas = texto.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lineas.Length; i++)
        {
            // The match ignores case and leading spaces. Only the first "FOLIO:" line counts.
            if (lineas[i].TrimStart().StartsWith("FOLIO:", StringComparison.OrdinalIgnoreCase)) { return i; }
        }
        return -1;
    }

    /// <summary>El codigo de barras del folio como imagen de WPF: 46 px de alto y 2 px por barra fina.
    /// null si no se pudo generar.</summary>
    private static Image ImagenCodigo(string folio)
    {
        try
        {
            using System.Drawing.Bitmap bmp = Barcode39.Render(Barcode39.Payload(folio), narrowPx: 2, heightPx: 46);
            using MemoryStream ms = new();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            // The stream is rewound after Save, or the image would read from the end and get no
            // data.
            ms.Position = 0;
            BitmapImage img = new();
            img.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the image still works after the
            // using block disposes the stream.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = ms;
            img.EndInit();
            // Freezing makes the image read-only and shareable across threads.
            img.Freeze();
            Image control = new()
            {
                Source = img, Width = img.PixelWidth, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(2, 4, 0, 6), Stretch = Stretch.None,
            };
            // Cada barra debe verse NITIDA: un lector no lee grises. Escala al ancho exacto y borde duro.
            RenderOptions.SetBitmapScalingMode(control, BitmapScalingMode.NearestNeighbor);
            RenderOptions.SetEdgeMode(control, EdgeMode.Aliased);
            return control;
        }
        catch { return null; }
    }

    /// <summary>El logo para la vista previa en pantalla; null si no hay o no se puede cargar.</summary>
    private static BitmapImage CargarLogoPreview()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(ShopInfo.LogoPath) || !File.Exists(ShopInfo.LogoPath)) { return null; }
            BitmapImage src = new();
            src.BeginInit();
            // OnLoad loads the file now, so the logo file is not kept open while the window is
            // shown.
            src.CacheOption = BitmapCacheOption.OnLoad;
            src.UriSource = new Uri(ShopInfo.LogoPath);
            src.EndInit();
            return src;
        }
        catch { return null; }
    }

    private void Imprimir_Click(object sender, RoutedEventArgs e)
    {
        // El ticket NO imprime sin guardar. Primero valida y guarda; solo si eso salió bien se imprime.
        if (_commit != null && !_yaGuardado)
        {
            bool guardado;
            // If the commit throws or returns false, the method stops here and nothing is printed.
            try { guardado = _commit(); }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo guardar:\n\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!guardado) { return; }   // hay algo que corregir; aún no se imprime
            _yaGuardado = true;
            Resultado = ResultadoPreview.Guardado;
        }

        string destino = CmbImpresora.SelectedItem as string;
        try
        {
            // Every copy is printed. If one copy throws, the copies after it are not sent.
            foreach (string copia in _copias) { TicketPrinter.Imprimir(copia, destino, 9f, _folioBarras); }
            // Cajón de dinero: si el equipo tiene cajón conectado a la impresora de tickets, se abre al
            // imprimir. Va después de que el ticket salió completo, para no dejarlo sin recibo si el cajón fallara.
            if (ShopInfo.TieneCajon && ShopInfo.AbrirCajon) { try { Cajon.Abrir(destino); } catch { /* el cajón es extra */ } }
            // This message means the copies were handed to the printer path. It does not confirm
            // the paper actually came out.
            MessageBox.Show("Enviado a la impresora.", "Impresión", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
        catch (Exception ex)
        {
            // Si ya se guardó, la renta está a salvo y se puede reimprimir desde Abonos.
            if (_yaGuardado)
            {
                // Once saved, a print failure still closes the window so the save is not repeated.
                // Resultado stays Guardado.
                MessageBox.Show($"No se pudo imprimir:\n\n{ex.Message}\n\nLa renta quedó guardada; puedes reimprimir desde Abonos.",
                                "Impresión", MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
                return;
            }
            MessageBox.Show($"No se pudo imprimir:\n\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>La X también cuenta: si el ticket aún no se guardó, se pregunta qué hacer en vez de
    /// cerrar y perder lo capturado. commit==null (modo solo-ver) o ya guardado: se cierra como siempre.</summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // In view-only mode, or once the ticket is saved, the window closes with no question.
        if (_commit == null || _yaGuardado) { base.OnClosing(e); return; }
        SalidaCierre eleccion = PreguntarQueHacer();
        // Closing the dialog with its own X also returns Cancelar, because that is the starting
        // value.
        if (eleccion == SalidaCierre.Cancelar) { e.Cancel = true; return; }
        if (eleccion == SalidaCierre.GuardarSinImprimir)
        {
            bool guardado;
            try { guardado = _commit(); }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo guardar:\n\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                e.Cancel = true;
                return;
            }
            // If the save fails, closing is cancelled so what was captured is kept in the window.
            if (!guardado) { e.Cancel = true; return; }   // aun hay algo que corregir
            _yaGuardado = true;
            Resultado = ResultadoPreview.Guardado;
        }
        // SeguirEditando: se cierra la vista previa sin guardar.
        base.OnClosing(e);
    }

    private enum SalidaCierre { GuardarSinImprimir, SeguirEditando, Cancelar }

    private SalidaCierre PreguntarQueHacer()
    {
        // Stays Cancelar unless one of the buttons is clicked.
        SalidaCierre eleccion = SalidaCierre.Cancelar;
        Window dlg = new()
        {
            Title = "Guardar la renta", Owner = this, SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, MinWidth = 460,
            Background = TryFindResource("Bg") as Brush ?? Brushes.White,
        };
        StackPanel panel = new() { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock
        {
            Text = "Esta renta TODAVÍA NO se ha guardado.\n¿Qué deseas hacer?",
            FontSize = 18, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 20),
            Foreground = TryFindResource("Text") as Brush ?? Brushes.Black
        });
        Button Boton(string texto, string estilo, SalidaCierre valor)
        {
            Button b = new()
            {
                Content = texto, Height = 54, FontSize = 17, MinWidth = 320,
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10),
            };
            if (TryFindResource(estilo) is Style s) { b.Style = s; }
            // Setting DialogResult closes the modal dialog and ends ShowDialog.
            b.Click += (_, _) => { eleccion = valor; dlg.DialogResult = true; };
            return b;
        }
        panel.Children.Add(Boton("Guardar sin imprimir", "BtnPrimary", SalidaCierre.GuardarSinImprimir));
        panel.Children.Add(Boton("Seguir editando (no guardar)", "BtnGhost", SalidaCierre.SeguirEditando));
        panel.Children.Add(Boton("Cancelar", "BtnGhost", SalidaCierre.Cancelar));
        dlg.Content = panel;
        dlg.ShowDialog();
        return eleccion;
    }

    private void Cerrar_Click(object sender, RoutedEventArgs e) => Close();
}
