/*
 * Checks three things: shop settings round-trip through ConfigRepository into the static ShopInfo,
 * Database.Initialize seeds an admin and makes a backup only from the second start on a folder,
 * and a giro.txt in the data folder seeds the catalogue and theme once.
 */
using RentaTrajes.Data;

namespace RentaTrajes.Tests;

public class ConfigTests
{
    [Fact]
    public void ShopInfo_GuardarYCargar_IdaYVuelta()
    {
        var cfg = new ConfigRepository(TestDb.Nueva());
        cfg.CargarShopInfo();
        Assert.False(ShopInfo.Configurado);

        ShopInfo.Nombre = "SASTRERIA DEMO"; ShopInfo.AnchoTicket = 32; ShopInfo.TieneCajon = true; ShopInfo.Firma = false;
        cfg.GuardarShopInfo();
        // Every field is changed and Configurado is cleared after saving, so the assertion below
        // can only pass if loading reads the stored values back and sets Configurado again.
        ShopInfo.Nombre = "CAMBIADO"; ShopInfo.AnchoTicket = 99; ShopInfo.TieneCajon = false; ShopInfo.Firma = true;
        ShopInfo.Configurado = false;
        cfg.CargarShopInfo();
        Assert.Equal(("SASTRERIA DEMO", 32, true, false, true),
            (ShopInfo.Nombre, ShopInfo.AnchoTicket, ShopInfo.TieneCajon, ShopInfo.Firma, ShopInfo.Configurado));
        // ShopInfo is static and outlives this test, so these fields are left at set values
        // instead of the ones written above.
        ShopInfo.Firma = true; ShopInfo.TieneCajon = false; ShopInfo.AnchoTicket = 40;
    }

    [Fact]
    public void Initialize_SiembraAdmin_YRespaldaAlSegundoArranque()
    {
        string dir = TestDb.Carpeta();
        var db = new Database(dir);
        db.Initialize();
        Assert.Equal("1", new ConfigRepository(db).Get("setup.admin_pendiente"));
        Assert.Empty(Directory.GetFiles(db.BackupDir));

        // A second start on the same folder expects one datos-*.db backup and still a single ADMIN
        // user, so the admin seed is not repeated.
        var otra = new Database(dir);
        otra.Initialize();
        Assert.Single(Directory.GetFiles(otra.BackupDir, "datos-*.db"));
        Assert.Equal("ADMIN", Assert.Single(new UsuarioRepository(otra).GetAll()).Nombre);
    }

    [Fact]
    public void Giro_VestidosDesdeGiroTxt_SiembraCatalogoYTema_UnaVez()
    {
        string dir = TestDb.Carpeta();
        Directory.CreateDirectory(dir);
        // The leading space, the capital letter and the newline check that the file value is
        // trimmed and lower-cased.
        File.WriteAllText(Path.Combine(dir, "giro.txt"), " Vestidos\n");
        var db = new Database(dir);
        db.Initialize();

        Assert.Equal("vestidos", Giro.AplicarPrimeraVez(db));
        Assert.Equal("vestidos", Giro.AplicarPrimeraVez(db));
        Assert.Equal(Giro.SemillaVestidos.Select(s => s.Nombre).Order(), new CatalogoRepository(db).Listar().Select(p => p.Nombre));
        Assert.Equal("vestidos", new ConfigRepository(db).Get("apariencia.tema"));
        Assert.Equal("vestidos", Giro.Actual(db));
    }
}
