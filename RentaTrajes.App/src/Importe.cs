using System.Globalization;

namespace RentaTrajes.App;

/// <summary>Revisa los separadores de miles de un importe escrito a mano.</summary>
public static class Importe
{
    /// <summary>
    /// True when every thousands separator of the culture is followed by exactly three digits:
    /// "1,500.50" passes, "12,5" (a decimal typed with the other separator) does not, so the
    /// caller can try the next culture instead of reading 125.
    /// </summary>
    public static bool GruposValidos(string? s, CultureInfo c)
        => (s ?? "").Split(c.NumberFormat.NumberGroupSeparator).Skip(1)
               .All(g => g.Length >= 3 && g.Take(3).All(char.IsDigit) && (g.Length == 3 || !char.IsDigit(g[3])));
}
