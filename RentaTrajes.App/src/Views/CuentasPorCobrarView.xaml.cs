/*
 * Lists the accounts receivable that ReporteRepository returns, totals their Saldo, and switches
 * between the total panel and an empty-list message. Printing uses the same list loaded by the
 * last Cargar, which reloads only at construction and on Actualizar.
 */
using System.Windows;
using System.Windows.Controls;
using RentaTrajes.App.Printing;
using RentaTrajes.Data;

namespace RentaTrajes.App.Views;

/// Cuentas por cobrar: rentas activas con saldo > 0.
public partial class CuentasPorCobrarView : UserControl
{
    private readonly ReporteRepository _repo = new(App.Db);
    /// <summary>
    /// Snapshot from the last Cargar; the grid and the ticket both use it.
    /// </summary>
    private List<CuentaPorCobrar> _cuentas = new();

    public CuentasPorCobrarView()
    {
        InitializeComponent();
        Cargar();
    }

    private void Actualizar_Click(object sender, RoutedEventArgs e) => Cargar();

    private void Cargar()
    {
        _cuentas = _repo.CuentasPorCobrar();
        Grid.ItemsSource = _cuentas;
        // An empty list sums to zero, but the total panel is hidden in that case.
        var total = _cuentas.Sum(c => c.Saldo);
        TxtTotal.Text = total.ToString("C0");
        var hay = _cuentas.Count > 0;
        PanelTotal.Visibility = hay ? Visibility.Visible : Visibility.Collapsed;
        TxtVacio.Visibility = hay ? Visibility.Collapsed : Visibility.Visible;
        Subtitulo.Text = hay
            ? $"{_cuentas.Count} renta(s) activa(s) con saldo · por defecto, la devolución más próxima. En rojo, las ya vencidas. Haz clic en una columna para reordenar."
            : "Rentas activas con saldo pendiente.";
    }

    private void Imprimir_Click(object sender, RoutedEventArgs e)
    {
        // An empty list shows a message instead of opening an empty preview.
        if (_cuentas.Count == 0)
        {
            MessageBox.Show("No hay cuentas por cobrar para imprimir.", "Cuentas por cobrar",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var s = TicketBuilder.CuentasPorCobrar(_cuentas);
        new TicketPreviewWindow("Cuentas por cobrar", new[] { s }) { Owner = Window.GetWindow(this) }.ShowDialog();
    }
}
