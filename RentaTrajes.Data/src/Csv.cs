/*
 * Turns CSV text into rows of trimmed string fields. Parse first normalizes line endings and drops
 * a leading BOM, then picks one separator for the whole text from the first non-blank line. It
 * sends each non-blank line to Dividir, which walks the line character by character while tracking
 * whether it is inside quotes. Rows are split on newlines before any quotes are read, so each
 * physical line becomes exactly one row.
 */
using System.Text;

namespace RentaTrajes.Data;

/// <summary>
/// Lector CSV con campos entre comillas y coma o punto y coma de separador.
/// Acepta BOM inicial y saltos de linea de cualquier tipo.
/// </summary>
internal static class Csv
{
    public static List<string[]> Parse(string texto)
    {
        var filas = new List<string[]>();
        if (string.IsNullOrWhiteSpace(texto)) return filas;

        texto = texto.Replace("\r\n", "\n").Replace("\r", "\n");
        if (texto.Length > 0 && texto[0] == '\uFEFF')
            texto = texto[1..];

        var lineas = texto.Split('\n');
        char sep = Separador(lineas.FirstOrDefault(l => l.Trim().Length > 0) ?? "");

        foreach (var l in lineas)
        {
            if (l.Trim().Length == 0) continue;
            filas.Add(Dividir(l, sep));
        }
        return filas;
    }

    /// <summary>
    /// Counts every comma and semicolon in the line, including any inside quotes. Semicolon wins
    /// only with a strict majority: "a;b,c;d" has 2 against 1 and gives ';', while a tie or an
    /// empty line gives ','.
    /// </summary>
    private static char Separador(string linea)
    {
        int comas = linea.Count(c => c == ',');
        int puntoComas = linea.Count(c => c == ';');
        return puntoComas > comas ? ';' : ',';
    }

    private static string[] Dividir(string linea, char sep)
    {
        var campos = new List<string>();
        var actual = new StringBuilder();
        bool entre = false;

        for (int i = 0; i < linea.Length; i++)
        {
            char ch = linea[i];
            if (ch == '"')
            {
                // Inside quotes, a doubled quote becomes one literal quote and skips the second;
                // any other quote toggles the in-quotes state. For example, "a ""b""",c gives the
                // fields a "b" and c.
                if (entre && i + 1 < linea.Length && linea[i + 1] == '"')
                {
                    actual.Append('"');
                    i++;
                }
                else entre = !entre;
            }
            else if (ch == sep && !entre)
            {
                campos.Add(actual.ToString());
                actual.Clear();
            }
            else actual.Append(ch);
        }
        // The final field is always added, so a trailing separator produces an empty last field
        // and a line with no separator yields one field.
        campos.Add(actual.ToString());
        return campos.Select(s => s.Trim()).ToArray();
    }
}
