/*
 * Shows the order list for a filter built from the active quick button and the status combo, or,
 * in day mode, from a date picker and an events/returns selector. Each handler updates _quick or
 * relies on a control's value, then calls Cargar. Cargar queries the repository, rebinds the grid,
 * stores a text description of the filter and updates the counters. Status changes made from a row
 * also reload the list. Printing reuses the last loaded list and description.
 */
using System.Windows;
using System.Windows.Controls;
using RentaTrajes.App.Printing;
using RentaTrajes.Data;

namespace RentaTrajes.App.Views;

/// <summary>
/// Listado de pedidos con filtros tipo "cola de trabajo" (hoy, mañana,
/// esta semana, por devolver, por cobrar) y un avance de estatus de un clic.
/// </summary>
public partial class PedidosView : UserControl
{
    /// <summary>
    /// Quick filter chosen in the button row; Quick_Click parses each button's Tag with Enum.Parse,
    /// so tags must spell these names exactly or the parse throws.
    /// </summary>
    private enum Quick { Todos, Hoy, Manana, Semana, PorDevolver, PorCobrar, Dia }

    private readonly RentaRepository _repo = new(App.Db);
    private List<Pedido> _pedidos = [];
    private Quick _quick = Quick.Todos;
    private string _descripcionFiltro = "Todos";
    /// <summary>
    /// Stays false until InitializeComponent returns, because the status combo can raise
    /// SelectionChanged while the XAML loads, before the grid and other controls are ready for
    /// Cargar.
    /// </summary>
    private bool _ready;

    /// <summary>Días de anticipación para mostrar un pedido como "por devolver".</summary>
    private const int PorDevolverDias = 3;

    public PedidosView()
    {
        InitializeComponent();
        _ready = true;
        Cargar();
    }

