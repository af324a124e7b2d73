/*
 * Covers CatalogoRepository edits, GastoRepository date ranges and the ReporteRepository cash
 * summaries: period cut, per-user shift cut and receivables. It also checks the tickets printed
 * from those summaries.
 */
using RentaTrajes.Data;

namespace RentaTrajes.Tests;

public class ReportesTests
{
    [Fact]
    public void Catalogo_AltaNombreRepetidoInactivasYBorrado()
    {
        var repo = new CatalogoRepository(TestDb.Nueva());
        // The name is stored trimmed and upper-cased. ExisteNombre ignores case, and passing an id
        // leaves that item out of the check.
        long id = repo.Add(" saco ", 350);
        long otro = repo.Add("CHALECO", 150);
        Assert.True(repo.ExisteNombre("Saco"));
        Assert.False(repo.ExisteNombre("saco", id));

        repo.Update(otro, "chaleco", 175, false);
        // Deactivated items drop out only when soloActivas is set.
        Assert.Equal(new[] { "SACO" }, repo.Listar(soloActivas: true).Select(p => p.Nombre));
        var chaleco = repo.Listar().First(p => p.Id == otro);
        Assert.Equal(175, chaleco.Precio);
        Assert.False(chaleco.Activo);

        repo.Delete(id);
        Assert.Equal(new[] { otro }, repo.Listar().Select(p => p.Id));
    }

    [Fact]
    public void Gastos_RangoTomaDiasCompletos()
    {
        var db = TestDb.Nueva();
        var repo = new GastoRepository(db);
        long admin = TestDb.Admin(db);
        repo.Add(DateTime.Today.AddHours(23), "luz", 100, admin);
        repo.Add(DateTime.Today.AddDays(-1).AddHours(23), "AGUA", 50, admin);
        // A start later than the end, both with times on the same day, still returns that whole
        // day, so ranges cover full days. Concepts come back upper-cased.
        var hoy = repo.Rango(DateTime.Today.AddHours(12), DateTime.Today.AddHours(1));
        Assert.Equal("LUZ", Assert.Single(hoy).Concepto);
        Assert.Equal(2, repo.Rango(DateTime.Today.AddDays(-1), DateTime.Today).Count);
    }

    [Fact]
    public void Corte_CanceladaFueraDelValorRentado_YTicket()
    {
        var db = TestDb.Nueva();
        var rentas = new RentaRepository(db);
        // JUAN rents 900, pays 300 then 200 and owes 400. ANA rents 700, pays 100 and is
        // cancelled. One expense of 250 is added.
        var r1 = TestDb.Crear(db, "JUAN", 300, 900);
        rentas.RegistrarAbono(r1.Id, 200, TestDb.Admin(db));
        var r2 = TestDb.Crear(db, "ANA", 100, 700);
        rentas.Cancelar(r2.Id);
        var gastos = new GastoRepository(db);
        gastos.Add(DateTime.Today, "LUZ", 250, TestDb.Admin(db));

        var rep = new ReporteRepository(db);
        var c = rep.Corte(DateTime.Today, DateTime.Today);
        // Both rentals count as new, and income takes every payment: 300 + 200 + 100 = 600. The
        // cancelled 700 is left out of the rented value. Net is 600 − 250 = 350 and pending is 900
        // − 500 = 400.
        Assert.Equal(2, c.RentasNuevas);
        Assert.Equal(900, c.ValorRentado);
        Assert.Equal(600, c.Ingresos);
        Assert.Equal(250, c.Gastos);
        Assert.Equal(350, c.Neto);
        Assert.Equal(400, c.PendientePeriodo);
        Assert.Equal(0, rep.Corte(DateTime.Today.AddDays(1), DateTime.Today.AddDays(1)).RentasNuevas);

        var t = TicketBuilder.Corte(c, rep.RentasEnRango(DateTime.Today, DateTime.Today),
                                    gastos.Rango(DateTime.Today, DateTime.Today), "ADMIN", 40);
        Assert.Contains("CORTE DE CAJA", t);
        Assert.Contains("FOLIOS DEL PERIODO (2):", t);
        Assert.Contains("GASTOS (1):", t);
        Assert.Matches(@"TOTAL NETO:\s+\$350", t);
    }

    [Fact]
    public void CorteDeTurno_UnUsuarioContraTodos()
    {
        var db = TestDb.Nueva();
        long paco = new UsuarioRepository(db).Add("PACO", "1", RolUsuario.Trabajador);
        // The shift window runs from a minute before to a minute after the actions below.
        var desde = DateTime.Now.AddMinutes(-1);
        // Both rentals are created by ADMIN inside TestDb, so PACO's shift has no new rentals. It
        // holds only his 200 payment and 50 expense, for a net of 150.
        TestDb.Crear(db, "JUAN", 300, 900);
        new RentaRepository(db).RegistrarAbono(TestDb.Crear(db, "ANA", 0, 500).Id, 200, paco);
        new GastoRepository(db).Add(DateTime.Today, "HILO", 50, paco);

        var rep = new ReporteRepository(db);
        var hasta = DateTime.Now.AddMinutes(1);
        var suyo = rep.CorteDeTurno(paco, desde, hasta, "PACO");
        Assert.Equal((0, 200m, 50m, 150m), (suyo.RentasNuevas, suyo.Abonos, suyo.Gastos, suyo.Neto));
        // A null user covers everyone: two new rentals and payments of 300 + 200 = 500.
        var todos = rep.CorteDeTurno(null, desde, hasta, "Global");
        Assert.Equal((2, 500m, 50m), (todos.RentasNuevas, todos.Abonos, todos.Gastos));
        Assert.Empty(rep.RentasDeTurno(paco, desde, hasta));
        Assert.Equal(2, rep.RentasDeTurno(null, desde, hasta).Count);
        Assert.Single(rep.GastosDeTurno(paco, desde, hasta));
        Assert.Contains("CORTE DE TURNO", TicketBuilder.CorteTurno(suyo, [], rep.GastosDeTurno(paco, desde, hasta), 40));
    }

    [Fact]
    public void CuentasPorCobrar_SoloActivasConSaldo_PorFechaDeDevolucion()
    {
        var db = TestDb.Nueva();
        var hoy = DateTime.Today;
        // ANA and LUIS each owe 400. LUIS's return date was yesterday, so he is overdue and listed
        // first. EVA owes nothing and PAU is cancelled, so both are left out, and the total is
        // 800.
        var tarde = TestDb.Crear(db, "ANA", hoy, hoy.AddDays(5), 100, 500);
        var vencida = TestDb.Crear(db, "LUIS", hoy.AddDays(-3), hoy.AddDays(-1), 100, 500);
        TestDb.Crear(db, "EVA", hoy, hoy.AddDays(1), 500, 500);
        new RentaRepository(db).Cancelar(TestDb.Crear(db, "PAU", hoy, hoy, 0, 500).Id);

        var lista = new ReporteRepository(db).CuentasPorCobrar();
        Assert.Equal(new[] { vencida.Folio, tarde.Folio }, lista.Select(c => c.Folio));
        Assert.True(lista[0].Vencida);
        Assert.False(lista[1].Vencida);
        Assert.Matches(@"TOTAL POR COBRAR:\s+\$800", TicketBuilder.CuentasPorCobrar(lista, 40));
    }
}
