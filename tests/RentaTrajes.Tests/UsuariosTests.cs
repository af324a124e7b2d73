/*
 * Tests the UsuarioRepository rules for login, adding, editing and deleting users, plus
 * PasswordHasher. Each test starts from the ADMIN account a new database seeds.
 */
using RentaTrajes.Data;

namespace RentaTrajes.Tests;

public class UsuariosTests
{
    [Fact]
    public void Login_AdminSembrado_EnCualquierMayuscula()
    {
        var repo = new UsuarioRepository(TestDb.Nueva());
        var admin = repo.Login("admin", "admin");
        Assert.NotNull(admin);
        Assert.Equal(RolUsuario.Admin, admin!.Rol);
        // User names match in any case and with surrounding spaces; the password is
        // case-sensitive, so "ADMIN" as password fails below.
        Assert.NotNull(repo.Login(" Admin ", "admin"));
    }

    [Fact]
    public void Login_PasswordMalaOUsuarioInactivo_DaNull()
    {
        var repo = new UsuarioRepository(TestDb.Nueva());
        Assert.Null(repo.Login("ADMIN", "ADMIN"));
        long id = repo.Add("paco", "1234", RolUsuario.Trabajador);
        // An inactive user cannot log in, even with the right password.
        repo.Update(id, "paco", RolUsuario.Trabajador, false, null);
        Assert.Null(repo.Login("PACO", "1234"));
    }

    [Fact]
    public void Alta_Nombre_Edicion_ConservaPasswordConNull()
    {
        var repo = new UsuarioRepository(TestDb.Nueva());
        // The name is stored trimmed and upper-cased. ExisteNombre finds it in any case, but
        // passing the user's own id skips that user.
        long id = repo.Add(" paco ", "1234", RolUsuario.Trabajador);
        Assert.Contains(repo.GetAll(), u => u.Id == id && u.Nombre == "PACO");
        Assert.True(repo.ExisteNombre("Paco", 0));
        Assert.False(repo.ExisteNombre("paco", id));

        // A null password keeps the stored one, while a string replaces it.
        repo.Update(id, "pancho", RolUsuario.Admin, true, null);
        var u = repo.Login("PANCHO", "1234");
        Assert.Equal(RolUsuario.Admin, u!.Rol);
        repo.Update(id, "pancho", RolUsuario.Admin, true, "nueva");
        Assert.Null(repo.Login("PANCHO", "1234"));
        Assert.NotNull(repo.Login("PANCHO", "nueva"));
    }

    [Fact]
    public void Delete_SeNiegaConMovimientos_YCuentaAdminsActivos()
    {
        var db = TestDb.Nueva();
        var repo = new UsuarioRepository(db);
        long conGasto = repo.Add("ANA", "1", RolUsuario.Admin);
        long sinNada = repo.Add("LUIS", "1", RolUsuario.Trabajador);
        new GastoRepository(db).Add(DateTime.Today, "LUZ", 100, conGasto);
        Assert.Equal(2, repo.CountAdminsActivos());

        // A user with an expense recorded cannot be deleted, and Delete returns false. One with no
        // movements is removed.
        Assert.False(repo.Delete(conGasto));
        Assert.True(repo.Delete(sinNada));
        Assert.Equal(new[] { "ADMIN", "ANA" }, repo.GetAll().Select(u => u.Nombre));

        // Deactivating ANA brings the active admin count from 2 down to 1.
        repo.Update(conGasto, "ANA", RolUsuario.Admin, false, null);
        Assert.Equal(1, repo.CountAdminsActivos());
    }

    [Fact]
    public void PasswordHasher_SalAleatoria_YHashMalFormado()
    {
        string a = PasswordHasher.Hash("x"), b = PasswordHasher.Hash("x");
        // Two hashes of the same password differ, yet both verify. A malformed stored value gives
        // false instead of an exception.
        Assert.NotEqual(a, b);
        Assert.True(PasswordHasher.Verify("x", b));
        Assert.False(PasswordHasher.Verify("x", "no-es-un-hash"));
    }
}