    private void Quick_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not string tag) return;
        _quick = Enum.Parse<Quick>(tag);
        ResaltarQuick(b);
        Cargar();
    }

    private void VerDia_Click(object sender, RoutedEventArgs e)
    {
        _quick = Quick.Dia;
        // Day mode has no quick button of its own, so every quick button is drawn as inactive.
        ResaltarQuick(null);
        Cargar();
    }

    private void Estatus_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        Cargar();
    }

    private void Actualizar_Click(object sender, RoutedEventArgs e) => Cargar();

    /// <summary>Marca visualmente el botón rápido activo ("todos" = ninguno).</summary>
    private void ResaltarQuick(Button? activo)
    {
        foreach (var b in PanelQuick.Children.OfType<Button>())
            b.Style = (Style)FindResource(b == activo ? "BtnPrimary" : "BtnGhost");
    }

    private PedidoFiltro ConstruirFiltro()
    {
        // Item 0 of the status combo means any status and item n maps to enum value n - 1, so the
        // remaining items must follow EstadoPedido's order.
        EstadoPedido? estado = CmbEstatus.SelectedIndex > 0
            ? (EstadoPedido)(CmbEstatus.SelectedIndex - 1) : null;
        DateTime hoy = DateTime.Today;

        // Every branch carries the status filter. Hoy and Manana pin the event to one day, Semana
        // runs from today to Sunday, and PorDevolver caps the return date three days ahead with no
        // lower bound, so overdue returns stay in the list.
        return _quick switch
        {
            Quick.Hoy => new PedidoFiltro
            {
                Estatus = estado, EventoDesde = hoy, EventoHasta = hoy
            },
            Quick.Manana => new PedidoFiltro
            {
                Estatus = estado, EventoDesde = hoy.AddDays(1), EventoHasta = hoy.AddDays(1)
            },
            Quick.Semana => new PedidoFiltro
            {
                Estatus = estado, EventoDesde = hoy, EventoHasta = FinDeSemana(hoy)
            },
            Quick.PorDevolver => new PedidoFiltro
            {
                Estatus = estado, DevolucionHasta = hoy.AddDays(PorDevolverDias),
                ExcluirDevueltos = true
            },
            Quick.PorCobrar => new PedidoFiltro { Estatus = estado, SoloConSaldo = true },
            Quick.Dia => ConstruirFiltroDia(estado),
            _ => new PedidoFiltro { Estatus = estado }
        };
    }

    private PedidoFiltro ConstruirFiltroDia(EstadoPedido? estatus)
    {
        DateTime dia = DpDia.SelectedDate ?? DateTime.Today;
        // Index 1 of the mode combo filters by return date on that day, and any other index
        // filters by event date; with no date picked, today is used.
        return CmbDiaModo.SelectedIndex == 1
            ? new PedidoFiltro { Estatus = estatus, DevolucionDesde = dia, DevolucionHasta = dia }
            : new PedidoFiltro { Estatus = estatus, EventoDesde = dia, EventoHasta = dia };
    }

    /// <summary>Domingo de la semana del día dado.</summary>
    private static DateTime FinDeSemana(DateTime hoy)
    {
        // Adding 7 before the modulo keeps the result non-negative. On a Wednesday (3) it gives (0
        // - 3 + 7) % 7 = 4 days, and on a Sunday it gives 0, so the week ends that same day.
        int diasHastaDomingo = ((int)DayOfWeek.Sunday - (int)hoy.DayOfWeek + 7) % 7;
        return hoy.AddDays(diasHastaDomingo);
    }

    private string DescribeFiltro()
    {
        string estatus = CmbEstatus.SelectedIndex > 0
            ? $" · Estatus: {((ComboBoxItem)CmbEstatus.SelectedItem).Content}" : "";
        string dia = (DpDia.SelectedDate ?? DateTime.Today).ToString("dd/MM/yyyy");
        string lado = CmbDiaModo.SelectedIndex == 1 ? "Devoluciones" : "Eventos";
        string quick = _quick switch
        {
            Quick.Hoy => "Evento: hoy",
            Quick.Manana => "Evento: mañana",
            Quick.Semana => "Evento: esta semana",
            Quick.PorDevolver => $"Por devolver (vencidas y próximos {PorDevolverDias} días)",
            Quick.PorCobrar => "Por cobrar (con saldo)",
            Quick.Dia => $"{lado} del {dia}",
            _ => "Todos"
        };
        return quick + estatus;
    }

    private void Cargar()
    {
        _pedidos = _repo.Pedidos(ConstruirFiltro());
        // Clearing ItemsSource first makes the grid drop its old rows before the new list is
        // bound.
        Grid.ItemsSource = null;
        Grid.ItemsSource = _pedidos;
        _descripcionFiltro = DescribeFiltro();
        TxtFiltroActivo.Text = "Filtro: " + _descripcionFiltro;

        bool vacio = _pedidos.Count == 0;
        // Both counts come from the loaded list, so they cover only orders that passed the filter.
        int conSaldo = _pedidos.Count(p => !p.Pagado);
        int vencidas = _pedidos.Count(p => p.DevolucionVencida);
        TxtConteo.Text = vacio ? "" :
            $"{_pedidos.Count} pedido(s)" +
            (conSaldo > 0 ? $"  ·  {conSaldo} con saldo" : "") +
            (vencidas > 0 ? $"  ·  {vencidas} con devolución vencida" : "");

        PanelPie.Visibility = vacio ? Visibility.Collapsed : Visibility.Visible;
        TxtVacio.Visibility = vacio ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Avanza el pedido de la fila al siguiente estatus del flujo.</summary>
    private void Avanzar_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement f || f.DataContext is not Pedido p) return;
        // Orders with no next status in the flow are left unchanged, with no message.
        if (p.Siguiente is not { } siguiente) return;
        _repo.ActualizarEstadoPedido(p.Id, siguiente);
        Cargar();
    }

    /// <summary>Salta a un estatus cualquiera (el menú de la flecha).</summary>
    private void Cambiar_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.DataContext is not Pedido p) return;
        var menu = new ContextMenu { PlacementTarget = b,
                                     Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var estado in EstadosPedido.Flujo)
        {
            // Each foreach iteration has its own estado, so every item's handler writes the state
            // that item shows; the order's current state is ticked.
            var item = new MenuItem { Header = estado.ToString(), IsChecked = estado == p.Estatus };
            item.Click += (_, _) => { _repo.ActualizarEstadoPedido(p.Id, estado); Cargar(); };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void Imprimir_Click(object sender, RoutedEventArgs e)
    {
        if (_pedidos.Count == 0)
        {
            MessageBox.Show("No hay pedidos con este filtro para imprimir.", "Pedidos",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Uses the list and description from the last Cargar without querying again, so the
        // printout matches what the grid shows.
        string hoja = TicketBuilder.ListaPreparacion(_pedidos, _descripcionFiltro, TicketBuilder.AnchoDefault);
        var win = new TicketPreviewWindow("Lista de preparación", [hoja]) { Owner = Window.GetWindow(this) };
        win.ShowDialog();
    }
}
