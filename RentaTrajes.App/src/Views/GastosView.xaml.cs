/*
 * Records expenses and shows those from the last 30 days with their total. Registrar_Click checks
 * the concept and the amount, saves the expense under the current user's id with the picked date,
 * clears the inputs and reloads the list. Any failed check writes a message to TxtMsg and saves
 * nothing.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using RentaTrajes.Data;

namespace RentaTrajes.App.Views;

public partial class GastosView : UserControl
{
    private readonly GastoRepository _repo = new(App.Db);

    public GastosView()
    {
        InitializeComponent();
        DpFecha.SelectedDate = DateTime.Today;
        Recargar();
    }

    private void Registrar_Click(object sender, RoutedEventArgs e)
    {
        // Clears the previous message so only this attempt's result shows.
        TxtMsg.Text = "";
        var concepto = TxtConcepto.Text.Trim();
        if (string.IsNullOrWhiteSpace(concepto)) { TxtMsg.Text = "Escribe el concepto."; return; }
        // The amount is parsed with the current culture first, then the invariant culture, so
        // "150.50" and the local format are both accepted; thousands separators only in groups of three.
        if (!(decimal.TryParse(TxtMonto.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out var monto)
                && Importe.GruposValidos(TxtMonto.Text, CultureInfo.CurrentCulture))
            && !(decimal.TryParse(TxtMonto.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out monto)
                && Importe.GruposValidos(TxtMonto.Text, CultureInfo.InvariantCulture)))
        { TxtMsg.Text = "Monto inválido."; return; }
        // Parsing accepts negatives and zero, so they are rejected here.
        if (monto <= 0) { TxtMsg.Text = "El monto debe ser mayor a cero."; return; }

        // An empty date picker saves the expense as today, and a session user is assumed to exist.
        _repo.Add(DpFecha.SelectedDate ?? DateTime.Today, concepto, monto, AppSession.Current!.Id);
        TxtConcepto.Text = "";
        TxtMonto.Text = "";
        Recargar();
    }

    private void Recargar()
    {
        // From 30 days before today up to today; on the 31st of a month that starts on the 1st.
        var desde = DateTime.Today.AddDays(-30);
        var hasta = DateTime.Today;
        var lista = _repo.Rango(desde, hasta);
        Grid.ItemsSource = lista;
        TxtRango.Text = $"Gastos de los últimos 30 días ({desde:dd/MM/yyyy} – {hasta:dd/MM/yyyy})";
        // Formatted as currency without decimals, so a total of 150.50 is displayed rounded.
        TxtTotal.Text = "Total: " + lista.Sum(g => g.Monto).ToString("C0");
    }
}
