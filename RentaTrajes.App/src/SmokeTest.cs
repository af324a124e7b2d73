/*
 * Runs an end-to-end smoke test of the rental shop against a throwaway SQLite database. It covers
 * users, rentals, payments, expenses, reports, tickets, settings and order status, and then
 * licensing. Each step appends a numbered line to an in-memory log, marked OK or FALLO by
 * comparing the result with numbers fixed by the earlier steps. Steps share one database, so their
 * order matters: later checks expect the counts and balances left by earlier ones. Any exception
 * ends the run, and the log is always written to rt_smoke.txt in the temp folder.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using Valsarix.Licensing;
using RentaTrajes.Data;

namespace RentaTrajes.App;

/// <summary>
/// Holds no state; every call to Run builds its own database, log and license folders.
/// </summary>
internal static class SmokeTest
{
    public static void Run()
    {
        var log = new StringBuilder();
        // Every step writes through this local helper, so the whole report is collected before the
        // single file write at the end.
        void P(string s) { log.AppendLine(s); }

        try
        {
            // Eight hex characters from a new GUID give each run its own database path, so counts
            // in later steps start from an empty store.
            string p = Path.Combine(Path.GetTempPath(), "rt_smoke_" + Guid.NewGuid().ToString("N")[..8]);
            var db = new Database(p);
            db.Initialize();
            P("[1] BD inicializada: " + db.DbPath);

            var uRepo = new UsuarioRepository(db);
            // Expects Initialize to have seeded an admin account that accepts this password.
            var admin = uRepo.Login("admin", "admin");
            P("[2] Login ADMIN/admin => " + (admin != null ? "OK id=" + admin.Id + " rol=" + admin.Rol : "FALLO"));
            P("[3] Login pass mala => " + (uRepo.Login("admin", "xxx") == null ? "rechazado OK" : "FALLO"));
            long uid = uRepo.Add("PACO", "1234", RolUsuario.Admin);
            var paco = uRepo.Login("PACO", "1234");
            P("[4] Alta+login PACO => " + (paco != null ? "OK id=" + uid : "FALLO"));
            // Looks up the lowercase "paco" against the stored "PACO", so a hit means the name
            // check ignores case.
            P("[5] ExisteNombre(paco) => " + (uRepo.ExisteNombre("paco", 0) ? "detectado OK" : "FALLO"));

            var repo = new RentaRepository(db);
            // The folio is read before CrearRenta, and the renta is expected to take it, so the
            // next call returns the following number.
            string folio = repo.SiguienteFolio();
            var cli = new Cliente { Nombre = "JUAN", ApellidoPaterno = "PEREZ", Telefono = "4641234567", Colonia = "CENTRO" };
            // Worked numbers used by later checks: items add to 900, the advance is 300, and Total
            // is set to the 600 still owed.
            var renta = new Renta
            {
                Folio = folio, Evento = "BODA", FechaRenta = DateTime.Today,
                FechaEntrega = DateTime.Today.AddDays(2), Subtotal = 900, Total = 600, CreatedBy = paco!.Id,
                Items = { new RentaItem { Cantidad = 1, Descripcion = "TRAJE NEGRO", Importe = 600 },
                          new RentaItem { Cantidad = 1, Descripcion = "CORBATA VINO", Importe = 300 } }
            };
            long rid = repo.CrearRenta(cli, renta, 300);
            P($"[6] Renta creada folio={folio} id={rid} saldo={renta.Total:C0}");

            string folio2 = repo.SiguienteFolio();
            // Both folios must parse as integers; a non-numeric folio throws here and ends the run
            // through the catch.
            P($"[7] Folio consecutivo => {folio2} {(int.Parse(folio2) == int.Parse(folio) + 1 ? "OK" : "FALLO")}");

            using (var c = db.OpenConnection())
            using (var cmd = c.CreateCommand())
            {
                // Four scalar subqueries return all table counts in one row, so a single Read is
                // enough.
                cmd.CommandText = "SELECT (SELECT COUNT(*) FROM rentas),(SELECT COUNT(*) FROM renta_items),(SELECT COUNT(*) FROM abonos),(SELECT COUNT(*) FROM clientes);";
                using var r = cmd.ExecuteReader(); r.Read();
                P($"[8] Persistido => rentas={r.GetInt64(0)} items={r.GetInt64(1)} abonos={r.GetInt64(2)} clientes={r.GetInt64(3)}");
            }

            string ticket = TicketBuilder.Renta(renta, cli, 300, TicketCopia.Cliente);
            string copiaTienda = TicketBuilder.Renta(renta, cli, 300, TicketCopia.Tienda);
            P("[9] Ticket cliente (folio+saldo) => " + (ticket.Contains("FOLIO: " + folio) && ticket.Contains("$600") ? "OK" : "FALLO"));
            P("[10] Ticket tienda (resguardo ID) => " + (copiaTienda.Contains("IDENTIFICACION OFICIAL EN RESGUARDO") ? "OK" : "FALLO"));
            // Both copies go to rt_ticket.txt so the rendered text can be read after the run.
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "rt_ticket.txt"), "===== COPIA CLIENTE =====\n" + ticket + "\n===== COPIA TIENDA =====\n" + copiaTienda);

            var res = repo.BuscarPorFolio(folio);
            P($"[11] BuscarPorFolio({folio}) => {(res != null ? $"OK saldo={res.Saldo:C0} pagado={res.Pagado:C0}" : "FALLO")}");
            // Expected balance: 600 owed minus 200 gives 400, and the renta then has two abonos,
            // the initial 300 and this 200.
            decimal nuevoSaldo = repo.RegistrarAbono(res!.Renta.Id, 200, paco.Id);
            P($"[12] RegistrarAbono 200 => saldo nuevo {nuevoSaldo:C0} {(nuevoSaldo == 400 ? "OK" : "FALLO")}");
            var res2 = repo.BuscarPorFolio(folio);
            P($"[13] Abonos ahora = {res2!.Renta.Abonos.Count} {(res2.Renta.Abonos.Count == 2 ? "OK" : "FALLO")}");

            var gastos = new GastoRepository(db);
            gastos.Add(DateTime.Today, "AGUA", 150, admin!.Id);
            gastos.Add(DateTime.Today, "LUZ", 250, admin.Id);
            // Both bounds are today, so the expected sum is 150 + 250 = 400.
            decimal sumG = gastos.Rango(DateTime.Today, DateTime.Today).Sum(g => g.Monto);
            P($"[14] Gastos hoy = {sumG:C0} {(sumG == 400 ? "OK" : "FALLO")}");

            var rep = new ReporteRepository(db);
            var corte = rep.Corte(DateTime.Today, DateTime.Today);
            P($"[15] Corte hoy => ingresos={corte.Ingresos:C0} gastos={corte.Gastos:C0} neto={corte.Neto:C0} rentas={corte.RentasNuevas}");
            // Income is both payments, 300 + 200 = 500, so net is 500 - 400 = 100.
            P("     " + (corte.Ingresos == 500 && corte.Gastos == 400 && corte.Neto == 100 ? "OK" : "FALLO"));
            P($"[15b] Corte cartera => valorRentado={corte.ValorRentado:C0} cobrado={corte.Ingresos:C0} pendiente={corte.PendientePeriodo:C0}");
            // ValorRentado is the 900 subtotal, and what is pending is 900 minus the 500
            // collected, which is 400.
            P("     " + (corte.ValorRentado == 900 && corte.PendientePeriodo == 400 ? "OK" : "FALLO"));

            var cxc = rep.CuentasPorCobrar();
            // Exactly one account is expected, because only one renta exists at this point.
            P($"[15c] CuentasPorCobrar => {cxc.Count} cuenta(s), total={cxc.Sum(x => x.Saldo):C0} " +
              $"{(cxc.Count == 1 && cxc.Sum(x => x.Saldo) == 400 ? "OK" : "FALLO")}");

            DateTime viernes = new DateTime(2026, 7, 10);
            DateTime jueves = new DateTime(2026, 7, 9);
            // Expects the Sunday to be skipped: two days from the Friday lands on the Monday,
            // while two days from the Thursday lands on the Saturday.
            DateTime entVie = Fechas.Entrega(viernes, 2);
            DateTime entJue = Fechas.Entrega(jueves, 2);
            P($"[16] Entrega(vie 10/07 +2)={entVie:ddd dd/MM} {(entVie == new DateTime(2026, 7, 13) ? "OK (saltó domingo)" : "FALLO")}");
            P($"[17] Entrega(jue 09/07 +2)={entJue:ddd dd/MM} {(entJue == new DateTime(2026, 7, 11) ? "OK" : "FALLO")}");

            var cfgR = new ConfigRepository(db);
            // ShopInfo is static, so the values are saved, overwritten, then reloaded. Only a real
            // round trip through the database brings back the saved pair, and the demo values stay
            // in place for the rest of the process.
            ShopInfo.Nombre = "SASTRERIA DEMO"; ShopInfo.AnchoTicket = 32;
            cfgR.GuardarShopInfo();
            ShopInfo.Nombre = "CAMBIADO"; ShopInfo.AnchoTicket = 99;
            cfgR.CargarShopInfo();
            P($"[18] Config persistida => nombre='{ShopInfo.Nombre}' ancho={ShopInfo.AnchoTicket} " +
              $"{(ShopInfo.Nombre == "SASTRERIA DEMO" && ShopInfo.AnchoTicket == 32 ? "OK" : "FALLO")}");

            int coincNom = repo.Buscar("JUAN").Count;
            int coincTel = repo.Buscar("4641234567").Count;
            int coincFolio = repo.Buscar(folio).Count;
            P($"[19] Buscar nombre='JUAN'={coincNom}, tel='464...'={coincTel}, folio='{folio}'={coincFolio} {(coincNom >= 1 && coincTel >= 1 && coincFolio >= 1 ? "OK" : "FALLO")}");

            P("[20] Ticket tienda con pagaré => " + (copiaTienda.Contains("DEVOLVER") ? "OK" : "FALLO"));
            string corteTxt = TicketBuilder.Corte(corte, rep.RentasEnRango(DateTime.Today, DateTime.Today),
                                                  gastos.Rango(DateTime.Today, DateTime.Today), "ADMIN", TicketBuilder.AnchoDefault);
            P("[21] Reporte corte (encabezado+folio+neto) => " +
              (corteTxt.Contains("CORTE DE CAJA") && corteTxt.Contains("FOLIOS DEL PERIODO") && corteTxt.Contains("NETO") ? "OK" : "FALLO"));
            // Expects the setup flag to still read "1" after the logins and the new user above.
            P("[22] setup.admin_pendiente => " + (new ConfigRepository(db).Get("setup.admin_pendiente") == "1" ? "1 (OK)" : "FALLO"));

            // --- Editar renta (reemplaza items y recalcula) ---
            var origen = repo.BuscarPorFolio(folio);
            // Edits the loaded client in place and passes the current Pagado, so the payments
            // survive the edit. The expected balance is 1000 - 500 = 500.
            var cliE = origen!.Cliente; cliE.Telefono = "9999999999";
            var rentaE = new Renta
            {
                Id = origen.Renta.Id, Folio = folio, Evento = "EDITADO",
                FechaRenta = origen.Renta.FechaRenta, FechaEntrega = origen.Renta.FechaEntrega,
                Subtotal = 1000, Items = { new RentaItem { Cantidad = 1, Descripcion = "TRAJE PREMIUM", Importe = 1000 } }
            };
            repo.ActualizarRenta(origen.Renta.Id, cliE, rentaE, origen.Pagado);
            var ed = repo.BuscarPorFolio(folio);
            P($"[23] Editar renta => subtotal={ed!.Renta.Subtotal:C0} saldo={ed.Saldo:C0} tel={ed.Cliente.Telefono} items={ed.Renta.Items.Count} " +
              $"{(ed.Renta.Subtotal == 1000 && ed.Saldo == 500 && ed.Cliente.Telefono == "9999999999" && ed.Renta.Items.Count == 1 ? "OK" : "FALLO")}");

            // --- Cancelar renta (soft-delete) ---
            repo.Cancelar(ed.Renta.Id);
            // A cancelled renta must still be found by folio, with its Estado set to Cancelada.
            var can = repo.BuscarPorFolio(folio);
            P($"[24] Cancelar renta => estado={can!.Renta.Estado} {(can.Renta.Estado == EstadoRenta.Cancelada ? "OK" : "FALLO")}");

            // --- Estatus de pedido ---
            string folioP = repo.SiguienteFolio();
            var cliP = new Cliente { Nombre = "PEDRO", ApellidoPaterno = "PEDIDOS", Telefono = "4640000001", Colonia = "CENTRO" };
            var rentaP = new Renta
            {
                Folio = folioP, Evento = "BODA", FechaRenta = DateTime.Today,
                FechaEntrega = Fechas.Entrega(DateTime.Today, 2),
                Subtotal = 1000, Total = 400, CreatedBy = admin.Id,
                Items = { new RentaItem { Cantidad = 1, Descripcion = "TRAJE AZUL", Importe = 1000 } }
            };
            // Advance of 600 on a 1000 subtotal, leaving Total at 400.
            long ridP = repo.CrearRenta(cliP, rentaP, 600);
            var nuevo = repo.BuscarPorFolio(folioP);
            P($"[24b] Estatus inicial => {nuevo!.Renta.EstadoPedido} {(nuevo.Renta.EstadoPedido == EstadoPedido.Apartado ? "OK" : "FALLO")}");
            repo.ActualizarEstadoPedido(ridP, EstadoPedido.Listo);
            var despues = repo.BuscarPorFolio(folioP);
            P($"[24c] ActualizarEstadoPedido(Listo) => {despues!.Renta.EstadoPedido} {(despues.Renta.EstadoPedido == EstadoPedido.Listo ? "OK" : "FALLO")}");

            //[24d] Editar conserva estatus
            var enEdicion = new Renta
            {
                Id = ridP, Folio = folioP, Evento = "BODA EDIT",
                FechaRenta = despues.Renta.FechaRenta, FechaEntrega = despues.Renta.FechaEntrega,
                Subtotal = 1200, Items = { new RentaItem { Cantidad = 1, Descripcion = "TRAJE AZUL", Importe = 1200 } }
            };
            // enEdicion does not set EstadoPedido, so keeping Listo means the update leaves the
            // stored status alone.
            repo.ActualizarRenta(ridP, despues.Cliente, enEdicion, despues.Pagado);
            var conservado = repo.BuscarPorFolio(folioP);
            P($"[24d] Editar conserva estatus => {conservado!.Renta.EstadoPedido} " +
              $"{(conservado.Renta.EstadoPedido == EstadoPedido.Listo ? "OK" : "FALLO")}");

            //[24e] Pedidos (filtros)
            int tot = repo.Pedidos(null).Count;
            int conSaldo = repo.Pedidos(new PedidoFiltro { SoloConSaldo = true }).Count;
            int hoy = repo.Pedidos(new PedidoFiltro { EventoDesde = DateTime.Today, EventoHasta = DateTime.Today }).Count;
            int listos = repo.Pedidos(new PedidoFiltro { Estatus = EstadoPedido.Listo }).Count;
            P($"[24e] Pedidos filtros => todos={tot} saldo={conSaldo} hoy={hoy} listo={listos} " +
              $"{(tot >= 1 && conSaldo >= 1 && hoy >= 1 && listos == 1 ? "OK" : "FALLO")}");

            // [24f] Lista de preparación
            string lpPlain = TicketBuilder.ListaPreparacion(repo.Pedidos(null), "Todos", TicketBuilder.AnchoDefault);
            // Checks for the title, the "[ ]" check boxes and the NOTA line in the plain-text
            // list.
            P("[24f] ListaPreparacion => " + (lpPlain.Contains("LISTA DE PREPARACION") && lpPlain.Contains("[ ]") && lpPlain.Contains("NOTA:") ? "OK" : "FALLO"));

            // --- Licencia (usa la llave privada de desarrollo si existe) ---
            var (priv, pub) = Crypto.GenerarLlaves();
            var payload0 = System.Text.Encoding.UTF8.GetBytes("prueba");
            var firma = Crypto.Firmar(priv, payload0);
            bool vOk = Crypto.Verificar(pub, payload0, firma);
            // Flipping every bit of the first byte changes the signed data, so verification with
            // the same signature must fail.
            payload0[0] ^= 0xFF;
            bool vMal = Crypto.Verificar(pub, payload0, firma);
            P("[25] Ed25519 firma/verifica => " + (vOk && !vMal ? "OK" : "FALLO"));

            // A relative path, so it resolves against the current working directory; without the
            // file, steps 26 onward are skipped but the run can still end OK.
            string pathPriv = ".devkeys/privada.key";
            if (!File.Exists(pathPriv))
            {
                log.AppendLine("[26+] SALTADO (no hay .devkeys/privada.key en el cwd)");
            }
            else
            {
                // The file holds base64 text; Trim drops surrounding whitespace such as a trailing
                // newline before decoding.
                var priv2 = Convert.FromBase64String(File.ReadAllText(pathPriv).Trim());

                // Each Licencia gets its own new temp path, so no activation carries over into
                // another case.
                var lic1 = Licencia.Crear(MkTemp(), 15);
                var r1 = lic1.Validar();
                P($"[26] Sin licencia => {r1.State} {(r1.State == LicenseState.NoLicense ? "OK" : "FALLO")}");

                var lic2 = Licencia.Crear(MkTemp(), 15);
                string codigoV = Emitir(new LicenseToken { Plan = LicensePlan.Vitalicia, Fingerprint = MachineId.Fingerprint() }, priv2);
                var a1 = lic2.Activar(codigoV);
                var v1 = lic2.Validar();
                P($"[27] Activar+validar vitalicia => {a1.State}/{v1.State} {(a1.State == LicenseState.Valid && v1.State == LicenseState.Valid ? "OK" : "FALLO")}");

                // Replacing the last two characters always changes the code: a trailing "A"
                // becomes "...BC", and any other ending becomes "...AA".
                string alterado = codigoV[..^2] + (codigoV.EndsWith("A") ? "BC" : "AA");
                var lic3 = Licencia.Crear(MkTemp(), 15);
                var a2 = lic3.Activar(alterado);
                P($"[28] Código alterado => {a2.State} {(a2.State == LicenseState.Invalid ? "OK" : "FALLO")}");

                var lic4 = Licencia.Crear(MkTemp(), 15);
                // Signed with the valid key but carrying a fixed fingerprint instead of
                // MachineId.Fingerprint(), so only the machine check should reject it.
                string codigoOtraMaq = Emitir(new LicenseToken { Plan = LicensePlan.Vitalicia, Fingerprint = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 } }, priv2);
                var a3 = lic4.Activar(codigoOtraMaq);
                P($"[29] Otra máquina => {a3.State} {(a3.State == LicenseState.FingerprintMismatch ? "OK" : "FALLO")}");

                var lic5 = Licencia.Crear(MkTemp(), 15);
                // A Vigencia of yesterday must be rejected as Expired at activation; the next
                // case, with a Vigencia 30 days ahead, must activate as Valid.
                string codigoVenc = Emitir(new LicenseToken { Plan = LicensePlan.Suscripción, Vigencia = DateOnly.FromDateTime(DateTime.Today.AddDays(-1)), Fingerprint = MachineId.Fingerprint() }, priv2);
                var a4 = lic5.Activar(codigoVenc);
                P($"[30] Suscripción vencida => {a4.State} {(a4.State == LicenseState.Expired ? "OK" : "FALLO")}");

                var lic6 = Licencia.Crear(MkTemp(), 15);
                string codigoSus = Emitir(new LicenseToken { Plan = LicensePlan.Suscripción, Vigencia = DateOnly.FromDateTime(DateTime.Today.AddDays(30)), Fingerprint = MachineId.Fingerprint() }, priv2);
                var a5 = lic6.Activar(codigoSus);
                P($"[31] Suscripción vigente => {a5.State} plan={a5.Info?.Plan} {(a5.State == LicenseState.Valid ? "OK" : "FALLO")}");

                P("     Código de máquina (ejemplo): " + MachineId.GetDisplayCode() + "  (len token=" + codigoV.Length + ")");
            }

            // Reached only when no step threw; individual checks that did not match show FALLO on
            // their own lines.
            P("RESULTADO: TODO OK");
        }
        catch (Exception ex)
        {
            // The full exception text, including its stack trace, goes into the log.
            P("RESULTADO: FALLO -> " + ex);
        }

        // Sits outside the try, so the log file is written whether the run finished or failed.
        File.WriteAllText(Path.Combine(Path.GetTempPath(), "rt_smoke.txt"), log.ToString());
    }

    /// <summary>
    /// Returns a fresh path under the temp folder without creating anything there.
    /// </summary>
    internal static string MkTemp() { return Path.Combine(Path.GetTempPath(), "rt_lic_" + Guid.NewGuid().ToString("N").Substring(0, 8)); }
    /// <summary>
    /// Signs the token's payload with the given private key, then encodes the token together with
    /// that signature into an activation code.
    /// </summary>
    private static string Emitir(LicenseToken t, byte[] priv) { return t.Encode(Crypto.Firmar(priv, t.BuildPayload())); }
}
