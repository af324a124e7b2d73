using System.Windows;
using System.Windows.Controls;
using RentaTrajes.App.Views;
using RentaTrajes.Data;

namespace RentaTrajes.App;

/// <summary>Menú a la izquierda; cada botón abre su vista en el área de contenido.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Usuarios es solo para administradores.
        BtnUsuarios.Visibility = AppSession.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        TxtUsuario.Text = AppSession.Current?.Nombre ?? "";
        // Primera vez: a capturar los datos del negocio.
        Abrir(ShopInfo.Configurado ? "renta" : "config");
    }

    private void Menu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string vista }) Abrir(vista);
    }

    private void Abrir(string vista) => Contenido.Content = vista switch
    {
        "abonos" => new AbonosView(),
        "pedidos" => new PedidosView(),
        "catalogo" => new CatalogoView(),
        "gastos" => new GastosView(),
        "corte" => new CorteView(),
        "turno" => new CorteTurnoView(),
        "cobrar" => new CuentasPorCobrarView(),
        "importar" => new ImportarView(),
        "usuarios" => new UsuariosView(),
        "config" => new ConfiguracionView(),
        "apariencia" => new AparienciaView(),
        _ => new NuevaRentaView(),
    };

    /// <summary>Abre una renta guardada en la vista de renta, para editarla.</summary>
    public void EditarRenta(RentaDetalle det) => Contenido.Content = new NuevaRentaView(det);
}
