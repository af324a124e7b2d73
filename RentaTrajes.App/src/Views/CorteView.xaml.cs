/*
 * Global cut report over a chosen date range. The Hoy and Mes buttons fill both date pickers and
 * highlight themselves, and editing a date by hand clears that highlight. The _ajustandoPreset
 * flag keeps a preset's own date changes from clearing its highlight. Generar reads the pickers,
 * puts them in order, asks ReporteRepository for the totals and shows them. Printing reuses the
 * last generated result and adds the rentals and expenses for its range.
 */
using System.Windows;
using System.Windows.Controls;
using RentaTrajes.App.Printing;
using RentaTrajes.Data;

namespace RentaTrajes.App.Views;

public partial class CorteView : UserControl
{
    private readonly ReporteRepository _repo = new(App.Db);
    private readonly GastoRepository _gastos = new(App.Db);
    private Corte? _ultimo;
    /// <summary>
    /// True only while a preset is writing the pickers; Fechas_Changed then leaves the highlight
    /// alone.
    /// </summary>
    private bool _ajustandoPreset;

    public CorteView()
    {
        InitializeComponent();
        // The flag is raised before the dates are assigned because each assignment fires
        // Fechas_Changed.
        _ajustandoPreset = true;
        DpDesde.SelectedDate = DateTime.Today;
        DpHasta.SelectedDate = DateTime.Today;
        _ajustandoPreset = false;
        MarcarPreset(BtnHoy);
        Generar();
    }

    private void Generar_Click(object sender, RoutedEventArgs e) => Generar();

    private void Hoy_Click(object sender, RoutedEventArgs e)
    {
        _ajustandoPreset = true;
        DpDesde.SelectedDate = DateTime.Today;
        DpHasta.SelectedDate = DateTime.Today;
        _ajustandoPreset = false;
        MarcarPreset(BtnHoy);
        Generar();
    }

    private void Mes_Click(object sender, RoutedEventArgs e)
    {
        var hoy = DateTime.Today;
        _ajustandoPreset = true;
        // Month preset runs from the first of the current month to today; on the 17th it covers
        // the 1st to the 17th.
        DpDesde.SelectedDate = new DateTime(hoy.Year, hoy.Month, 1);
        DpHasta.SelectedDate = hoy;
        _ajustandoPreset = false;
        MarcarPreset(BtnMes);
        Generar();
    }

    // Si el usuario mueve las fechas a mano, ningún preset queda "seleccionado".
    private void Fechas_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ajustandoPreset) MarcarPreset(null);
    }

    private void MarcarPreset(Button? activo)
    {
        if (BtnHoy == null || BtnMes == null) return; // antes de InitializeComponent
        foreach (var b in new[] { BtnHoy, BtnMes })
            b.Style = (Style)FindResource(ReferenceEquals(b, activo) ? "BtnPrimary" : "BtnGhost");
    }

    private void Generar()
    {
        // An empty picker counts as today.
        var desde = DpDesde.SelectedDate ?? DateTime.Today;
        var hasta = DpHasta.SelectedDate ?? DateTime.Today;
        // A reversed range is swapped, so from the 10th to the 5th becomes the 5th to the 10th.
        if (hasta < desde) (desde, hasta) = (hasta, desde);

        var c = _repo.Corte(desde, hasta);
        _ultimo = c;

        TxtRentas.Text = c.RentasNuevas.ToString();
        TxtIngresos.Text = c.Ingresos.ToString("C0");
        TxtGastos.Text = c.Gastos.ToString("C0");
        TxtNeto.Text = c.Neto.ToString("C0");
        TxtValorRentado.Text = c.ValorRentado.ToString("C0");
        // Cobrado repeats the Ingresos figure.
        TxtCobrado.Text = c.Ingresos.ToString("C0");
        TxtPendiente.Text = c.PendientePeriodo.ToString("C0");
        TxtRango.Text = $"Periodo: {c.Desde:dd/MM/yyyy} – {c.Hasta:dd/MM/yyyy}   ·   NETO = abonos cobrados − gastos.   " +
                        $"Valor rentado = lo vendido (subtotal − descuento) de las rentas del periodo; Pendiente = saldo de las que siguen activas.";
        PanelResultado.Visibility = Visibility.Visible;
    }

    private void Imprimir_Click(object sender, RoutedEventArgs e)
    {
        // Generates only when nothing has been shown yet, so the ticket uses the last generated
        // range even if the pickers changed since.
        if (_ultimo == null) Generar();
        var c = _ultimo!;
        var rentas = _repo.RentasEnRango(c.Desde, c.Hasta);
        var gastos = _gastos.Rango(c.Desde, c.Hasta);
        // The ticket carries the current user's name, or an empty one with no session.
        var s = TicketBuilder.Corte(c, rentas, gastos, AppSession.Current?.Nombre ?? "");
        new TicketPreviewWindow($"Corte {c.Desde:dd/MM} – {c.Hasta:dd/MM}", new[] { s })
        { Owner = Window.GetWindow(this) }.ShowDialog();
    }
}
