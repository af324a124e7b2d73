/*
 * Tests three pieces: the order list that RentaRepository.Pedidos builds under a PedidoFiltro, the
 * order-status sequence in EstadosPedido, and the printable preparation checklist from
 * TicketBuilder.
 */
using RentaTrajes.Data;

namespace RentaTrajes.Tests;

public class PedidosTests
{
    [Fact]
    public void Pedidos_Filtros_YCanceladasFuera()
    {
        var db = TestDb.Nueva();
        var repo = new RentaRepository(db);
        var hoy = DateTime.Today;
        // ANA paid 100 of 500, owes 400 and has her event today. LUIS paid in full and is set to
        // Listo. EVA's dates are past and she is set to Devuelto. PAU is cancelled.
        var conSaldo = TestDb.Crear(db, "ANA", hoy, hoy.AddDays(2), 100, 500);
        var pagada = TestDb.Crear(db, "LUIS", hoy.AddDays(5), hoy.AddDays(7), 500, 500);
        var devuelta = TestDb.Crear(db, "EVA", hoy.AddDays(-4), hoy.AddDays(-2), 500, 500);
        var cancelada = TestDb.Crear(db, "PAU", hoy, hoy.AddDays(2), 0, 500);
        repo.ActualizarEstadoPedido(pagada.Id, EstadoPedido.Listo);
        repo.ActualizarEstadoPedido(devuelta.Id, EstadoPedido.Devuelto);
        repo.Cancelar(cancelada.Id);

        // Folios are sorted so the checks do not depend on the order Pedidos returns.
        string[] Folios(PedidoFiltro? f) => repo.Pedidos(f).Select(p => p.Folio).Order().ToArray();
        // With no filter, every order except the cancelled one is listed.
        Assert.Equal(new[] { conSaldo.Folio, pagada.Folio, devuelta.Folio }.Order(), Folios(null));
        Assert.Equal(new[] { pagada.Folio }, Folios(new PedidoFiltro { Estatus = EstadoPedido.Listo }));
        // PAU's event is also today, but the cancelled order stays out under every filter used
        // here.
        Assert.Equal(new[] { conSaldo.Folio }, Folios(new PedidoFiltro { EventoDesde = hoy, EventoHasta = hoy }));
        Assert.Equal(new[] { conSaldo.Folio }, Folios(new PedidoFiltro { SoloConSaldo = true }));
        Assert.Equal(new[] { conSaldo.Folio, pagada.Folio }.Order(), Folios(new PedidoFiltro { ExcluirDevueltos = true }));
        // Only EVA's return date is on or before today; the others fall two and seven days ahead.
        Assert.Equal(new[] { devuelta.Folio }, Folios(new PedidoFiltro { DevolucionHasta = hoy }));

        var p = repo.Pedidos(new PedidoFiltro { SoloConSaldo = true }).Single();
        Assert.Equal("ANA PEREZ", p.Cliente);
        // The Prendas text shows the item row that TestDb writes as "TRAJE " plus its amount.
        Assert.Equal("TRAJE 500", p.Prendas);
        Assert.Equal(400, p.Saldo);
    }

    [Fact]
    public void EstadosPedido_SiguienteRecorreElFlujoHastaNull()
    {
        var visto = new List<EstadoPedido>();
        // Walks Siguiente from Apartado until it returns null. The visited list must equal both
        // Flujo and the enum's declared order.
        for (EstadoPedido? e = EstadoPedido.Apartado; e is { } x; e = EstadosPedido.Siguiente(x)) visto.Add(x);
        Assert.Equal(EstadosPedido.Flujo, visto);
        Assert.Equal(Enum.GetValues<EstadoPedido>(), visto);
        Assert.Equal(EstadoPedido.Medido, EstadosPedido.Parse("Medido"));
        // Text that names no state falls back to Apartado.
        Assert.Equal(EstadoPedido.Apartado, EstadosPedido.Parse("Sastreria"));
        Assert.Equal("✓ Devuelto", new Pedido { Estatus = EstadoPedido.Devuelto }.AvanzarTexto);
    }

    [Fact]
    public void ListaPreparacion_UnRenglonParaMarcarPorPedido()
    {
        // A balance of 0 should print as Pagado. A return date of yesterday on an order not yet
        // Devuelto is expected to bring the (!) mark.
        var pedidos = new[]
        {
            new Pedido { Folio = "3", Cliente = "ANA PEREZ", Prendas = "VESTIDO", Estatus = EstadoPedido.Medido, Saldo = 0,
                         Evento = DateTime.Today, Devolucion = DateTime.Today.AddDays(-1) },
        };
        var t = TicketBuilder.ListaPreparacion(pedidos, "Evento: hoy", 40);
        Assert.Contains("LISTA DE PREPARACION", t);
        Assert.Contains("PEDIDOS (1):", t);
        Assert.Contains("[ ] 3  ANA PEREZ", t);
        Assert.Contains("Estatus: Medido   Pagado", t);
        Assert.Contains("(!)", t);
        Assert.Contains("Filtro: Evento: hoy", t);
    }
}
