using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RentaTrajes.Data;

namespace RentaTrajes.App.Views;

/// <summary>
/// Vista de catálogo: ABM de prendas. Pensada para el dueño — sin
/// términos técnicos y con un solo botón de guardar.
/// </summary>
public partial class CatalogoView : UserControl
{
    private readonly CatalogoRepository _repo = new(App.Db);

    /// <summary>Id de la prenda en edición; 0 = creando una nueva.</summary>
    private long _editandoId;

    public CatalogoView()
    {
        InitializeComponent();
        Recargar();
        // The screen always opens in create mode.
        Nuevo_Click(this, new RoutedEventArgs());
    }

    private void Recargar()
    {
        // Soltamos el evento para que no entre y salga del formulario mientras se reordena.
        Grid.SelectionChanged -= Grid_SelectionChanged;

        // The list is materialized once; the grid shows this snapshot until the next reload.
        // Inactive garments are listed too, so they can be edited and reactivated.
        Grid.ItemsSource = _repo.Listar(soloActivas: false)
                               .Select(p => new Fila
                               {
                                   Id = p.Id,
                                   Nombre = p.Nombre,
                                   Precio = p.Precio,
                                   Activo = p.Activo
                               })
                               .ToList();

        Grid.SelectionChanged += Grid_SelectionChanged;
    }

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Grid.SelectedItem is not Fila f)
            return;

        _editandoId = f.Id;
        TxtTitulo.Text = "Editar prenda";
        TxtNombre.Text = f.Nombre;
        // "0.##" keeps at most two decimals and drops trailing zeros: 150.00 becomes "150", 99.5
        // stays "99.5".
        TxtPrecio.Text = f.Precio.ToString("0.##", CultureInfo.CurrentCulture);
        ChkActivo.IsChecked = f.Activo;
        BtnEliminar.IsEnabled = true;
        TxtMsg.Visibility = Visibility.Collapsed;
    }

    private void Nuevo_Click(object sender, RoutedEventArgs e)
    {
        _editandoId = 0;
        TxtTitulo.Text = "Nueva prenda";
        TxtNombre.Clear();
        TxtPrecio.Text = "0";
        ChkActivo.IsChecked = true;
        BtnEliminar.IsEnabled = false;
        TxtMsg.Visibility = Visibility.Collapsed;
        // Clearing the selection raises SelectionChanged with no Fila, which returns early, so the
        // blank form is kept.
        Grid.SelectedItem = null;
    }

    private void Guardar_Click(object sender, RoutedEventArgs e)
    {
        string nombre = TxtNombre.Text.Trim();

        if (string.IsNullOrWhiteSpace(nombre))
        {
            Error("Escribe el nombre de la prenda.");
            return;
        }

        // The current id is passed so a garment keeps its own name on edit; with 0 (new) every
        // existing name counts. The check uses the trimmed name.
        if (_repo.ExisteNombre(nombre, _editandoId))
        {
            Error("Ya existe una prenda con ese nombre.");
            return;
        }

        if (!ParseDecimal(TxtPrecio.Text, out decimal precio) || precio < 0)
        {
            Error("Escribe un precio válido.");
            return;
        }

        bool activo = ChkActivo.IsChecked == true;

        if (_editandoId == 0)
        {
            // Add always stores the garment as active; an unchecked box is applied right after.
            long id = _repo.Add(nombre, precio);
            if (!activo) _repo.Update(id, nombre, precio, activo);
        }
        else
            _repo.Update(_editandoId, nombre, precio, activo);

        // Reload first, then reset, so the form never points at a row from the old list.
        Recargar();
        Nuevo_Click(this, e);
    }

    private void Eliminar_Click(object sender, RoutedEventArgs e)
    {
        if (_editandoId == 0)
            return;

        var r = MessageBox.Show(
            $"¿Eliminar la prenda \"{TxtNombre.Text}\" del catálogo?\n\nNo afecta rentas ya registradas.",
            "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (r != MessageBoxResult.Yes)
            return;

        _repo.Delete(_editandoId);
        Recargar();
        Nuevo_Click(this, e);
    }

    /// <summary>
    /// Tries the user's culture first and falls back to the invariant one, so "12,5" and "12.5" can
    /// both be read depending on settings. NumberStyles.Any also accepts currency symbols and
    /// thousands separators, taken only in groups of three digits.
    /// </summary>
    private static bool ParseDecimal(string s, out decimal v)
        => decimal.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out v) && Importe.GruposValidos(s, CultureInfo.CurrentCulture)
        || decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v) && Importe.GruposValidos(s, CultureInfo.InvariantCulture);

    private void Error(string msg)
    {
        TxtMsg.Text = msg;
        TxtMsg.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Fila para la grilla.
    /// </summary>
    public sealed class Fila
    {
        public long Id { get; init; }
        public string Nombre { get; init; } = "";
        public decimal Precio { get; init; }
        public bool Activo { get; init; }

        /// <summary>
        /// "C0" shows whole currency units only, so a price of 12.50 is rounded in the grid even
        /// though the edit box shows 12.5.
        /// </summary>
        public string PrecioTexto => Precio.ToString("C0", CultureInfo.CurrentCulture);
        public string EstadoTexto => Activo ? "Activa" : "Inactiva";
    }
}
