using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using RentaTrajes.Data;

namespace RentaTrajes.App;

/// <summary>
/// Busca una version nueva: un JSON pequeño {version, notas, url} en la direccion guardada en
/// settings "actualizaciones.url".
/// </summary>
public static class UpdateChecker
{
    public sealed record Info(string Version, string Notas, string Url);

    /// <summary>La version del programa instalado.</summary>
    public static Version Actual() => typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(1, 0, 0, 0);

    /// <summary>La version publicada si es mas nueva; null sin direccion, sin conexion o con datos malos.</summary>
    public static async Task<Info?> BuscarAsync()
    {
        var url = App.Db is null ? null : new ConfigRepository(App.Db).Get("actualizaciones.url");
        if (string.IsNullOrWhiteSpace(url)) return null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var info = await http.GetFromJsonAsync<Info>(url, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            return info != null && Version.TryParse(info.Version, out var v) && v > Actual() ? info : null;
        }
        catch
        {
            // Sin conexion, direccion mala o JSON que no se entiende: como si no hubiera nada nuevo.
            return null;
        }
    }

    /// <summary>Abre la direccion en el navegador.</summary>
    public static void AbrirUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
