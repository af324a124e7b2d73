using System.Windows;
using RentaTrajes.Data;

namespace RentaTrajes.App;

public partial class App : Application
{
    /// <summary>La base de datos abierta; null hasta que el arranque (o una herramienta) la elige.</summary>
    public static Database? Db { get; private set; }
    public static Licencia License { get; private set; } = null!;

    public static void UseDb(Database db) => Db = db;
    public static void UseLicense(Licencia licencia) => License = licencia;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var db = new Database();
        // La licencia se revisa antes que todo, tambien antes de las herramientas por argumento.
        UseLicense(Licencia.Crear(Path.Combine(Path.GetDirectoryName(db.DbPath)!, "licencia"), 15));
        if (!LicenciaEnRegla() || Herramienta(e.Args)) { Shutdown(); return; }

        UseDb(db);
        db.Initialize();
        Giro.AplicarPrimeraVez(db);
        var cfg = new ConfigRepository(db);
        cfg.CargarShopInfo();
        Tema.Aplicar(cfg.Get("apariencia.tema") ?? "original", cfg.Get("apariencia.acento") ?? "");

        if (new LoginWindow().ShowDialog() != true) { Shutdown(); return; }
        MainWindow = new MainWindow();
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();
    }

    /// <summary>Prueba o licencia vigente; si no, la ventana de activacion decide.</summary>
    private static bool LicenciaEnRegla()
    {
        var r = License.Validar();
        if (r.State == LicenseState.NoLicense) r = License.IniciarPrueba();
        if (r.State is LicenseState.Valid or LicenseState.Trial) return true;
        return new ActivacionWindow(porVencimiento: r.State == LicenseState.Expired).ShowDialog() == true;
    }

    /// <summary>
    /// --smoke, --shot &lt;archivo.png&gt; [vista], --fotos &lt;carpeta&gt;, --wab &lt;carpeta&gt;: corre la
    /// herramienta y devuelve true para cerrar. Sin argumentos (o desconocidos) devuelve false.
    /// </summary>
    private static bool Herramienta(string[] a)
    {
        switch (a.FirstOrDefault())
        {
            case "--smoke": SmokeTest.Run(); return true;
            case "--shot" when a.Length > 1: ScreenshotTool.Run(a[1], a.Length > 2 ? a[2] : "renta"); return true;
            case "--fotos" when a.Length > 1: ScreenshotTool.Fotos(a[1]); return true;
            case "--wab" when a.Length > 1: ScreenshotTool.Wab(a[1]); return true;
            default: return false;
        }
    }
}
