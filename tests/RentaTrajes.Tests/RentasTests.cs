/*
 * Tests the RentaRepository rental life cycle: creation with its client, rows and first payment,
 * numeric folios, editing, searching, payments and cancellation. It also checks the rental and
 * payment tickets and the return-date rule in Fechas.
 */
using RentaTrajes.Data;

namespace RentaTrajes.Tests;

public class RentasTests
{
    [Fact]
    public void CrearRenta_GuardaClienteRenglonesYPrimerAbonoJuntos()
    {
        var db = TestDb.Nueva();
        // Rows of 600 and 300 make a subtotal of 900, so with 300 paid the balance is 600; a new
        // rental starts as Apartado.
        var renta = TestDb.Crear(db, "JUAN", 300, 600, 300);
        var det = new RentaRepository(db).BuscarPorFolio(renta.Folio)!;
        Assert.Equal("JUAN PEREZ", det.Cliente.NombreCompleto);
        Assert.Equal(2, det.Renta.Items.Count);
        Assert.Equal(300, Assert.Single(det.Renta.Abonos).Monto);
        Assert.Equal(600, det.Saldo);
        Assert.Equal(EstadoPedido.Apartado, det.Renta.EstadoPedido);
    }

    [Fact]
    public void SiguienteFolio_EsNumerico()
    {
        var db = TestDb.Nueva();
        var repo = new RentaRepository(db);
        Assert.Equal("1", repo.SiguienteFolio());
        foreach (var folio in new[] { "7", "12" })
            repo.CrearRenta(new Cliente { Nombre = "X" }, new Renta { Folio = folio, CreatedBy = TestDb.Admin(db) }, 0);
        // Folios compare as numbers: after 7 and 12 the next is 13, while text order would rank
        // "7" above "12". An empty table gives "1".
        Assert.Equal("13", repo.SiguienteFolio());
    }

    [Fact]
    public void TicketRenta_CopiaClienteContraTienda_YDescuento()
    {
        var c = new Cliente { Nombre = "JUAN", ApellidoPaterno = "PEREZ" };
        // The printed Total is Subtotal − Descuento = 900, not the stored 400. With 500 paid,
        // SALDO prints 900 − 500 = 400.
        var r = new Renta { Folio = "5", Subtotal = 1000, Descuento = 100, DescuentoPct = 10, Total = 400,
                            Items = { new RentaItem { Cantidad = 1, Descripcion = "TRAJE", Importe = 1000 } } };
        string cliente = TicketBuilder.Renta(r, c, 500, TicketCopia.Cliente, 40);
        string tienda = TicketBuilder.Renta(r, c, 500, TicketCopia.Tienda, 40);

        // Only the store copy carries the ID-custody note and the signature line.
        Assert.Contains("-- COPIA CLIENTE --", cliente);
        Assert.DoesNotContain("RESGUARDO", cliente);
        Assert.Contains("-- COPIA TIENDA --", tienda);
        Assert.Contains("IDENTIFICACION OFICIAL EN RESGUARDO", tienda);
        Assert.Contains("FIRMA DEL CLIENTE", tienda);
        Assert.Contains("Descuento (10%):", cliente);
        Assert.Matches(@"Total:\s+\$900", cliente);
        Assert.Matches(@"SALDO:\s+\$400", cliente);

        r.Descuento = 0;
        // A zero discount drops the discount line entirely.
        Assert.DoesNotContain("Descuento", TicketBuilder.Renta(r, c, 500, TicketCopia.Cliente, 40));

        var db = TestDb.Nueva();
        var repo = new RentaRepository(db);
        repo.CrearRenta(new Cliente { Nombre = "ANA" }, new Renta { Folio = "6", FechaRegistro = new DateTime(2026, 1, 5, 10, 30, 0), CreatedBy = TestDb.Admin(db) }, 0);
        var det = repo.BuscarPorFolio("6")!;
        // The registration time set on the rental survives the database round trip and prints as
        // day/month/year with 24-hour time.
        Assert.Contains("Registro:   05/01/2026 10:30", TicketBuilder.Renta(det.Renta, det.Cliente, 0, TicketCopia.Cliente, 40));
    }

