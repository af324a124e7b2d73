/*
 * Pedido is a read-only order row with derived display text for payment, status and next step.
 * PedidoFiltro carries optional criteria for status, event and return date windows, pending
 * balance, and excluding returned orders.
 */
namespace RentaTrajes.Data;

public sealed class Pedido
{
    public long Id { get; init; }
    public string Folio { get; init; } = "";
    public string Cliente { get; init; } = "";
    public string Prendas { get; init; } = "";
    public EstadoPedido Estatus { get; init; }
    public decimal Saldo { get; init; }
    public DateTime Evento { get; init; }
    public DateTime Devolucion { get; init; }

    /// <summary>
    /// A zero or negative Saldo counts as paid. "C0" uses the current culture with no decimals, so
    /// a saldo of 150.4 shows as "Falta " plus 150 in that culture's currency format.
    /// </summary>
    public bool Pagado => Saldo <= 0;
    public string PagoTexto => Pagado ? "Pagado" : "Falta " + Saldo.ToString("C0", System.Globalization.CultureInfo.CurrentCulture);

    public string EstatusTexto => Estatus.ToString();
    /// <summary>
    /// Only dates are compared, so a return due today is not overdue until tomorrow. Devuelto
    /// orders are never overdue.
    /// </summary>
    public bool DevolucionVencida => Devolucion.Date < DateTime.Today && Estatus != EstadoPedido.Devuelto;
    public EstadoPedido? Siguiente => EstadosPedido.Siguiente(Estatus);
    /// <summary>
    /// When there is no next status, the final label is shown instead of an advance action.
    /// </summary>
    public string AvanzarTexto => Siguiente is { } s ? "▸ " + s : "✓ Devuelto";
}

public sealed class PedidoFiltro
{
    public EstadoPedido? Estatus { get; init; }
    public DateTime? EventoDesde { get; init; }
    public DateTime? EventoHasta { get; init; }
    public DateTime? DevolucionDesde { get; init; }
    public DateTime? DevolucionHasta { get; init; }
    public bool SoloConSaldo { get; init; }
    public bool ExcluirDevueltos { get; init; }
}
