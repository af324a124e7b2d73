/*
 * Shared helpers for import parsing. They take raw text and turn it into non-empty lines, safe
 * field reads, uppercased keys, phone checks, dates and amounts. Every helper returns a usable
 * value instead of throwing on bad input.
 */
using System.Globalization;

namespace RentaTrajes.Data;

internal static class ImportComun
{
    /// <summary>
    /// Null becomes empty; line endings are normalized, and lines are trimmed with blank ones
    /// dropped.
    /// </summary>
    public static IEnumerable<string> Lineas(string texto)
        => (texto ?? "").Replace("\r\n", "\n").Replace("\r", "\n")
            .Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);

    /// <summary>
    /// An index outside the array returns "" rather than throwing, so short rows are read as blank
    /// fields.
    /// </summary>
    public static string Campo(string[] f, int i)
        => i >= 0 && i < f.Length ? f[i].Trim() : "";

    public static string Up(string s) => (s ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// A phone is 7 to 13 characters, all digits after trimming; spaces or dashes make it fail.
    /// </summary>
    public static bool EsTelefono(string s)
    {
        s = s.Trim();
        return s.Length >= 7 && s.Length <= 13 && s.All(char.IsDigit);
    }

    /// <summary>
    /// Tries the fixed day-first and ISO formats in invariant culture first, then the machine's
    /// culture. Text that matches neither becomes today's date.
    /// </summary>
    public static DateTime Fecha(string s)
    {
        s = (s ?? "").Trim();
        string[] fmts = { "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy H:mm:ss", "dd/MM/yyyy", "yyyy-MM-dd" };
        if (DateTime.TryParseExact(s, fmts, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d;
        if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out d))
            return d;
        return DateTime.Today;
    }

    /// <summary>
    /// Keeps only digits, '.' and '-' before parsing, so "$1,250.50" becomes 1250.50; text that
    /// still does not parse gives 0.
    /// </summary>
    public static decimal Money(string s)
    {
        var limpio = new string((s ?? "").Where(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
        return decimal.TryParse(limpio, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;
    }
}