    [Fact]
    public void ActualizarRenta_ReemplazaRenglones_RecalculaSaldo_ConservaEstatus()
    {
        var db = TestDb.Nueva();
        var repo = new RentaRepository(db);
        var renta = TestDb.Crear(db, "JUAN", 500, 600, 300);
        // The paid amount of 500 is set against rows of 600 and 300. The status moves to Listo so
        // the edit can be checked not to reset it.
        repo.ActualizarEstadoPedido(renta.Id, EstadoPedido.Listo);
        var det = repo.BuscarPorFolio(renta.Folio)!;

        var editada = new Renta { Folio = renta.Folio, FechaRenta = det.Renta.FechaRenta, FechaEntrega = det.Renta.FechaEntrega,
                                  Subtotal = 1000, Descuento = 100,
                                  Items = { new RentaItem { Cantidad = 1, Descripcion = "TRAJE PREMIUM", Importe = 1000 } } };
        // The edit keeps the amount already paid, so Total and balance are both 1000 − 100 − 500 =
        // 400. The two old rows are replaced by the one new row.
        repo.ActualizarRenta(renta.Id, det.Cliente, editada, det.Pagado);

        var ed = repo.BuscarPorFolio(renta.Folio)!;
        Assert.Equal("TRAJE PREMIUM", Assert.Single(ed.Renta.Items).Descripcion);
        Assert.Equal(400, ed.Renta.Total);
        Assert.Equal(400, ed.Saldo);
        Assert.Equal(EstadoPedido.Listo, ed.Renta.EstadoPedido);
    }

    [Fact]
    public void Buscar_PorFolioCerosNombreYTelefono()
    {
        var db = TestDb.Nueva();
        var repo = new RentaRepository(db);
        repo.CrearRenta(new Cliente { Nombre = "JUAN", ApellidoPaterno = "PEREZ", Telefono = "4641234567" },
            new Renta { Folio = "7", Subtotal = 900, CreatedBy = TestDb.Admin(db) }, 300);
        // The same rental must be found by folio, by zero-padded folio, by full name in any case
        // and by part of the phone. Its balance is 900 − 300 = 600.
        foreach (var q in new[] { "7", "007", "juan perez", "1234" })
        {
            var r = Assert.Single(repo.Buscar(q));
            Assert.Equal("7", r.Folio);
            Assert.Equal(600, r.Saldo);
        }
        Assert.Empty(repo.Buscar("8"));
        // A blank query returns nothing.
        Assert.Empty(repo.Buscar("  "));
    }

    [Fact]
    public void RegistrarAbono_DevuelveSaldo_YLiquidaEnCero()
    {
        var db = TestDb.Nueva();
        var repo = new RentaRepository(db);
        var renta = TestDb.Crear(db, "JUAN", 300, 900);
        // The balance starts at 900 − 300 = 600, so paying 200 returns 400 and the rental stays
        // Activa.
        Assert.Equal(400, repo.RegistrarAbono(renta.Id, 200, TestDb.Admin(db)));
        Assert.Equal(EstadoRenta.Activa, repo.BuscarPorFolio(renta.Folio)!.Renta.Estado);
        // Paying the remaining 400 returns 0 and moves the rental to Entregada, with three
        // payments counting the first.
        Assert.Equal(0, repo.RegistrarAbono(renta.Id, 400, TestDb.Admin(db)));
        var det = repo.BuscarPorFolio(renta.Folio)!;
        Assert.Equal(EstadoRenta.Entregada, det.Renta.Estado);
        Assert.True(det.Liquidada);
        Assert.Equal(3, det.Renta.Abonos.Count);
    }

    [Fact]
    public void Cancelar_ConservaRenglonesYAbonos()
    {
        var db = TestDb.Nueva();
        var repo = new RentaRepository(db);
        var renta = TestDb.Crear(db, "JUAN", 300, 900);
        // Cancelling changes the state but keeps the rows and payments.
        repo.Cancelar(renta.Id);
        var det = repo.BuscarPorFolio(renta.Folio)!;
        Assert.Equal(EstadoRenta.Cancelada, det.Renta.Estado);
        Assert.Single(det.Renta.Items);
        Assert.Single(det.Renta.Abonos);
    }

    [Fact]
    public void TicketAbono_MuestraMontoYSaldoRestante()
    {
        // The payment and remaining-balance figures printed are the ones passed in, as the bare
        // rental holds no amounts.
        var t = TicketBuilder.Abono(new Renta { Folio = "9" }, new Cliente { Nombre = "ANA" }, 200, 350, TicketCopia.Tienda, 40);
        Assert.Contains("COMPROBANTE DE ABONO", t);
        Assert.Contains("-- COPIA TIENDA --", t);
        Assert.Contains("FOLIO: 9", t);
        Assert.Matches(@"Abono:\s+\$200", t);
        Assert.Matches(@"Saldo restante:\s+\$350", t);
    }

    [Fact]
    public void FechasEntrega_DomingoPasaALunes()
    {
        // A Saturday evening plus one day falls on Sunday, so the result is Monday with the time
        // dropped. Thursday plus two is a Saturday and stays. A count of 0 still yields the next
        // day.
        Assert.Equal(new DateTime(2026, 7, 13), Fechas.Entrega(new DateTime(2026, 7, 11, 18, 30, 0), 1));
        Assert.Equal(new DateTime(2026, 7, 11), Fechas.Entrega(new DateTime(2026, 7, 9), 2));
        Assert.Equal(new DateTime(2026, 7, 10), Fechas.Entrega(new DateTime(2026, 7, 9), 0));
    }
}
