/*
 * Gives each test a new, initialized database in its own temp folder, finds the seeded admin, and
 * creates sample rentals. The assembly attribute runs tests one at a time, since some state, such
 * as ShopInfo, is static.
 */
using RentaTrajes.Data;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RentaTrajes.Tests;

/// <summary>Una base nueva en su propia carpeta temporal, y datos de ejemplo.</summary>
internal static class TestDb
{
    /// <summary>
    /// Twelve hex characters of a new GUID keep each test's folder apart; the path is only built
    /// here, not created.
    /// </summary>
    public static string Carpeta() => Path.Combine(Path.GetTempPath(), "rt_test_" + Guid.NewGuid().ToString("N")[..12]);

    public static Database Nueva()
    {
        var db = new Database(Carpeta());
        db.Initialize();
        return db;
    }

    /// <summary>
    /// Relies on the ADMIN/admin account that Initialize seeds. If that login fails, reading Id
    /// throws.
    /// </summary>
    public static long Admin(Database db) => new UsuarioRepository(db).Login("ADMIN", "admin")!.Id;

    /// <summary>Renta con un renglon por importe; Total = subtotal - descuento - abono, como la guarda NuevaRentaView.</summary>
    public static Renta Crear(Database db, string nombre, decimal abono, params decimal[] importes)
        => Crear(db, nombre, DateTime.Today, DateTime.Today.AddDays(2), abono, importes);

    /// <summary>
    /// Each call takes the next folio, adds one row of quantity 1 per amount and reuses the same
    /// surname and phone. For amounts 600 and 300 with 300 paid, Subtotal is 900 and Total is 600.
    /// </summary>
    public static Renta Crear(Database db, string nombre, DateTime evento, DateTime entrega, decimal abono, params decimal[] importes)
    {
        var repo = new RentaRepository(db);
        var renta = new Renta
        {
            Folio = repo.SiguienteFolio(), Evento = "BODA", FechaRenta = evento, FechaEntrega = entrega,
            Subtotal = importes.Sum(), Total = importes.Sum() - abono, CreatedBy = Admin(db),
        };
        foreach (var i in importes) renta.Items.Add(new RentaItem { Cantidad = 1, Descripcion = "TRAJE " + i, Importe = i });
        repo.CrearRenta(new Cliente { Nombre = nombre, ApellidoPaterno = "PEREZ", Telefono = "4641234567" }, renta, abono);
        return renta;
    }
}
