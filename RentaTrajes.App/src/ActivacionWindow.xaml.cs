/*
 * Shows this computer's code and the current license status, and lets the user enter an activation
 * code; a valid code closes the window.
 */
using System.Windows;
using System.Windows.Interop;

namespace RentaTrajes.App;

/// <summary>Captura del código de licencia. Como diálogo, cierra con DialogResult true al activar.</summary>
public partial class ActivacionWindow : Window
{
    public ActivacionWindow(bool porVencimiento)
    {
        InitializeComponent();
        TxtEncabezado.Text = porVencimiento ? "Tu prueba o tu licencia terminó" : "Capturar licencia";
        TxtMaquina.Text = App.License.CodigoDeMaquina();
        TxtEstado.Text = App.License.Validar().Mensaje;
    }

    private void Activar_Click(object sender, RoutedEventArgs e)
    {
        var r = App.License.Activar(TxtCodigo.Text);
        TxtEstado.Text = r.Mensaje;
        // Invalid, other-machine and expired codes keep the window open with their message.
        if (r.State != LicenseState.Valid) return;
        // DialogResult can only be set under ShowDialog; otherwise the window just closes.
        if (ComponentDispatcher.IsThreadModal) DialogResult = true;
        else Close();
    }

    private void Cerrar_Click(object sender, RoutedEventArgs e) => Close();
}
