/*
 * Form for creating a rental or editing an existing one. It gathers client data, garment rows,
 * rental and delivery dates, a discount in pesos or percent, and an initial payment, and
 * recomputes subtotal, discount, total and balance whenever any of them changes. Edit mode exists
 * while _editRentaId is above 0; CargarParaEditar sets it and Limpiar resets it to 0. On save the
 * input is validated, Cliente and Renta objects are built, and a ticket preview dialog gets a
 * callback that creates or updates the record. Only a Guardado result locks the form, until
 * Nueva_Click clears it.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RentaTrajes.App.Printing;
using RentaTrajes.Data;

namespace RentaTrajes.App.Views;

public partial class NuevaRentaView : UserControl
{
    /// <summary>
    /// All three repositories are built from App.Db when the field initializers run, so App.Db must
    /// already exist when this view is constructed.
    /// </summary>
    private readonly RentaRepository _repo = new(App.Db);
    private readonly CatalogoRepository _catalogo = new(App.Db);
    private readonly ClienteRepository _clientes = new(App.Db);
    /// <summary>
    /// This collection is the grid's ItemsSource, and every subtotal is summed from it, so edits
    /// and added rows feed the totals directly.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<ItemRow> _items = new();
    private long _editRentaId;   // 0 = nueva, >0 = editar esta renta
    /// <summary>
    /// This is the client Id loaded for editing and is sent as Cliente.Id on save. It is 0 in new
    /// mode.
    /// </summary>
    private long _editClienteId;
    /// <summary>
    /// This is the amount already paid on the loaded rental. In edit mode PagoActual uses it
    /// instead of the text box, and GuardarEdicion rejects any total below it.
    /// </summary>
    private decimal _pagadoPrevio;
    /// <summary>
    /// Limpiar does not reset this value; only GuardarEdicion reads it, after CargarParaEditar has
    /// set it.
    /// </summary>
    private System.DateTime _fechaRegistro;

    public NuevaRentaView()
    {
        InitializeComponent();
        // The binding is set before Limpiar runs, so the blank starter row that Limpiar adds shows
        // in the grid.
        GridItems.ItemsSource = _items;
        CargarCatalogo();
        Limpiar();
    }

    /// <summary>Combo con el catálogo: al elegir una prenda se agrega un renglón y se recalcula.</summary>
    private void CargarCatalogo()
    {
        var lista = _catalogo.Listar(true);
        CmbCatalogo.ItemsSource = lista;
        // The combo is hidden when the catalog returns no garments.
        CmbCatalogo.Visibility = lista.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// When true, TxtDescuento is a percentage of the subtotal; when false, it is a peso amount.
    /// Both DescuentoMonto and DescuentoPctActual read this flag.
    /// </summary>
    private bool _descEsPorcentaje;

    /// <summary>Agrega la prenda elegida del catálogo como renglón.</summary>
    private void Catalogo_Selected(object sender, SelectionChangedEventArgs e)
    {
        // Resetting SelectedIndex to -1 below raises this event again with no selected item, and
        // this check ignores that. The reset also lets the same garment be picked twice in a row.
        if (CmbCatalogo.SelectedItem is not PrendaCatalogo p) return;
        // quita los renglones vacíos y agrega la prenda.
        foreach (var limpiar in _items.Where(i => string.IsNullOrWhiteSpace(i.Descripcion) && i.Importe == 0).ToList())
            _items.Remove(limpiar);
        // Only rows with a blank description and a zero price were removed, so the blank starter
        // row gives way to the garment, which comes in with quantity 1 at its catalog price.
        _items.Add(new ItemRow { Cantidad = 1, Descripcion = p.Nombre, Importe = p.Precio });
        CmbCatalogo.SelectedIndex = -1;
        Recalcular();
    }

    private void BuscarCliente_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The null check guards calls made while the named elements may not exist yet.
        if (LstClientes == null || PopClientes == null) return;
        var q = TxtBuscarCliente.Text.Trim();
        // The search needs at least two characters after trimming and returns at most 20 clients.
        // The popup opens only when there are matches.
        if (q.Length < 2) { PopClientes.IsOpen = false; return; }
        var res = _clientes.Buscar(q, 20);
        LstClientes.ItemsSource = res;
        PopClientes.IsOpen = res.Count > 0;
    }

    private void Cliente_Elegido(object sender, SelectionChangedEventArgs e)
    {
        // Setting SelectedItem to null further down raises this event again, and the type check
        // ignores it.
        if (LstClientes.SelectedItem is not Cliente c) return;
        TxtNombre.Text = c.Nombre;
        // The surnames are joined with one space and blank parts are skipped, so ("LÓPEZ", "")
        // gives "LÓPEZ".
        TxtApellidos.Text = string.Join(' ', new[] { c.ApellidoPaterno, c.ApellidoMaterno }.Where(s => !string.IsNullOrWhiteSpace(s)));
        TxtTel.Text = c.Telefono;
        TxtColonia.Text = c.Colonia;
        TxtDireccion.Text = c.Direccion;
        PopClientes.IsOpen = false;
        LstClientes.SelectedItem = null;
        TxtBuscarCliente.Clear();
    }

    /// <summary>Editar una renta existente, precargada.</summary>
    public NuevaRentaView(RentaDetalle det) : this()
    {
        // The chained constructor has already run Limpiar, so the fresh folio it fetched is
        // replaced here by the stored one.
        CargarParaEditar(det);
    }

    private void CargarParaEditar(RentaDetalle det)
    {
        _editRentaId = det.Renta.Id;
        _editClienteId = det.Cliente.Id;
        _pagadoPrevio = det.Pagado;
        _fechaRegistro = det.Renta.FechaRegistro;

        TxtNombre.Text = det.Cliente.Nombre;
        TxtApellidos.Text = string.Join(' ', new[] { det.Cliente.ApellidoPaterno, det.Cliente.ApellidoMaterno }.Where(s => !string.IsNullOrWhiteSpace(s)));
        TxtTel.Text = det.Cliente.Telefono;
        TxtColonia.Text = det.Cliente.Colonia;
        TxtDireccion.Text = det.Cliente.Direccion;
        TxtEvento.Text = det.Renta.Evento;
        _items.Clear();
        foreach (var i in det.Renta.Items)
            _items.Add(new ItemRow { Cantidad = i.Cantidad, Descripcion = i.Descripcion, Importe = i.Importe });
        // A rental without items still gets one editable blank row.
        if (_items.Count == 0) _items.Add(new ItemRow());
        DpRenta.SelectedDate = det.Renta.FechaRenta;
        DpEntrega.SelectedDate = det.Renta.FechaEntrega;
        TxtFolio.Text = "Editar folio " + det.Renta.Folio;
        // Tag holds the bare folio, which both save paths read. Text is only the label.
        TxtFolio.Tag = det.Renta.Folio;

        // renta ya guardada: el pago se ve bloqueado y se respeta
        LblPago.Content = "Ya pagado (no editable)";
        // The box is shown rounded to whole pesos, but totals and saving use _pagadoPrevio, not
        // this text.
        TxtPago.Text = det.Pagado.ToString("0");
        TxtPago.IsEnabled = false;
        BtnGuardar.Content = "Guardar cambios";

        // restaurar el descuento tal como se guardó, en su modo
        if (det.Renta.DescuentoPct > 0)
        {
            // The percent mode wins whenever a percentage was stored; for example, DescuentoPct
            // 12.5 shows "12.5". Otherwise the stored peso amount is used.
            _descEsPorcentaje = true;
            TxtDescuento.Text = det.Renta.DescuentoPct.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        }
        else
        {
            _descEsPorcentaje = false;
            TxtDescuento.Text = det.Renta.Descuento > 0 ? det.Renta.Descuento.ToString("0", System.Globalization.CultureInfo.CurrentCulture) : "0";
        }
        // The buttons are restyled for the restored mode and the totals are recomputed with the
        // restored discount and payment.
        ActualizarModoDescuento();
        Recalcular();
    }

    private void AgregarPrenda_Click(object sender, RoutedEventArgs e)
    {
        _items.Add(new ItemRow());
        // nuevo renglón listo para editar: selecciona la descripción
        GridItems.SelectedIndex = _items.Count - 1;
    }

    /// <summary>
    /// CellEditEnding fires before the edited value reaches the ItemRow, so Recalcular is queued on
    /// the dispatcher to run after the commit and see the new value.
    /// </summary>
    private void GridItems_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e) =>
        Dispatcher.BeginInvoke(new System.Action(Recalcular));

    private void TxtPago_TextChanged(object sender, TextChangedEventArgs e) => Recalcular();

    /// <summary>Cambió el texto del descuento.</summary>
    private void Descuento_Changed(object sender, TextChangedEventArgs e) => Recalcular();

    /// <summary>Alterna el modo del descuento: $ u %.</summary>
    private void DescModo_Click(object sender, RoutedEventArgs e)
    {
        // Both mode buttons share this handler; any sender other than BtnDescPct selects pesos.
        _descEsPorcentaje = sender == BtnDescPct;
        ActualizarModoDescuento();
        Recalcular();
    }

    private void ActualizarModoDescuento()
    {
        if (BtnDescPct == null || BtnDescMoney == null) return;
        // The active mode gets the BtnPrimary style and the other gets BtnGhost. FindResource
        // throws if either resource is missing.
        BtnDescPct.Style = (System.Windows.Style)FindResource(_descEsPorcentaje ? "BtnPrimary" : "BtnGhost");
        BtnDescMoney.Style = (System.Windows.Style)FindResource(_descEsPorcentaje ? "BtnGhost" : "BtnPrimary");
    }

    /// <summary>Descuento en MONTO (pesos enteros) según el modo.</summary>
    private decimal DescuentoMonto(decimal subtotal)
    {
        var val = ParseDecimal(TxtDescuento.Text);
        if (val < 0) val = 0;
        // A negative value becomes 0 and a percentage is capped at 100. The result is rounded to
        // whole pesos with halves away from zero and capped at the subtotal. For example, 15% of
        // 1,250 is 187.5, which becomes 188; 2,000 pesos on a subtotal of 1,250 becomes 1,250.
        decimal monto = _descEsPorcentaje ? subtotal * (System.Math.Min(val, 100) / 100m) : val;
        monto = System.Math.Round(monto, 0, System.MidpointRounding.AwayFromZero);
        return monto > subtotal ? subtotal : monto;
    }

    /// <summary>% de descuento que se guarda (informativo).</summary>
    private decimal DescuentoPctActual()
    {
        // In pesos mode the stored percentage is 0. In percent mode it is clamped to 0–100 but not
        // rounded, unlike the amount.
        if (!_descEsPorcentaje) return 0;
        return System.Math.Min(System.Math.Max(ParseDecimal(TxtDescuento.Text), 0), 100);
    }

    private void DpRenta_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The null check guards a call that comes before DpEntrega exists.
        if (DpEntrega == null) return;
        var hoy = System.DateTime.Today;
        var renta = DpRenta.SelectedDate ?? hoy;
        // A new rental cannot start before today, and an empty date counts as today. Setting the
        // date to today raises this handler again, which then computes delivery. In edit mode past
        // dates are kept.
        if (_editRentaId == 0 && renta < hoy) { DpRenta.SelectedDate = hoy; return; }
        CalcularEntrega(renta);
    }

    /// <summary>Entrega = renta + días; si cae en domingo se pasa a lunes.</summary>
    private void CalcularEntrega(System.DateTime renta)
    {
        // The count is at least 1 even if ShopInfo.DiasEntrega is 0 or negative. The Sunday check
        // only drives the label: a Saturday rental with n = 1 lands on Sunday, so " (+1 por
        // domingo)" is appended.
        var n = System.Math.Max(1, ShopInfo.DiasEntrega);
        var ent = Fechas.Entrega(renta, n);
        bool cayoDomingo = renta.Date.AddDays(n).DayOfWeek == System.DayOfWeek.Sunday;
        DpEntrega.SelectedDate = ent;
        if (TxtEntregaInfo != null)
            TxtEntregaInfo.Text = $"{n} días después del evento" + (cayoDomingo ? " (+1 por domingo)" : "");
    }

    /// <summary>Bloquea/habilita la edición del folio mostrado.</summary>
    private void SetBloqueado(bool bloq)
    {
        bool habilitado = !bloq;
        foreach (var c in new System.Windows.Controls.Control[] {
                TxtNombre, TxtApellidos, TxtTel, TxtColonia, TxtEvento, TxtDireccion, DpRenta, GridItems, BtnAgregar, CmbCatalogo, TxtBuscarCliente,
                TxtDescuento, BtnDescMoney, BtnDescPct })
            c.IsEnabled = habilitado;
        // The payment stays disabled in edit mode even when the form is unlocked, because the
        // stored payment is fixed.
        TxtPago.IsEnabled = habilitado && _editRentaId == 0;
        BtnGuardar.Visibility = bloq ? Visibility.Collapsed : Visibility.Visible;
        BtnLimpiar.Visibility = bloq ? Visibility.Collapsed : Visibility.Visible;
        // Locking swaps Guardar and Limpiar for Nueva, which is the only way back to an editable
        // form.
        BtnNueva.Visibility = bloq ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Limpiar runs first so _editRentaId is 0 when SetBloqueado(false) decides whether to enable
    /// TxtPago.
    /// </summary>
    private void Nueva_Click(object sender, RoutedEventArgs e) { Limpiar(); SetBloqueado(false); }

    /// <summary>Pago efectivo: en modo edición siempre lo ya pagado.</summary>
    private decimal PagoActual() => _editRentaId > 0 ? _pagadoPrevio : ParseDecimal(TxtPago.Text);

    private void Recalcular()
    {
        // The method does nothing until all the output controls exist, since text-change handlers
        // can call it while the control is still being built.
        if (TxtSubtotal is null || TxtTotal is null || TxtPago is null || TxtDescMonto is null || TxtTotalRenta is null) return;
        // A quantity below 1 counts as 1: rows (2 × 500) and (0 × 300) give 1,000 + 300 = 1,300.
        // The balance can go negative here if the payment exceeds the total; GuardarNueva rejects
        // that on save.
        decimal subtotal = _items.Sum(i => i.Importe * System.Math.Max(i.Cantidad, 1));
        decimal desc = DescuentoMonto(subtotal);          // en pesos
        decimal total = subtotal - desc;                  // con descuento
        decimal saldo = total - PagoActual();
        TxtSubtotal.Text = subtotal.ToString("C0", System.Globalization.CultureInfo.CurrentCulture);
        TxtDescMonto.Text = "-" + desc.ToString("C0", System.Globalization.CultureInfo.CurrentCulture);
        TxtTotalRenta.Text = total.ToString("C0", System.Globalization.CultureInfo.CurrentCulture);
        TxtTotal.Text = saldo.ToString("C0", System.Globalization.CultureInfo.CurrentCulture);  // SALDO
    }

    private void Guardar_Click(object sender, RoutedEventArgs e)
    {
        // This commits any pending cell edit into its ItemRow before the rows are read.
        GridItems.CommitEdit();
        TxtMsg.Visibility = Visibility.Collapsed;

        // The checks run in this order and the first failure shows its message and stops. The
        // event field is not required.
        if (string.IsNullOrWhiteSpace(TxtNombre.Text)) { Error("El nombre del cliente es obligatorio."); return; }
        if (string.IsNullOrWhiteSpace(TxtTel.Text)) { Error("El teléfono del cliente es obligatorio."); return; }
        if (string.IsNullOrWhiteSpace(TxtColonia.Text)) { Error("La colonia es obligatoria."); return; }
        if (string.IsNullOrWhiteSpace(TxtDireccion.Text)) { Error("La dirección es obligatoria."); return; }

        // A row is kept if it has a description or a positive price, so blank starter rows are
        // dropped.
        var items = _items.Where(i => !string.IsNullOrWhiteSpace(i.Descripcion) || i.Importe > 0).ToList();
        if (items.Count == 0) { Error("Agrega al menos una prenda."); return; }

        decimal subtotal = items.Sum(i => i.Importe * System.Math.Max(i.Cantidad, 1)); // con cantidad
        var cliente = new Cliente
        {
            Id = _editClienteId,
            Nombre = TxtNombre.Text.Trim().ToUpperInvariant(),
            ApellidoPaterno = TxtApellidos.Text.Trim().ToUpperInvariant(),
            ApellidoMaterno = "",
            Telefono = TxtTel.Text.Trim(),
            Direccion = TxtDireccion.Text.Trim().ToUpperInvariant(),
            Colonia = TxtColonia.Text.Trim().ToUpperInvariant(),
        };
        // The stored quantity is at least 1, which matches how the subtotal was computed.
        var itemsReales = items.Select(i => new RentaItem { Cantidad = System.Math.Max(i.Cantidad, 1), Descripcion = i.Descripcion.Trim().ToUpperInvariant(), Importe = i.Importe }).ToList();
        decimal descuento = DescuentoMonto(subtotal);   // se incrusta en el total al guardar
        decimal descPct = DescuentoPctActual();
        if (_editRentaId > 0)
            GuardarEdicion(cliente, itemsReales, subtotal, descuento, descPct);
        else
            GuardarNueva(cliente, itemsReales, subtotal, descuento, descPct);
    }

    private void GuardarNueva(Cliente cliente, System.Collections.Generic.List<RentaItem> items, decimal subtotal, decimal descuento, decimal descPct)
    {
        // For example, subtotal 1,300 with a discount of 130 gives a total of 1,170; a payment of
        // 500 is allowed and stores Total 670 as the balance.
        decimal total = subtotal - descuento;                                          // con descuento ya aplicado
        decimal pago = ParseDecimal(TxtPago.Text);
        if (pago < 0) { Error("El abono no puede ser negativo."); return; }
        if (pago > total) { Error("El abono no puede ser mayor que el total con descuento."); return; }

        var renta = new Renta
        {
            Folio = TxtFolio.Tag as string ?? _repo.SiguienteFolio(),
            Evento = TxtEvento.Text.Trim().ToUpperInvariant(),
            FechaRenta = DpRenta.SelectedDate ?? System.DateTime.Today,
            FechaEntrega = DpEntrega.SelectedDate ?? System.DateTime.Today,
            Subtotal = subtotal,
            Descuento = descuento,
            DescuentoPct = descPct,
            Total = total - pago,                                                       // SALDO
            Estado = EstadoRenta.Activa,
            CreatedBy = AppSession.Current.Id,
            Items = items,
        };

        // no se marca guardada hasta salir por Imprimir
        var r = Imprimir($"Folio {renta.Folio} · Saldo {renta.Total:C0}", renta, cliente, pago,
            () => { _repo.CrearRenta(cliente, renta, pago); return true; });
        // Any result other than Guardado leaves the form editable so the user can adjust and try
        // again.
        if (r == ResultadoPreview.Guardado)
            SetBloqueado(true);
    }

    private void GuardarEdicion(Cliente cliente, System.Collections.Generic.List<RentaItem> items, decimal subtotal, decimal descuento, decimal descPct)
    {
        decimal total = subtotal - descuento;                                          // con descuento ya aplicado
        // For example, with 800 already paid, a new total of 750 is rejected.
        if (total < _pagadoPrevio) { Error($"El total con descuento ({total:C0}) no puede ser menor a lo ya pagado ({_pagadoPrevio:C0})."); return; }

        var renta = new Renta
        {
            Id = _editRentaId,
            Folio = TxtFolio.Tag as string ?? "",
            Evento = TxtEvento.Text.Trim().ToUpperInvariant(),
            FechaRegistro = _fechaRegistro,
            FechaRenta = DpRenta.SelectedDate ?? System.DateTime.Today,
            FechaEntrega = DpEntrega.SelectedDate ?? System.DateTime.Today,
            Subtotal = subtotal,
            Descuento = descuento,
            DescuentoPct = descPct,
            Total = total - _pagadoPrevio,                                             // SALDO restante
            Estado = EstadoRenta.Activa,
            Items = items,
        };

        // The ticket and the update both use the stored payment, not the disabled text box.
        var r = Imprimir($"Folio {renta.Folio} · Saldo {renta.Total:C0}", renta, cliente, _pagadoPrevio,
            () => { _repo.ActualizarRenta(_editRentaId, cliente, renta, _pagadoPrevio); return true; });
        if (r == ResultadoPreview.Guardado)
            SetBloqueado(true);
    }

    private ResultadoPreview Imprimir(string titulo, Renta renta, Cliente cliente, decimal pago, System.Func<bool>? commit = null)
    {
        // Two tickets, a client copy and a store copy, are built from the same data at the default
        // width and passed in that order.
        var copiaCliente = TicketBuilder.Renta(renta, cliente, pago, TicketCopia.Cliente, TicketBuilder.AnchoDefault);
        var copiaNegocio = TicketBuilder.Renta(renta, cliente, pago, TicketCopia.Tienda, TicketBuilder.AnchoDefault);
        // Setting Owner keeps the dialog above this view's window. ShowDialog blocks until the
        // dialog closes, and Resultado is read afterwards.
        var preview = new TicketPreviewWindow(titulo, new[] { copiaCliente, copiaNegocio }, renta.Folio, commit) { Owner = Window.GetWindow(this) };
        preview.ShowDialog();
        return preview.Resultado;
    }

    private void Limpiar_Click(object sender, RoutedEventArgs e) => Limpiar();

    private void Limpiar()
    {
        // The form goes back to new mode and fetches a fresh folio each time.
        _editRentaId = 0;
        _editClienteId = 0;
        _pagadoPrevio = 0;
        foreach (var t in new[] { TxtNombre, TxtApellidos, TxtTel, TxtColonia, TxtEvento, TxtDireccion, TxtBuscarCliente })
            t.Clear();
        _items.Clear();
        _items.Add(new ItemRow());
        LblPago.Content = "Abono / pago inicial";
        TxtPago.Text = "0";
        TxtPago.IsEnabled = true;
        _descEsPorcentaje = false;
        TxtDescuento.Text = "0";
        ActualizarModoDescuento();
        BtnGuardar.Content = "Guardar e imprimir";
        // Setting the date raises DpRenta_Changed, but if it already held today no change event
        // fires, so delivery is computed explicitly as well.
        DpRenta.SelectedDate = System.DateTime.Today;  // hoy
        CalcularEntrega(System.DateTime.Today);
        var folio = _repo.SiguienteFolio();
        TxtFolio.Text = "Folio " + folio;
        TxtFolio.Tag = folio;
        TxtMsg.Visibility = Visibility.Collapsed;
        Recalcular();
    }

    /// <summary>
    /// Tries the current culture first, then invariant, so "1,5" and "1.5" both parse; thousands
    /// separators count only in groups of three digits. Text that doesn't parse counts as 0.
    /// </summary>
    private static decimal ParseDecimal(string? s)
        => decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var v)
                && Importe.GruposValidos(s, System.Globalization.CultureInfo.CurrentCulture)
            || decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v)
                && Importe.GruposValidos(s, System.Globalization.CultureInfo.InvariantCulture)
            ? v : 0;

    /// <summary>
    /// The message stays visible until the next save attempt or Limpiar hides it.
    /// </summary>
    private void Error(string msg) { TxtMsg.Text = msg; TxtMsg.Visibility = Visibility.Visible; }

    /// <summary>Fila editable en GridItems (descripción + cantidad + precio).</summary>
    public sealed class ItemRow
    {
        /// <summary>
        /// Importe is a unit price; totals multiply it by Cantidad, and a quantity below 1 counts
        /// as 1.
        /// </summary>
        public int Cantidad { get; set; } = 1;
        public string Descripcion { get; set; } = "";
        public decimal Importe { get; set; }
    }
}
