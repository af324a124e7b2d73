/*
 * Shows the work of the current session's shift: new rentals, payments, expenses and net, counted
 * from login time to now, plus a grid of that shift's rentals. Admins choose one active worker or
 * the global view in a combo box, and any other user sees only their own shift. Generar asks
 * ReporteRepository for the totals and keeps the result in _ultimo. The print handler regenerates
 * first, then fetches the rental and expense lists for that same stored range to build the ticket.
 */
using System.Windows;
using System.Windows.Controls;
using RentaTrajes.App.Printing;
using RentaTrajes.Data;

namespace RentaTrajes.App.Views;

// Corte de turno: panel informativo del trabajo hecho desde que el usuario inició sesión hasta ahora.
// Sub-reporte desacoplado del CORTE GLOBAL (CorteView): es de solo cuadre/auditoría.
public partial class CorteTurnoView : UserControl
{
    private readonly ReporteRepository _repo = new(App.Db);
    private readonly UsuarioRepository _usuarios = new(App.Db);
    /// <summary>
    /// Last result shown by Generar; printing reads its Desde, Hasta and Usuario.
    /// </summary>
    private CorteTurno? _ultimo;

    public CorteTurnoView()
    {
        InitializeComponent();
        var admin = AppSession.IsAdmin;
        PanelTrabajador.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
        if (admin)
        {
            // The first option has a null Id, and a null usuarioId is what requests the global,
            // all-workers cut.
            var opciones = new List<Opcion> { new(null, "Global (todos)") };
            opciones.AddRange(_usuarios.GetAll().Where(u => u.Activo).Select(u => new Opcion(u.Id, u.Nombre)));
            CmbTrabajador.ItemsSource = opciones;
            CmbTrabajador.DisplayMemberPath = "Nombre";
            CmbTrabajador.SelectedIndex = 0;
        }
        Generar();
    }

    private (long? UsuarioId, string Nombre) Seleccion()
    {
        if (!AppSession.IsAdmin)
        {
            var u = AppSession.Current; // un empleado ve SOLO su propio turno
            return (u?.Id, u?.Nombre ?? "");
        }
        // With nothing selected, falls back to the global view instead of failing.
        var o = (CmbTrabajador.SelectedItem as Opcion) ?? new Opcion(null, "Global (todos)");
        return (o.Id, o.Nombre);
    }

    private void Generar_Click(object sender, RoutedEventArgs e) => Generar();
    private void Trabajador_Changed(object sender, SelectionChangedEventArgs e) => Generar();

    private void Generar()
    {
        // Returns without work while PanelResultado is not yet assigned.
        if (PanelResultado == null) return;
        var (usuarioId, nombre) = Seleccion();
        // The range always runs from login to the moment of the call, so each refresh widens it.
        var desde = AppSession.LoginTime;
        var hasta = DateTime.Now;
        var c = _repo.CorteDeTurno(usuarioId, desde, hasta, nombre);
        _ultimo = c;

        TxtRentas.Text = c.RentasNuevas.ToString();
        TxtAbonos.Text = c.Abonos.ToString("C0");
        TxtGastos.Text = c.Gastos.ToString("C0");
        TxtNeto.Text = c.Neto.ToString("C0");
        TxtRango.Text = $"Turno de {nombre}   ·   Inicio de sesión {desde:dd/MM/yyyy HH:mm} → corte {hasta:HH:mm}";
        GridFolios.ItemsSource = _repo.RentasDeTurno(usuarioId, desde, hasta);
        PanelResultado.Visibility = Visibility.Visible;
    }

    private void Imprimir_Click(object sender, RoutedEventArgs e)
    {
        // Regenerates so the ticket covers up to the moment of printing and _ultimo holds that
        // result.
        Generar();
        var c = _ultimo!;
        var usuarioId = Seleccion().UsuarioId;
        // Reuses c.Desde and c.Hasta rather than new times, so the listed rentals and expenses
        // match the printed totals.
        var rentas = _repo.RentasDeTurno(usuarioId, c.Desde, c.Hasta);
        var gastos = _repo.GastosDeTurno(usuarioId, c.Desde, c.Hasta);
        var s = TicketBuilder.CorteTurno(c, rentas, gastos);
        new TicketPreviewWindow("Corte de turno · " + c.Usuario, new[] { s }) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private sealed record Opcion(long? Id, string Nombre);
}
