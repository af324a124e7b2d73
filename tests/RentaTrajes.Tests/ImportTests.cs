/*
 * Covers two parts. PlantillaImporter parses CSV text laid out on its own header templates into
 * clients or catalogue items plus warning messages. ImportService stores a whole ImportData,
 * reports per-type counts and leaves a backup.
 */
using RentaTrajes.Data;

namespace RentaTrajes.Tests;

public class ImportTests
{
    [Fact]
    public void Clientes_PuntoYComaComillasBomYFilaSinNombre()
    {
        // The input mixes a byte-order mark, semicolons as separator, a quoted field holding a
        // semicolon, a row with no first name, a blank line, doubled quotes inside quotes, and
        // both CRLF and LF endings. The expected result is two upper-cased clients and two
        // warnings.
        string csv = "\uFEFF" + PlantillaImporter.PlantillaClientes().Replace(',', ';')
            + "juan;perez;lopez;\"464-123\";4641234567;\"calle 5; int 2\";centro\r\n"
            + ";SIN;NOMBRE;4640000000;;;\r\n"
            + "\r\n"
            + "\"Ana \"\"la guera\"\"\";ruiz;;4649998877;;;\n";
        var data = PlantillaImporter.Clientes(csv);

        Assert.Equal(2, data.Clientes.Count);
        var juan = data.Clientes[0];
        Assert.Equal(("JUAN", "PEREZ", "LOPEZ", "464-123", "4641234567", "CALLE 5; INT 2", "CENTRO"),
            (juan.Nombre, juan.ApellidoPaterno, juan.ApellidoMaterno, juan.Telefono, juan.Telefono2, juan.Direccion, juan.Colonia));
        // With no second surname, the full name is the first name plus the first surname, with the
        // escaped quotes turned into plain ones.
        Assert.Equal("ANA \"LA GUERA\" RUIZ", data.Clientes[1].NombreCompleto);
        Assert.Equal(2, data.Avisos.Count);
        Assert.Contains("464-123", data.Avisos[0]);
        Assert.Contains("sin nombre", data.Avisos[1]);
    }

    [Fact]
    public void Catalogo_PrecioConSignoYMiles()
    {
        var data = PlantillaImporter.Catalogo(PlantillaImporter.PlantillaCatalogo()
            + "vestido de gala,\"$1,250.50\"\ncorbata,80\n,100\n");
        Assert.Equal(new[] { ("VESTIDO DE GALA", 1250.50m), ("CORBATA", 80m) },
            data.Prendas.Select(p => (p.Nombre, p.Precio)));
        Assert.Single(data.Avisos);
        // The bare template is only a header row, so it yields no items.
        Assert.Empty(PlantillaImporter.Catalogo(PlantillaImporter.PlantillaCatalogo()).Prendas);
    }

    [Fact]
    public void ImportService_GuardaCadaTipo_OmitePrendaExistente_YRespalda()
    {
        var db = TestDb.Nueva();
        long admin = TestDb.Admin(db);
        new CatalogoRepository(db).Add("SACO", 350);
        var data = new ImportData();
        data.Clientes.Add(new Cliente { Nombre = "EVA", Telefono = "4641112233" });
        data.Prendas.Add(new PrendaCatalogo { Nombre = "SACO", Precio = 1 });
        data.Prendas.Add(new PrendaCatalogo { Nombre = "CHAL", Precio = 100 });
        data.Rentas.Add(new RentaImportada
        {
            Cliente = new Cliente { Nombre = "LUIS" }, Pagado = 300,
            Renta = new Renta { Subtotal = 1000, Descuento = 100, FechaRenta = DateTime.Today, FechaEntrega = DateTime.Today,
                                Items = { new RentaItem { Cantidad = 1, Descripcion = "TRAJE", Importe = 1000 } } },
        });
        data.Gastos.Add(new Gasto { Fecha = DateTime.Today, Concepto = "luz", Monto = 80 });
        data.Avisos.Add("del archivo");

        // SACO already exists, so only CHAL is added, and a SACO warning follows the file's own
        // warning. The rental is stored with folio 1, the importing user as creator, and Total
        // 1000 − 100 − 300 = 600, which is also its balance.
        var rep = new ImportService(db).Importar(data, admin);

        Assert.Equal((1, 1, 1, 1), (rep.Clientes, rep.Prendas, rep.Rentas, rep.Gastos));
        Assert.Equal("del archivo", rep.Avisos[0]);
        Assert.Contains("SACO", rep.Avisos[1]);
        Assert.Single(Directory.GetFiles(db.BackupDir, "datos-*.db"));
        Assert.Single(new ClienteRepository(db).Buscar("4641112233"));
        Assert.Equal(new[] { "CHAL", "SACO" }, new CatalogoRepository(db).Listar().Select(p => p.Nombre));
        var det = new RentaRepository(db).BuscarPorFolio("1")!;
        Assert.Equal(("LUIS", 600m, 600m, admin), (det.Cliente.Nombre, det.Renta.Total, det.Saldo, det.Renta.CreatedBy));
        Assert.Equal(80, new GastoRepository(db).Rango(DateTime.Today, DateTime.Today).Single().Monto);
    }
}
