/*
 * Checks a user name and password against the database. On success it records the user and login
 * time in the session and clears the first-setup flag, then closes as an accepted dialog.
 */
using System.Windows;
using RentaTrajes.Data;

namespace RentaTrajes.App;

/// <summary>Entrada al programa: usuario y contraseña. Cierra con DialogResult true al entrar.</summary>
public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        // Database.SeedAdmin deja "setup.admin_pendiente" en 1 hasta el primer ingreso.
        bool primeraVez = App.Db != null && new ConfigRepository(App.Db).Get("setup.admin_pendiente") == "1";
        // The first-time panel stays hidden when no database is open.
        PanelPrimeraVez.Visibility = primeraVez ? Visibility.Visible : Visibility.Collapsed;
        TxtUsuario.Focus();
    }

    private void Entrar_Click(object sender, RoutedEventArgs e)
    {
        // Without an open database there is nothing to check against, so the click does nothing.
        if (App.Db is null) return;
        if (string.IsNullOrWhiteSpace(TxtUsuario.Text) || TxtPassword.Password.Length == 0)
        {
            Error("Escribe tu usuario y tu contraseña.");
            return;
        }
        var usuario = new UsuarioRepository(App.Db).Login(TxtUsuario.Text, TxtPassword.Password);
        if (usuario is null)
        {
            Error("Usuario o contraseña incorrectos.");
            // Only the password is cleared, so the typed user name stays for another try.
            TxtPassword.Clear();
            return;
        }
        AppSession.Current = usuario;
        AppSession.LoginTime = DateTime.Now;
        var cfg = new ConfigRepository(App.Db);
        // The flag is only written while it is still set, so later logins cause no write.
        if (cfg.Get("setup.admin_pendiente") == "1") cfg.Set("setup.admin_pendiente", "0");
        DialogResult = true;
    }

    private void Error(string msg)
    {
        TxtMsg.Text = msg;
        TxtMsg.Visibility = Visibility.Visible;
    }
}
