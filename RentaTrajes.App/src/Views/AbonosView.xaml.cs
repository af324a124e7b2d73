/*
 * Drives the payments screen: a search by folio, name or phone goes through
 * RentaRepository.Buscar, and a single match or a double-clicked row loads a RentaDetalle into
 * _actual. Mostrar renders that detail and uses it to enable or disable the actions. Editing,
 * cancelling, registering a payment and reprinting all read _actual and do nothing while it is
 * null. After cancelling or registering a payment, the detail is reloaded from the repository so
 * totals and button states reflect the stored data rather than the earlier copy.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RentaTrajes.App.Printing;
using RentaTrajes.Data;

namespace RentaTrajes.App.Views;

// Registrar y reimprimir abonos: buscar por nombre, teléfono o folio.
public partial class AbonosView : UserControl
{
    /// <summary>
    /// One repository per view instance, built on the shared App.Db.
    /// </summary>
    private readonly RentaRepository _repo = new(App.Db);
    /// <summary>
    /// The rental currently shown; null until a detail loads and again at the start of every
    /// search, which is what each action handler tests before acting.
    /// </summary>
    private RentaDetalle? _actual;

    public AbonosView() => InitializeComponent();

    // ----- buscar y detalle -----
    private void Buscar_Click(object sender, RoutedEventArgs e)
    {
        TxtBuscarMsg.Text = "";
        // A previous multi-match hint may have left the muted brush; each search starts on Danger.
        TxtBuscarMsg.Foreground = (System.Windows.Media.Brush)Application.Current.Resources["Danger"];
        // Clearing the selection and hiding both panels first means a failed search leaves nothing
        // from the previous rental for the buttons to act on.
        _actual = null;
        PanelDetalle.Visibility = PanelResultados.Visibility = Visibility.Collapsed;

        var q = TxtFolio.Text.Trim();
        if (string.IsNullOrEmpty(q))
        {
            TxtBuscarMsg.Text = "Escribe un folio, nombre o teléfono.";
            return;
        }

        var resultados = _repo.Buscar(q);
        if (resultados.Count == 0)
        {
            TxtBuscarMsg.Text = "Sin coincidencias para \"" + q + "\".";
            return;
        }
        // A single match skips the results grid and opens its detail directly; two or more fill
        // the grid and wait for a double click.
        if (resultados.Count == 1)
        {
            CargarDetalle(resultados[0].Folio);
            return;
        }
        ResultsGrid.ItemsSource = resultados;
        PanelResultados.Visibility = Visibility.Visible;
        TxtBuscarMsg.Text = $"{resultados.Count} coincidencias. Elige una (doble clic).";
        TxtBuscarMsg.Foreground = (System.Windows.Media.Brush)
            Application.Current.Resources["TextMuted"];
    }

    private void TxtFolio_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marked handled so the Enter key is consumed here; the KeyEventArgs can be passed on
        // because it is a RoutedEventArgs and Buscar_Click ignores its arguments.
        e.Handled = true;
        Buscar_Click(sender, e);
    }

    private void Resultado_DobleClic(object sender, MouseButtonEventArgs e)
    {
        if (ResultsGrid.SelectedItem is RentaResumen r)
            CargarDetalle(r.Folio);
    }

    private void CargarDetalle(string folio)
    {
        var det = _repo.BuscarPorFolio(folio);
        // When the folio is not found, _actual and the panels keep whatever state they had and
        // only the message changes.
        if (det is null)
        {
            TxtBuscarMsg.Text = "No se encontró el folio " + folio + ".";
            return;
        }
        _actual = det;
        TxtBuscarMsg.Text = "";
        Mostrar(det);
    }

    private void Mostrar(RentaDetalle det)
    {
        TxtCliente.Text = det.Cliente.NombreCompleto;
        TxtInfo.Text = $"Folio {det.Renta.Folio} · Evento {det.Renta.FechaRenta:dd/MM/yyyy} · Devolución {det.Renta.FechaEntrega:dd/MM/yyyy}"
            + (string.IsNullOrWhiteSpace(det.Renta.Evento) ? "" : " · " + det.Renta.Evento);
        ListaItems.ItemsSource = det.Renta.Items;
        ListaAbonos.ItemsSource = det.Renta.Abonos;
        // C0 formats each amount as currency in the current culture with no decimal places.
        TxtSubtotal.Text = det.Renta.Subtotal.ToString("C0");
        TxtPagado.Text = det.Pagado.ToString("C0");
        TxtSaldo.Text = det.Saldo.ToString("C0");

        // Both flags lock the amount box and Registrar, but only a cancelled rental also disables
        // Editar and Cancelar and shows the badge; if both hold, the red cancelled message wins
        // over the liquidated one.
        var cancelada = det.Renta.Estado == EstadoRenta.Cancelada;
        var liquidada = det.Liquidada;
        BadgeCancelada.Visibility = cancelada ? Visibility.Visible : Visibility.Collapsed;
        TxtMonto.IsEnabled = !liquidada && !cancelada;
        BtnRegistrar.IsEnabled = !liquidada && !cancelada;
        BtnEditar.IsEnabled = !cancelada;
        BtnCancelar.IsEnabled = !cancelada;
        // The amount box is emptied on every load, so a value typed for one rental never carries
        // over to another.
        TxtMonto.Text = "";

        TxtAbonoMsg.Visibility = liquidada || cancelada ? Visibility.Visible : Visibility.Collapsed;
        if (cancelada)
        {
            TxtAbonoMsg.Foreground = (System.Windows.Media.Brush)
                Application.Current.Resources["Danger"];
            TxtAbonoMsg.Text = "Renta cancelada.";
        }
        else if (liquidada)
        {
            TxtAbonoMsg.Foreground = (System.Windows.Media.Brush)
                Application.Current.Resources["Ok"];
            TxtAbonoMsg.Text = "Esta renta ya está liquidada.";
        }
        PanelDetalle.Visibility = Visibility.Visible;
    }

    // ----- acciones -----
    private void Editar_Click(object sender, RoutedEventArgs e)
    {
        if (_actual is null) return;
        (Window.GetWindow(this) as MainWindow)?.EditarRenta(_actual);
    }

    private void Cancelar_Click(object sender, RoutedEventArgs e)
    {
        if (_actual is null) return;
        var r = MessageBox.Show(
            $"¿Cancelar la renta folio {_actual.Renta.Folio} de {_actual.Cliente.NombreCompleto}?\n\n"
                + "La renta se conserva en el historial pero ya no admitirá abonos.",
            "Cancelar renta", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (r != MessageBoxResult.Yes) return;
        _repo.Cancelar(_actual.Renta.Id);
        CargarDetalle(_actual.Renta.Folio);
    }

    private void Registrar_Click(object sender, RoutedEventArgs e)
    {
        if (_actual is null) return;
        // Every message from this handler is an error, so the brush goes back to Danger in case
        // Mostrar left it on Ok, and any earlier message stays hidden until Msg shows a new one.
        TxtAbonoMsg.Foreground = (System.Windows.Media.Brush)
            Application.Current.Resources["Danger"];
        TxtAbonoMsg.Visibility = Visibility.Collapsed;

        // Try the current culture first, then invariant, so both "1.500,50" and "1,500.50" style
        // input can parse. NumberStyles.Any also accepts a currency symbol and thousands
        // separators, taken only in groups of three digits.
        if (!(decimal.TryParse(TxtMonto.Text, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.CurrentCulture, out var monto)
                && Importe.GruposValidos(TxtMonto.Text, System.Globalization.CultureInfo.CurrentCulture))
            && !(decimal.TryParse(TxtMonto.Text, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out monto)
                && Importe.GruposValidos(TxtMonto.Text, System.Globalization.CultureInfo.InvariantCulture)))
        {
            Msg("Escribe un monto válido.");
            return;
        }
        // The checks run in order after parsing: with a balance of 500, an input of 0 fails the
        // first, 600 fails the second, and 500 passes and settles the rental.
        if (monto <= 0) { Msg("El monto debe ser mayor a cero."); return; }
        if (monto > _actual.Saldo) { Msg($"El abono no puede ser mayor al saldo ({_actual.Saldo:C0})."); return; }

        // The new balance returned by the repository is what the tickets print; the payment is
        // stored before the preview opens, so closing the preview does not undo it.
        var nuevoSaldo = _repo.RegistrarAbono(_actual.Renta.Id, monto, AppSession.Current.Id);

        var renta = _actual.Renta;
        var cliente = _actual.Cliente;
        // Two tickets carry the same data, one marked as the customer copy and one as the store
        // copy, both at the default width.
        var copiaCliente = TicketBuilder.Abono(renta, cliente, monto, nuevoSaldo, TicketCopia.Cliente, TicketBuilder.AnchoDefault);
        var copiaNegocio = TicketBuilder.Abono(renta, cliente, monto, nuevoSaldo, TicketCopia.Tienda, TicketBuilder.AnchoDefault);
        var win = new TicketPreviewWindow(
            $"Abono · Folio {renta.Folio} · Saldo {nuevoSaldo:C0}",
            new[] { copiaCliente, copiaNegocio }, null, null) { Owner = Window.GetWindow(this) };
        win.ShowDialog();

        // Refrescar el detalle con el abono nuevo
        var actualizado = _repo.BuscarPorFolio(renta.Folio);
        // If the folio can no longer be found, the view keeps showing the detail from before the
        // payment.
        if (actualizado is not null)
        {
            _actual = actualizado;
            Mostrar(actualizado);
        }
    }

    private void Reimprimir_Click(object sender, RoutedEventArgs e)
    {
        if (_actual is null) return;
        var renta = _actual.Renta;
        var cliente = _actual.Cliente;
        // Uses the amount paid as last loaded into _actual and prints the same customer and store
        // pair of copies as a payment ticket does.
        var pagado = _actual.Pagado;
        var copiaCliente = TicketBuilder.Renta(renta, cliente, pagado, TicketCopia.Cliente, TicketBuilder.AnchoDefault);
        var copiaNegocio = TicketBuilder.Renta(renta, cliente, pagado, TicketCopia.Tienda, TicketBuilder.AnchoDefault);
        var win = new TicketPreviewWindow(
            $"Ticket · Folio {renta.Folio} · Saldo {_actual.Saldo:C0}",
            new[] { copiaCliente, copiaNegocio }, renta.Folio, null)
        { Owner = Window.GetWindow(this) };
        win.ShowDialog();
    }

    /// <summary>
    /// Shows the text in whatever brush the caller last set; its only caller, Registrar_Click, sets
    /// Danger first.
    /// </summary>
    private void Msg(string m)
    {
        TxtAbonoMsg.Text = m;
        TxtAbonoMsg.Visibility = Visibility.Visible;
    }
}
