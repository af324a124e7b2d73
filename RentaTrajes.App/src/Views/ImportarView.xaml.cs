/*
 * Lets the user save blank CSV templates for clients or the catalogue and import filled-in copies
 * into the database. An import starts from a button, which calls ImportarCsv with a parser that
 * turns the file text into an ImportData. ImportarConfirmando then lists what was found, asks for
 * a Yes/No confirmation and hands the data to ImportService along with the current session's Id.
 * Every outcome, including failures, is written to TxtResultado through Mostrar.
 */
using Microsoft.Win32;
using RentaTrajes.Data;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RentaTrajes.App.Views;

/// <summary>
/// Importar: llenar las plantillas CSV en Excel y traerlas al programa (clientes o catálogo).
/// </summary>
public partial class ImportarView : UserControl
{
    public ImportarView()
    {
        InitializeComponent();
    }

    // ----------------------------- plantillas -----------------------------
    private void PlantillaClientes_Click(object sender, RoutedEventArgs e) =>
        Descargar("plantilla-clientes.csv", PlantillaImporter.PlantillaClientes());

    private void PlantillaCatalogo_Click(object sender, RoutedEventArgs e) =>
        Descargar("plantilla-catalogo.csv", PlantillaImporter.PlantillaCatalogo());

    /// <summary>
    /// Both import buttons share ImportarCsv and differ only in the PlantillaImporter parser they
    /// pass.
    /// </summary>
    private void ClientesCsv_Click(object sender, RoutedEventArgs e) => ImportarCsv(PlantillaImporter.Clientes);
    private void CatalogoCsv_Click(object sender, RoutedEventArgs e) => ImportarCsv(PlantillaImporter.Catalogo);

    /// <summary>Elige un CSV y lo importa.</summary>
    private void ImportarCsv(System.Func<string, ImportData> parser)
    {
        var ofd = new OpenFileDialog { Title = "Elige tu archivo CSV", Filter = "CSV (*.csv)|*.csv|Todos|*.*" };
        // ShowDialog returns a nullable bool, so both cancel (false) and null leave the method
        // without changing the result text.
        if (ofd.ShowDialog() != true) return;
        try
        {
            // This catch covers read and parse failures; errors during the import itself are
            // caught inside ImportarConfirmando.
            ImportarConfirmando(parser(LeerTexto(ofd.FileName)));
        }
        catch (System.Exception ex)
        {
            Mostrar("No se pudo leer el archivo: " + ex.Message, ok: false);
        }
    }

    /// <summary>Guarda la plantilla donde se elija para que la llenen en Excel.</summary>
    private void Descargar(string sugerido, string contenido)
    {
        var sfd = new SaveFileDialog { FileName = sugerido, Filter = "CSV (*.csv)|*.csv", DefaultExt = ".csv" };
        if (sfd.ShowDialog() != true) return;
        try
        {
            // UTF-8 con BOM para que Excel muestre bien los acentos.
            System.IO.File.WriteAllText(sfd.FileName, contenido, new UTF8Encoding(true));
            Mostrar("Plantilla guardada. Ábrela en Excel, llénala (una fila por renglón) y guárdala como CSV para importarla aquí.");
        }
        catch (System.Exception ex)
        {
            Mostrar("No se pudo guardar la plantilla: " + ex.Message, ok: false);
        }
    }

    /// <summary>Muestra un resumen de lo encontrado, pide confirmar y agrega los datos.</summary>
    private void ImportarConfirmando(ImportData data)
    {
        // An empty result stops here, so the confirmation dialog never appears with an empty list.
        if (data.Total == 0)
        {
            Mostrar("No se encontró información para importar en ese archivo.", ok: false);
            return;
        }

        // Only non-zero categories are listed; for example, 3 clients and 0 garments give "Se
        // encontraron: 3 clientes."
        var partes = new System.Collections.Generic.List<string>();
        if (data.Rentas.Count > 0) partes.Add($"{data.Rentas.Count} rentas (con sus clientes)");
        if (data.Clientes.Count > 0) partes.Add($"{data.Clientes.Count} clientes");
        if (data.Prendas.Count > 0) partes.Add($"{data.Prendas.Count} prendas");
        if (data.Gastos.Count > 0) partes.Add($"{data.Gastos.Count} gastos");

        var pregunta = "Se encontraron: " + string.Join(", ", partes) + "." +
                       "\n\nSe AGREGAN a tu base (no se borra nada; se hace respaldo). ¿Importar?";
        // Anything other than Yes, including closing the box, cancels without touching the
        // database.
        if (MessageBox.Show(pregunta, "Confirmar importación", MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        try
        {
            ImportReport rep = new ImportService(App.Db).Importar(data, AppSession.Current.Id);
            Mostrar("✓ Importación terminada.\n\n" + rep.Resumen());
            // The same summary goes both to the panel and to a modal box.
            MessageBox.Show(rep.Resumen(), "Importación terminada", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (System.Exception ex)
        {
            Mostrar("No se pudo importar: " + ex.Message, ok: false);
        }
    }

    /// <summary>Lee el archivo como UTF-8; si trae acentos sueltos (latin-1), lo lee así.</summary>
    private static string LeerTexto(string path)
    {
        byte[] bytes = System.IO.File.ReadAllBytes(path);
        // The strict decoder throws on an invalid sequence, such as a lone Latin-1 accented byte.
        // The Latin-1 fallback maps every byte to one character, so it never fails.
        try { return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes); }
        catch { return Encoding.Latin1.GetString(bytes); }
    }

    private void Mostrar(string msg, bool ok = true)
    {
        TxtResultado.Text = msg;
        // The "Ok" and "Danger" keys are looked up in application resources and cast to Brush.
        TxtResultado.Foreground = (Brush)Application.Current.Resources[ok ? "Ok" : "Danger"];
    }
}
