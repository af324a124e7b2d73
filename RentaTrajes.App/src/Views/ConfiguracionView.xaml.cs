/*
 * Lets the user edit the shop settings held in the static ShopInfo. Cargar copies those values
 * into the controls, AplicarUI writes the controls back, and Guardar_Click stores them through the
 * repository. Preview and calibration apply unsaved values to ShopInfo and then reload it from the
 * repository, so the stored settings win again. A chosen logo is copied next to the database file,
 * and only its path is kept until saving. The view also shows license status, checks for updates,
 * diagnoses the selected printer and sends a test pulse to the cash drawer.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using RentaTrajes.App.Printing;
using RentaTrajes.Data;
using Microsoft.Win32;

namespace RentaTrajes.App.Views;

public partial class ConfiguracionView : UserControl
{
    /// <summary>
    /// Used only to save ShopInfo and to reload it after a preview or calibration has changed it in
    /// memory.
    /// </summary>
    private readonly ConfigRepository _repo = new(App.Db);
    /// <summary>
    /// Logo path not yet stored; an empty string means no logo. It reaches ShopInfo only through
    /// AplicarUI.
    /// </summary>
    private string _logoPath = "";

    public ConfiguracionView()
    {
        // Must run before Cargar and MostrarLicencia, because both write to the named controls it
        // creates.
        InitializeComponent();
        Cargar();
        MostrarLicencia();
    }

    private void MostrarLicencia()
    {
        var r = App.License.Validar();
        TxtLicEstado.Text = "Estado: " + r.Mensaje;
        TxtLicMaquina.Text = "Código de esta computadora: " + App.License.CodigoDeMaquina();
        TxtVersion.Text = "Versión instalada: " + UpdateChecker.Actual().ToString(3);
        // The status text takes a brush from the application resources: "Ok" when valid, "Text" on
        // trial, "Danger" for any other state.
        TxtLicEstado.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources[
            r.State == Valsarix.Licensing.LicenseState.Valid ? "Ok" :
            r.State == Valsarix.Licensing.LicenseState.Trial ? "Text" : "Danger"];
    }

    /// <summary>
    /// The button is disabled while the search runs so it can't be started twice, and the finally
    /// block re-enables it even if the search throws.
    /// </summary>
    private async void Actualizaciones_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn) { btn.IsEnabled = false; btn.Content = "Buscando…"; }
        try
        {
            var info = await UpdateChecker.BuscarAsync();
            // A null result covers both "no newer version" and "no connection", as the message
            // itself tells the user.
            if (info == null)
            {
                MessageBox.Show($"Ya tienes la versión más reciente ({UpdateChecker.Actual().ToString(3)}).\n\n(Si no hay internet, este aviso también aparece: Rentea funciona sin conexión.)",
                    "Actualizaciones", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (MessageBox.Show($"Hay una versión nueva: {info.Version}\n\n{info.Notas}\n\n¿Abrir la página de descarga?",
                    "Actualización disponible", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                UpdateChecker.AbrirUrl(info.Url);
            }
        }
        finally
        {
            if (sender is Button btn2) { btn2.IsEnabled = true; btn2.Content = "Buscar actualizaciones"; }
        }
    }

    private void Activar_Click(object sender, RoutedEventArgs e)
    {
        var w = new ActivacionWindow(false) { Owner = Window.GetWindow(this) };
        w.ShowDialog();
        MostrarLicencia();
    }

    private void Cargar()
    {
        TxtNombre.Text = ShopInfo.Nombre;
        TxtGiro.Text = ShopInfo.Giro;
        TxtPropietario.Text = ShopInfo.Propietario;
        TxtRfc.Text = ShopInfo.Rfc;
        TxtDireccion.Text = ShopInfo.Direccion;
        TxtCiudad.Text = ShopInfo.Ciudad;
        TxtTelefono.Text = ShopInfo.Telefono;
        TxtDias.Text = ShopInfo.DiasEntrega.ToString();
        TxtPie.Text = ShopInfo.PieRecibo;
        TxtPagare.Text = ShopInfo.Pagare;
        // Maps the stored width to the combo position: 30 gives index 0, 48 gives index 2, and any
        // other value, such as 40, selects the middle item.
        CmbAncho.SelectedIndex = ShopInfo.AnchoTicket == 30 ? 0 : ShopInfo.AnchoTicket == 48 ? 2 : 1;

        // Item 0 is the system-default placeholder, so elsewhere an index of 0 or less means "no
        // specific printer".
        CmbImpresora.Items.Clear();
        CmbImpresora.Items.Add("(usar la del sistema)");
        foreach (var p in TicketPrinter.Impresoras()) CmbImpresora.Items.Add(p);
        // If the saved printer is no longer installed or was never set, the selection falls back
        // to the placeholder.
        CmbImpresora.SelectedItem = !string.IsNullOrWhiteSpace(ShopInfo.Impresora) && CmbImpresora.Items.Contains(ShopInfo.Impresora)
            ? ShopInfo.Impresora : CmbImpresora.Items[0];

        ChkTieneCajon.IsChecked = ShopInfo.TieneCajon;
        ChkCajon.IsChecked = ShopInfo.AbrirCajon;
        PanelCajon.Visibility = ShopInfo.TieneCajon ? Visibility.Visible : Visibility.Collapsed;

        ChkTextoDirecto.IsChecked = ShopInfo.TextoDirecto;
        ChkCodigoBarras.IsChecked = ShopInfo.ImprimirCodigoBarras;
        ChkHorario.IsChecked = ShopInfo.ImprimirHorario;
        TxtHorario.Text = ShopInfo.Horario;
        PanelHorario.Visibility = ShopInfo.ImprimirHorario ? Visibility.Visible : Visibility.Collapsed;
        ChkSeparadores.IsChecked = ShopInfo.Separadores;
        ChkResguardo.IsChecked = ShopInfo.Resguardo;
        ChkFirma.IsChecked = ShopInfo.Firma;

        _logoPath = ShopInfo.LogoPath;
        MostrarLogo();
        // Runs after the checkboxes are loaded, so the direct-text lock reflects the saved
        // setting.
        ActualizarCandado();
    }

    private void MostrarLogo()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(_logoPath) && File.Exists(_logoPath))
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole image at EndInit and releases the file, so the logo file
                // can later be overwritten or deleted while it is shown.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(_logoPath);
                bmp.EndInit();
                ImgLogo.Source = bmp;
                return;
            }
        }
        catch { }
        // Reached when the path is empty, the file is missing or decoding threw; the preview is
        // cleared.
        ImgLogo.Source = null;
    }

    private void SeleccionarLogo_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Elegir logo",
            Filter = "Imágenes (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp"
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Se copia junto a la base de datos: sigue funcionando aunque se mueva la carpeta,
            // y no depende de dónde esté el archivo original.
            string dir = Path.GetDirectoryName(App.Db.DbPath)!;
            // Only the extension of the chosen file survives, lowercased. For example, "Mi
            // Logo.PNG" becomes "logo.png" in the database folder.
            string destino = Path.Combine(dir, "logo" + Path.GetExtension(dlg.FileName).ToLowerInvariant());
            // Picking the logo file that is already in place needs no copy (nor its deletion).
            if (!string.Equals(Path.GetFullPath(dlg.FileName), Path.GetFullPath(destino), StringComparison.OrdinalIgnoreCase))
            {
                // Si ya había uno con otra extensión, se borra para no dejar basura; the saved logo
                // stays until Guardar_Click stores the new path.
                foreach (var viejo in Directory.GetFiles(dir, "logo.*"))
                    if (!string.Equals(viejo, ShopInfo.LogoPath, StringComparison.OrdinalIgnoreCase))
                        try { File.Delete(viejo); } catch { }
                // Overwrite is on, so a logo that already has the same extension is replaced.
                File.Copy(dlg.FileName, destino, true);
            }
            // The new path lives only in this field until Guardar_Click stores it.
            _logoPath = destino;
            MostrarLogo();
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo cargar el logo:\n\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void QuitarLogo_Click(object sender, RoutedEventArgs e)
    {
        // Only the path is cleared and the file stays on disk; the change takes effect when it is
        // saved.
        _logoPath = "";
        MostrarLogo();
    }

    private void AplicarUI()
    {
        ShopInfo.Nombre = TxtNombre.Text.Trim();
        ShopInfo.Giro = TxtGiro.Text.Trim();
        ShopInfo.Propietario = TxtPropietario.Text.Trim();
        ShopInfo.Rfc = TxtRfc.Text.Trim();
        ShopInfo.Direccion = TxtDireccion.Text.Trim();
        ShopInfo.Ciudad = TxtCiudad.Text.Trim();
        ShopInfo.Telefono = TxtTelefono.Text.Trim();
        ShopInfo.PieRecibo = TxtPie.Text.Trim();
        ShopInfo.Pagare = TxtPagare.Text.Trim();
        ShopInfo.LogoPath = _logoPath;
        // The width comes from the selected item's Tag. If the Tag is missing or not numeric, the
        // previous width is kept.
        if (CmbAncho.SelectedItem is ComboBoxItem ai && ai.Tag is string tag && int.TryParse(tag, out var ancho))
            ShopInfo.AnchoTicket = ancho;
        // Only 1 to 29 days are accepted. "0", "30" or "abc" keep the previous value without
        // warning.
        if (int.TryParse(TxtDias.Text, out var dias) && dias > 0 && dias < 30)
            ShopInfo.DiasEntrega = dias;

        // The placeholder at index 0 is stored as an empty string, meaning the system printer.
        ShopInfo.Impresora = CmbImpresora.SelectedIndex > 0 ? CmbImpresora.SelectedItem as string ?? "" : "";
        ShopInfo.TieneCajon = ChkTieneCajon.IsChecked == true;
        // The drawer can only be set to open when the printer is marked as having one.
        ShopInfo.AbrirCajon = ShopInfo.TieneCajon && ChkCajon.IsChecked == true;
        ShopInfo.TextoDirecto = ChkTextoDirecto.IsChecked == true;
        ShopInfo.ImprimirCodigoBarras = ChkCodigoBarras.IsChecked == true;
        ShopInfo.ImprimirHorario = ChkHorario.IsChecked == true;
        ShopInfo.Horario = TxtHorario.Text.Trim();
        ShopInfo.Separadores = ChkSeparadores.IsChecked == true;
        ShopInfo.Resguardo = ChkResguardo.IsChecked == true;
        ShopInfo.Firma = ChkFirma.IsChecked == true;
    }

    private void Guardar_Click(object sender, RoutedEventArgs e)
    {
        AplicarUI();
        // Persists whatever AplicarUI has just placed in ShopInfo.
        _repo.GuardarShopInfo();
        TxtMsg.Text = "✔ Guardado.";
        TxtMsg.Visibility = Visibility.Visible;
    }

    private void VistaPrevia_Click(object sender, RoutedEventArgs e)
    {
        // Se prueban los cambios SIN guardarlos todavía.
        AplicarUI();
        try
        {
            // The sample ticket reads ShopInfo, which now holds the unsaved values from the form.
            var win = TicketPreviewWindow.Muestra();
            win.Owner = Window.GetWindow(this);
            win.ShowDialog();
        }
        finally
        {
            // Lo que se ajustó para la muestra se descarta: manda lo guardado.
            _repo.CargarShopInfo();
        }
    }

    private void TextoDirecto_Changed(object sender, RoutedEventArgs e) => ActualizarCandado();

    private void ActualizarCandado()
    {
        // Returns early while the panel is still null, so the handler can't dereference it before
        // the controls are assigned.
        if (PanelCandado == null) return;
        bool activo = ChkTextoDirecto.IsChecked == true;
        // In direct-text mode the controls below are dimmed and disabled, because their options
        // need graphics the text mode doesn't draw.
        PanelCandado.Visibility = activo ? Visibility.Visible : Visibility.Collapsed;
        // Lo único que necesita gráficos en el recibo:
        foreach (UIElement el in new UIElement[] { ChkCodigoBarras, ChkHorario, PanelHorario, LblLogo, PanelLogo })
        {
            el.IsEnabled = !activo;
            el.Opacity = activo ? 0.5 : 1;
        }
    }

    private void TieneCajon_Changed(object sender, RoutedEventArgs e)
    {
        if (PanelCajon == null) return;
        PanelCajon.Visibility = ChkTieneCajon.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // Unchecking "has drawer" also clears the open-drawer option, so a hidden checkbox can't
        // stay checked.
        if (ChkTieneCajon.IsChecked != true) ChkCajon.IsChecked = false;
    }

    private void Horario_Changed(object sender, RoutedEventArgs e)
    {
        if (PanelHorario == null) return;
        PanelHorario.Visibility = ChkHorario.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Diagnostico_Click(object sender, RoutedEventArgs e)
    {
        var sb = new System.Text.StringBuilder();
        bool sospechoso = false;
        try
        {
            var ps = new System.Drawing.Printing.PrinterSettings();
            var sel = CmbImpresora.SelectedIndex > 0 ? CmbImpresora.SelectedItem as string ?? "" : "";
            // With no specific printer chosen, PrinterSettings keeps the system default printer
            // name.
            if (!string.IsNullOrWhiteSpace(sel)) ps.PrinterName = sel;

            sb.AppendLine($"Impresora: {ps.PrinterName}");
            sb.AppendLine($"¿Válida?: {(ps.IsValid ? "sí" : "NO")}");

            float dpi = 0;
            using (var g = ps.CreateMeasurementGraphics())
                dpi = g?.DpiX ?? 0;
            sb.AppendLine($"Resolución: {dpi:0} ppp   (una térmica de tickets da ~203)");

            var papel = ps.DefaultPageSettings;
            var imp = papel.PrintableArea;
            // Paper sizes are in hundredths of an inch. For example, a width of 315 gives 3.15 in
            // × 25.4 = 80.0 mm.
            sb.AppendLine($"Papel actual: {papel.PaperSize.PaperName} — {papel.PaperSize.Width / 100.0 * 25.4:0.0} x {papel.PaperSize.Height / 100.0 * 25.4:0.0} mm");
            sb.AppendLine($"Área imprimible: {imp.Width / 100.0 * 25.4:0.0} mm de ancho");

            sb.AppendLine();
            sb.AppendLine("Papeles que soporta:");
            bool hayTermico = false;
            int n = 0;
            foreach (System.Drawing.Printing.PaperSize pz in ps.PaperSizes)
            {
                // A width of 400 hundredths (101.6 mm) or less counts as a thermal roll. With no
                // such size, or a resolution between 0 and 150 dpi, the driver is flagged as
                // suspicious.
                if (pz.Width <= 400) hayTermico = true;
                // n counts every size, but only the first 12 are listed. With 20 sizes, 12 are
                // shown followed by "… y 8 más".
                if (n++ < 12) sb.AppendLine($"  · {pz.PaperName}: {pz.Width / 100.0 * 25.4:0.0} x {pz.Height / 100.0 * 25.4:0.0} mm");
            }
            if (n > 12) sb.AppendLine($"  · … y {n - 12} más");

            // Señales típicas de que esto NO es el driver de una térmica:
            sospechoso = !hayTermico || (dpi > 0 && dpi < 150);
        }
        catch (Exception ex)
        {
            sb.AppendLine("No se pudo consultar la impresora:");
            sb.AppendLine(ex.Message);
        }

        // Uses the width currently chosen in the combo, not yet saved, and falls back to the
        // stored AnchoTicket when the Tag can't be read.
        int ancho = CmbAncho.SelectedItem is ComboBoxItem ai && ai.Tag is string t && int.TryParse(t, out var a) ? a : ShopInfo.AnchoTicket;
        sb.AppendLine();
        // The drawing width goes through the same hundredths-of-an-inch to millimetre conversion
        // as the paper sizes.
        sb.AppendLine($"Rentea dibuja sobre: {TicketPrinter.AnchoImprimibleCent(ancho) / 100.0 * 25.4:0.0} mm ({ancho} columnas).");
        if (ChkTextoDirecto.IsChecked == true)
            sb.AppendLine("Modo TEXTO DIRECTO activo: se manda texto crudo y el driver casi no interviene.");

        // The warning is inserted at position 0, so it appears above the whole report.
        if (sospechoso)
            sb.Insert(0, "*** OJO: ESTE NO PARECE EL DRIVER DE UNA IMPRESORA TÉRMICA ***\n" +
                         "Con ese driver el ticket puede salir deforme sin importar la configuración.\n" +
                         "Si es una impresora vieja o de agujas, activa \"Impresión de texto directo\".\n\n" +
                         "------------------------------------------------------------\n\n");

        MessageBox.Show(sb.ToString(), "Diagnóstico de la impresora", MessageBoxButton.OK,
            sospechoso ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    private void Calibracion_Click(object sender, RoutedEventArgs e)
    {
        // An index of 0 (placeholder) or -1 (no selection) passes null as the printer.
        string? printer = CmbImpresora.SelectedIndex <= 0 ? null : CmbImpresora.SelectedItem as string;
        try
        {
            // AplicarUI is inside the try, so the CargarShopInfo in finally undoes the unsaved
            // values even when printing fails.
            AplicarUI();
            TicketPrinter.ImprimirCalibracion(printer);
            MessageBox.Show("Hoja de calibración enviada. En el papel revisa:\n\n" +
                            "1) ¿El MARCO sale completo? Si se corta a la derecha, el ancho configurado es mayor al real.\n" +
                            "2) ¿La REGLA mide de verdad? Si 10 mm no miden 10 mm, el driver está escalando.\n" +
                            "3) ¿La línea de W's cabe en UN renglón? Si se envuelve, baja el ancho del ticket.\n" +
                            "4) ¿Cuál CÓDIGO lee tu escáner? Usa ese grosor como referencia.",
                "Calibración", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo imprimir la calibración:\n\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _repo.CargarShopInfo(); }
    }

    private void ProbarCajon_Click(object sender, RoutedEventArgs e)
    {
        // Con la impresora seleccionada y SIN guardarla todavía: el pulso va a esa impresora.
        var printer = CmbImpresora.SelectedIndex <= 0 ? null : CmbImpresora.SelectedItem as string;
        // The returned flag chooses both the message and its icon.
        bool ok = Printing.Cajon.Abrir(printer);
        MessageBox.Show(ok
                ? "Se envió el pulso. Si el cajón está conectado a la impresora, debió abrirse."
                : "No se pudo enviar el pulso. Revisa que haya una impresora seleccionada y conectada.",
            "Probar cajón", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }
}
