namespace RentaTrajes.Data;

/// <summary>Calculo de fechas de negocio.</summary>
public static class Fechas
{
    /// <summary>
    /// Fecha de entrega = renta + N dias (al menos 1); si cae en domingo se pasa a lunes.
    /// </summary>
    public static DateTime Entrega(DateTime renta, int dias)
    {
        // Days below 1 count as 1, and the time of day is dropped. Example: Saturday plus 1 day
        // falls on Sunday and becomes Monday.
        var entrega = renta.Date.AddDays(Math.Max(1, dias));
        if (entrega.DayOfWeek == DayOfWeek.Sunday)
            entrega = entrega.AddDays(1);
        return entrega;
    }
}
