/*
 * Edits users in a side form next to a grid. Selecting a row loads it into the form and Nuevo
 * clears the form. Guardar and Eliminar write through the repository, then reload the grid and
 * return the form to new-user mode. _editandoId ties the form to a record. Saving and deleting
 * both check the stored record so the last active administrator cannot be demoted, deactivated or
 * removed.
 */
using System.Windows;
using System.Windows.Controls;
using RentaTrajes.Data;

namespace RentaTrajes.App.Views;

/// <summary>
/// Gestión de usuarios y sus roles (solo administradores). Para no quedarse sin acceso
/// al programa, se impide eliminar la propia cuenta y siempre debe quedar al menos un
/// administrador activo.
/// </summary>
public partial class UsuariosView : UserControl
{
    /// <summary>
    /// Read-only grid row copied from each user, with the role and active flag turned into display
    /// text.
    /// </summary>
    public sealed class Fila
    {
        public long Id { get; init; }
        public string Nombre { get; init; } = "";
        public RolUsuario Rol { get; init; }
        public bool Activo { get; init; }
        public string RolTexto => Rol == RolUsuario.Admin ? "Administrador" : "Trabajador";
        public string EstadoTexto => Activo ? "Activo" : "Inactivo";
    }

    private readonly UsuarioRepository _repo = new(App.Db);
    /// <summary>
    /// Id of the user being edited, or 0 while the form creates a new user.
    /// </summary>
    private long _editandoId;

    public UsuariosView()
    {
        InitializeComponent();
        Recargar();
        // Starts in new-user mode so the form is not tied to any row when the view opens.
        Nuevo_Click(this, new RoutedEventArgs());
    }

    private void Recargar()
    {
        // The handler is detached while the list is replaced so the rebinding cannot load a row
        // into the form; callers then reset the form with Nuevo_Click.
        Grid.SelectionChanged -= Grid_SelectionChanged;
        Grid.ItemsSource = _repo.GetAll().Select(u => new Fila
        {
            Id = u.Id, Nombre = u.Nombre, Rol = u.Rol, Activo = u.Activo
        }).ToList();
        Grid.SelectionChanged += Grid_SelectionChanged;
    }

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Grid.SelectedItem is not Fila f) return;
        _editandoId = f.Id;
        TxtTitulo.Text = "Editar usuario";
        TxtNombre.Text = f.Nombre;
        CmbRol.SelectedIndex = f.Rol == RolUsuario.Admin ? 1 : 0;
        ChkActivo.IsChecked = f.Activo;
        TxtPass.Clear();
        HintPass.Visibility = Visibility.Visible;
        LblPass.Content = "Cambiar contraseña";
        // The current session's own account cannot be deleted; Eliminar_Click checks this again.
        BtnEliminar.IsEnabled = f.Id != AppSession.Current.Id;
        TxtMsg.Visibility = Visibility.Collapsed;
    }

    private void Nuevo_Click(object sender, RoutedEventArgs e)
    {
        _editandoId = 0;
        TxtTitulo.Text = "Nuevo usuario";
        TxtNombre.Clear();
        CmbRol.SelectedIndex = 0;
        ChkActivo.IsChecked = true;
        TxtPass.Clear();
        LblPass.Content = "Contraseña";
        HintPass.Visibility = Visibility.Collapsed;
        BtnEliminar.IsEnabled = false;
        TxtMsg.Visibility = Visibility.Collapsed;
        // Clearing the selection does not refill the form, because Grid_SelectionChanged returns
        // when no Fila is selected.
        Grid.SelectedItem = null;
    }

    private void Guardar_Click(object sender, RoutedEventArgs e)
    {
        string nombre = TxtNombre.Text.Trim();
        var rol = CmbRol.SelectedIndex == 1 ? RolUsuario.Admin : RolUsuario.Trabajador;
        bool activo = ChkActivo.IsChecked == true;

        if (string.IsNullOrWhiteSpace(nombre)) { Error("Escribe un nombre de usuario."); return; }
        if (_repo.ExisteNombre(nombre, _editandoId)) { Error("Ya existe un usuario con ese nombre."); return; }
        // A password is required only when creating a user; on edit, an empty box is passed to
        // Update as null.
        if (_editandoId == 0 && string.IsNullOrEmpty(TxtPass.Password))
        { Error("Escribe una contraseña para el nuevo usuario."); return; }

        // Salvaguarda: no se puede dejar el programa sin ningún administrador activo.
        bool quitaEsAdmin = _editandoId != 0 && (rol != RolUsuario.Admin || !activo);
        // quitaEsAdmin is true when an existing user is saved as non-admin or inactive. With two
        // active admins either one can be demoted, but once the count is 1 the last one is
        // blocked.
        if (quitaEsAdmin && EsUltimoAdmin(_editandoId)) { Error("Debe quedar al menos un administrador activo."); return; }

        if (_editandoId == 0)
            _repo.Add(nombre, TxtPass.Password, rol);
        else
            _repo.Update(_editandoId, nombre, rol, activo,
                string.IsNullOrEmpty(TxtPass.Password) ? null : TxtPass.Password);

        Recargar();
        Nuevo_Click(this, e);
    }

    private void Eliminar_Click(object sender, RoutedEventArgs e)
    {
        if (_editandoId == 0) return;
        if (_editandoId == AppSession.Current.Id) { Error("No puedes eliminar tu propia cuenta."); return; }
        // These guards run before the confirmation dialog, so a blocked delete never asks for
        // confirmation.
        if (EsUltimoAdmin(_editandoId)) { Error("Debe quedar al menos un administrador activo."); return; }

        if (MessageBox.Show("¿Eliminar al usuario \"" + TxtNombre.Text + "\"?", "Confirmar",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        if (!_repo.Delete(_editandoId))
        {
            // Tiene ventas/movimientos registrados → no se borra (para no romper el
            // historial), pero se desactiva para que no pueda entrar. The stored name and role are
            // kept; unsaved edits in the form are not applied.
            var u = _repo.GetAll().First(x => x.Id == _editandoId);
            _repo.Update(_editandoId, u.Nombre, u.Rol, false, null);
            MessageBox.Show("El usuario tiene movimientos registrados, así que se DESACTIVÓ " +
                            "en lugar de borrarse (para no perder el historial).", "Desactivado",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        Recargar();
        Nuevo_Click(this, e);
    }

    /// <summary>Indica si el usuario dado es administrador activo y el último que queda.</summary>
    private bool EsUltimoAdmin(long id)
    {
        // Reads the stored record, not the form, so unsaved role or state edits do not affect the
        // check; an unknown id returns false.
        var u = _repo.GetAll().FirstOrDefault(x => x.Id == id);
        return u != null && u.Rol == RolUsuario.Admin && u.Activo && _repo.CountAdminsActivos() <= 1;
    }

    private void Error(string msg)
    {
        // Messages use the application's Danger brush and stay visible until the form is reset or
        // another row is selected.
        TxtMsg.Foreground = (System.Windows.Media.Brush)Application.Current.Resources["Danger"];
        TxtMsg.Text = msg;
        TxtMsg.Visibility = Visibility.Visible;
    }
}
