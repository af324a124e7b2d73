/*
 * Pairs a Renta with its Cliente and derives payment figures from the rental's abonos. For
 * example, subtotal 1000, descuento 100 and abonos of 300 and 600 give a Saldo of 0, so the rental
 * counts as Liquidada.
 */
namespace RentaTrajes.Data;

public sealed class RentaDetalle
{
    public Renta Renta { get; set; } = new();
    public Cliente Cliente { get; set; } = new();

    public decimal Pagado => Renta.Abonos.Sum(a => a.Monto);
    public decimal Saldo => Renta.Subtotal - Renta.Descuento - Pagado;
    public bool Liquidada => Saldo <= 0m;
}
