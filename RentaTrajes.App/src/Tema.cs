/*
 * Sets the application's shared brushes from a named color palette, optionally replacing the
 * accent with a user color, and can save the choice to settings first. Each palette array lines up
 * by position with Claves, so the ninth color becomes the Ok brush. Paleta pairs keys with colors
 * into a map, and Aplicar writes one brush per key into the application resources.
 */
using System.Windows;
using System.Windows.Media;
using RentaTrajes.Data;

namespace RentaTrajes.App;

/// <summary>
/// Temas de color: cada uno da un color a cada pincel de App.xaml. El acento elegido, si es un
/// color valido, reemplaza al del tema. Se guardan en settings (apariencia.tema, apariencia.acento).
/// </summary>
public static class Tema
{
    public static readonly (string Id, string Nombre)[] Temas =
    {
        ("original", "Original"), ("claro", "Claro"), ("valsarix", "Valsarix"), ("vestidos", "Vestidos"),
    };

    public static readonly string[] Acentos =
    {
        "#3AC0D6", "#C8F230", "#2563EB", "#8B5CF6", "#C2185B", "#F59E0B", "#10B981", "#EF4444",
    };

    /// <summary>
    /// Every palette must keep this order and count, because Zip pairs by position and drops any
    /// extra colors.
    /// </summary>
    private static readonly string[] Claves = { "Bg", "Bg2", "Text", "TextMuted", "Accent", "Border", "RowAlt", "Danger", "Ok" };

    private static readonly Dictionary<string, string[]> Paletas = new()
    {
        ["original"] = new[] { "#121B28", "#18222F", "#E8EDF4", "#8A97A8", "#3AC0D6", "#2A3748", "#1C2735", "#E5534B", "#3FB950" },
        ["claro"] = new[] { "#F4F6F9", "#FFFFFF", "#1F2933", "#616E7C", "#2563EB", "#D9E2EC", "#EDF1F5", "#C62828", "#2E7D32" },
        ["valsarix"] = new[] { "#0E0E12", "#18181F", "#F2F2F5", "#9A9AA8", "#C8F230", "#2C2C36", "#1D1D25", "#FF5C5C", "#4ADE80" },
        ["vestidos"] = new[] { "#FFF7FA", "#FFFFFF", "#3A2030", "#8C6B7C", "#C2185B", "#F0D5E0", "#FCEEF3", "#C62828", "#2E7D32" },
    };

    public static string TemaActual { get; private set; } = "original";
    public static string AcentoActual { get; private set; } = "";

    /// <summary>Hex de cada pincel del tema; un id desconocido da el original.</summary>
    public static Dictionary<string, string> Paleta(string id)
    {
        var colores = Paletas.TryGetValue(id, out var p) ? p : Paletas["original"];
        return Claves.Zip(colores).ToDictionary(x => x.First, x => x.Second);
    }

    public static void Aplicar(string tema, string acento = "")
    {
        // An unknown theme falls back to the original, and an accent that does not parse is kept
        // as empty.
        TemaActual = Paletas.ContainsKey(tema) ? tema : "original";
        AcentoActual = TryColor(acento, out _) ? acento : "";
        var recursos = Application.Current.Resources;
        foreach (var (clave, hex) in Paleta(TemaActual))
            recursos[clave] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // This runs after the palette loop so it replaces the theme's own Accent brush.
        if (TryColor(acento, out var color)) recursos["Accent"] = new SolidColorBrush(color);
    }

    public static void GuardarYAplicar(Database db, string tema, string acento)
    {
        var cfg = new ConfigRepository(db);
        cfg.Set("apariencia.tema", tema);
        cfg.Set("apariencia.acento", acento);
        Aplicar(tema, acento);
    }

    public static bool TryColor(string texto, out Color color)
    {
        color = default;
        try
        {
            // ColorConverter also accepts named colors. Text it cannot read throws, and the catch
            // turns that into false.
            if (string.IsNullOrWhiteSpace(texto) || ColorConverter.ConvertFromString(texto) is not Color c) return false;
            color = c;
            return true;
        }
        catch { return false; }
    }
}
