/*
 * Renders WPF views off-screen into PNG files. Each entry point first points App at a database and
 * license under the temp folder, then creates the view, hosts it in a fixed-size Border and
 * rasterizes it through Render. Run captures one view chosen by name. Fotos and Wab produce a set
 * of images, and Wab also calls PromoImage.Generar and passes each capture through
 * WabImage.Componer. SetupDemo, and SetupDemoPedidos on top of it, fill a freshly created database
 * with sample rentals, expenses and shop data. The views read the state these calls leave behind
 * in App.Db, the license, AppSession and the static ShopInfo, so the order of setup calls decides
 * what each image shows.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RentaTrajes.App.Printing;
using RentaTrajes.App.Views;
using RentaTrajes.Data;

namespace RentaTrajes.App
{
    // Captura de pantalla automática de una vista a un archivo PNG
    internal static class ScreenshotTool
    {
        /// <summary>
        /// Any name not handled below, including the default "renta", falls through to
        /// NuevaRentaView. The database folder used here is "rt_shot", which is separate from the
        /// demo folder that SetupDemo deletes and rebuilds.
        /// </summary>
        public static void Run(string ruta, string vista = "renta")
        {
            App.UseDb(new Database(Path.Combine(Path.GetTempPath(), "rt_shot")));
            App.Db!.Initialize();
            App.UseLicense(Licencia.Crear(Path.Combine(Path.GetTempPath(), "rt_lic_shot"), dias: 15));
            // The stored shop settings are loaded before any view is created.
            new ConfigRepository(App.Db).CargarShopInfo();

            // Temas: se captura la nueva renta con el tema aplicado
            if (vista == "claro" || vista == "valsarix" || vista == "original" || vista == "vestidos")
            {
                // The theme is applied before the view is constructed, and it remains applied for
                // the rest of the process.
                Tema.Aplicar(vista);
                Render(new NuevaRentaView(), 1180, 760, ruta);
                return;
            }

            // Ventanas aparte: viven dentro de su propia ventana, se les arranca el contenido
            switch (vista)
            {
                case "login":
                {
                    var w = new LoginWindow();
                    // A WPF element can have only one logical parent. The content is therefore
                    // detached from its window before Render makes it the child of a Border;
                    // otherwise WPF throws. The window itself is never shown.
                    var content = (UIElement)w.Content!;
                    w.Content = null;
                    Render(content, 460, 520, ruta);
                    return;
                }
                case "activar":
                {
                    var w = new ActivacionWindow(porVencimiento: false);
                    var content = (UIElement)w.Content!;
                    w.Content = null;
                    Render(content, 480, 560, ruta);
                    return;
                }
                case "ticket":
                case "tickettd":
                {
                    // For "tickettd", TextoDirecto is switched on before the ticket is built.
                    // Nothing switches it back here, while plain "ticket" leaves the flag as
                    // loaded.
                    if (vista == "tickettd") ShopInfo.TextoDirecto = true;
                    var w = TicketDeMuestra();
                    var content = (UIElement)w.Content!;
                    w.Content = null;
                    Render(content, 720, 900, ruta);
                    return;
                }
                case "config":
                    // The host is 2000 px tall so that the long settings form fits in one image.
                    Render(new ConfiguracionView(), 700, 2000, ruta);
                    return;
                case "catalogo":
                    Render(new CatalogoView(), 1180, 760, ruta);
                    return;
                case "corte":
                    Render(new CorteView(), 1180, 760, ruta);
                    return;
                case "porcobrar":
                    // These cases replace the "rt_shot" database with the demo database, so the
                    // view has rentals to list.
                    SetupDemo();
                    Render(new CuentasPorCobrarView(), 1180, 760, ruta);
                    return;
                case "pedidos":
                    SetupDemoPedidos();
                    Render(new PedidosView(), 1180, 760, ruta);
                    return;
                case "corteturno":
                    SetupDemo();
                    // LoginTime is set to midnight today, which is the same date the demo rentals
                    // and expenses use.
                    AppSession.LoginTime = System.DateTime.Today;
                    Render(new CorteTurnoView(), 1180, 760, ruta);
                    return;
                case "abonos":
                    Render(new AbonosView(), 1180, 760, ruta);
                    return;
                case "configtd":
                    ShopInfo.TextoDirecto = true;
                    Render(new ConfiguracionView(), 700, 2000, ruta);
                    return;
                case "apariencia":
                    Render(new AparienciaView(), 800, 620, ruta);
                    return;
                default:                                        // nueva renta
                    Render(new NuevaRentaView(), 1180, 760, ruta);
                    return;
            }
        }

        // Demo con perfil de trajes: renta hecha + ticket sin guardar
        private static TicketPreviewWindow TicketDeMuestra()
        {
            // The sample ticket is built from in-memory objects only; nothing is written to the
            // database. Subtotal 900 is the sum of the two items (600 + 300). Total 600 equals
            // that subtotal minus the 300 down payment passed to TicketBuilder.
            ShopInfo.ImprimirHorario = true;
            var c = new Cliente { Nombre = "JUAN", ApellidoPaterno = "PEREZ", Telefono = "4641234567", Colonia = "CENTRO", Direccion = "AV HIDALGO 123" };
            var r = new Renta
            {
                Folio = "261", Evento = "BODA", FechaRenta = new DateTime(2026, 7, 20), FechaEntrega = new DateTime(2026, 7, 22),
                Subtotal = 900, Total = 600,
                Items = { new RentaItem { Cantidad = 1, Descripcion = "TRAJE NEGRO SLIM", Importe = 600m },
                          new RentaItem { Cantidad = 1, Descripcion = "CORBATA VINO", Importe = 300m } }
            };
            var ticket = TicketBuilder.Renta(r, c, abono: 300m, TicketCopia.Cliente);
            return new TicketPreviewWindow("Ticket de muestra · Folio 261", new[] { ticket }, r.Folio, null);
        }

        // Base de datos de demo con varias rentas en distintos estados (para la captura)
        private static void SetupDemo()
        {
            // BD propia para fotos: nunca toca la BD real ni la de las capturas
            var demoDir = Path.Combine(Path.GetTempPath(), "rentea_fotos_demo");
            // The demo folder is deleted and rebuilt so that folios restart. If the delete fails,
            // the error is ignored and the existing folder is used as it is.
            try { if (Directory.Exists(demoDir)) Directory.Delete(demoDir, true); } catch { }
            App.UseDb(new Database(demoDir));
            App.Db!.Initialize();
            App.UseLicense(Licencia.Crear(Path.Combine(Path.GetTempPath(), "rt_lic_fotos"), dias: 15));
            new ConfigRepository(App.Db).CargarShopInfo();

            // If Login returns null for these credentials, reading Id on the next line throws.
            AppSession.Current = new UsuarioRepository(App.Db).Login("admin", "admin");
            long uid = AppSession.Current!.Id;

            // Surtido de trajes y vestidos de muestra para que el catálogo no salga vacío
            var cat = new CatalogoRepository(App.Db);
            // The seed lists are (name, price) pairs added to the catalog.
            foreach (var (n, p) in Giro.SemillaTrajes) cat.Add(n, p);
            foreach (var (n, p) in Giro.SemillaVestidos) cat.Add(n, p);

            var rentas = new RentaRepository(App.Db);
            // DemoRenta gives each rental the next folio in sequence. Total stores the price minus
            // the down payment: 900 − 400 leaves 500 for the first one, and 850 − 850 leaves 0 for
            // the third.
            void DemoRenta(string nom, string ap, string tel, string col, string evento, string prenda, decimal precio, decimal abono)
            {
                var cl = new Cliente { Nombre = nom, ApellidoPaterno = ap, Telefono = tel, Colonia = col, Direccion = "AV. JUAREZ 100" };
                var r = new Renta
                {
                    Folio = rentas.SiguienteFolio(), Evento = evento,
                    FechaRenta = DateTime.Today, FechaEntrega = Fechas.Entrega(DateTime.Today, 2),
                    Subtotal = precio, Total = precio - abono, CreatedBy = uid,
                    Items = { new RentaItem { Cantidad = 1, Descripcion = prenda, Importe = precio } }
                };
                rentas.CrearRenta(cl, r, abono);
            }
            DemoRenta("MIGUEL", "TORRES", "4771112233", "CENTRO", "BODA", "TRAJE NEGRO SLIM FIT", 900m, 400m);
            DemoRenta("ANA SOFIA", "MARQUEZ", "4772223344", "JARDINES", "XV AÑOS", "VESTIDO ROJO LARGO", 1200m, 600m);
            DemoRenta("LUIS", "RAMIREZ", "4773334455", "SAN JUAN", "GRADUACION", "TRAJE AZUL MARINO", 850m, 850m);
            DemoRenta("CARLA", "MENDOZA", "4774445566", "CENTRO", "BODA", "VESTIDO DE NOVIA", 2500m, 1000m);

            var gastos = new GastoRepository(App.Db);
            gastos.Add(DateTime.Today, "TINTORERIA", 350m, uid);
            gastos.Add(DateTime.Today, "HILO Y BOTONES", 120m, uid);

            // Datos del negocio para que el ticket del demo salga lleno
            ShopInfo.Nombre = "RENTA DE TRAJES EL PORTAL";
            ShopInfo.Giro = "TRAJES Y VESTIDOS DE GALA";
            ShopInfo.Propietario = "";
            ShopInfo.Rfc = "";
            ShopInfo.Direccion = "AV. JUAREZ 100, CENTRO";
            ShopInfo.Ciudad = "LEON, GTO.";
            ShopInfo.Telefono = "477 000 0000";
            ShopInfo.ImprimirHorario = true;
            ShopInfo.ImprimirCodigoBarras = true;
            // TextoDirecto is reset to false, so every capture taken after SetupDemo starts from
            // that value regardless of earlier settings.
            ShopInfo.TextoDirecto = false;
        }

        // Demo de pedidos: rentas avanzadas en proceso + una ya entregada
        private static void SetupDemoPedidos()
        {
            // SetupDemo runs first, so the folios looked up below refer to its four DemoRenta
            // rentals. Folios "1" to "3" match them only if SiguienteFolio numbers from 1 on an
            // empty database. A folio that is not found is skipped without error.
            SetupDemo();
            var rentas = new RentaRepository(App.Db!);
            void Estatus(string folio, EstadoPedido e)
            {
                var d = rentas.BuscarPorFolio(folio);
                if (d != null) rentas.ActualizarEstadoPedido(d.Renta.Id, e);
            }
            long uid = AppSession.Current!.Id;
            Estatus("1", EstadoPedido.Apartado);
            Estatus("2", EstadoPedido.Medido);
            Estatus("3", EstadoPedido.Entregado);
            // una renta para mañana, sin cambio de estado
            var c0 = new Cliente { Nombre = "ROBERTO", ApellidoPaterno = "DIAZ", Telefono = "4775556677", Colonia = "CENTRO", Direccion = "AV. JUAREZ 100" };
            // This rental is dated tomorrow: 1100 with 400 paid, leaving a Total of 700.
            var r0 = new Renta
            {
                Folio = rentas.SiguienteFolio(), Evento = "GRADUACION",
                FechaRenta = DateTime.Today.AddDays(1), FechaEntrega = Fechas.Entrega(DateTime.Today.AddDays(1), 2),
                Subtotal = 1100m, Total = 700m, CreatedBy = uid,
                Items = { new RentaItem { Cantidad = 1, Descripcion = "TRAJE GRIS OXFORD", Importe = 1100m } }
            };
            rentas.CrearRenta(c0, r0, abonoInicial: 400m);
            // una renta ya ENTREGADA (sale por el último botón de Pedidos)
            var c1 = new Cliente { Nombre = "SOFIA", ApellidoPaterno = "GOMEZ", Telefono = "4778889900", Colonia = "JARDINES", Direccion = "AV. JUAREZ 100" };
            var r1 = new Renta
            {
                Folio = rentas.SiguienteFolio(), Evento = "BODA",
                FechaRenta = DateTime.Today.AddDays(-3), FechaEntrega = DateTime.Today.AddDays(-1),
                Subtotal = 1500m, Total = 0m, CreatedBy = uid,
                Items = { new RentaItem { Cantidad = 1, Descripcion = "VESTIDO AZUL NOCHE", Importe = 1500m } }
            };
            // This rental is fully paid, so 1500 − 1500 leaves a Total of 0, and its dates lie in
            // the past. CrearRenta returns the new id, which is then used to mark the rental as
            // delivered.
            long idEnt = rentas.CrearRenta(c1, r1, abonoInicial: 1500m);
            rentas.ActualizarEstadoPedido(idEnt, EstadoPedido.Entregado);
        }

        /// <summary>Genera todas las fotos de la galería web en una carpeta.</summary>
        public static void Fotos(string carpeta)
        {
            void Foto(string nombre, UIElement v, int w, int h) => Render(v, w, h, Path.Combine(carpeta, nombre));

            SetupDemo();
            // The folder is created after the database setup and before the first image is
            // written.
            Directory.CreateDirectory(carpeta);

            Foto("1-nueva-renta.png", new NuevaRentaView(), 1180, 760);
            Foto("2-corte-de-caja.png", new CorteView(), 1180, 760);
            Foto("3-catalogo.png", new CatalogoView(), 1180, 760);
            // The settings capture here uses a 1400-pixel-high host instead of the 2000 used by
            // Run.
            Foto("4-configuracion.png", new ConfiguracionView(), 700, 1400);
            var ticket = TicketDeMuestra();
            var tContent = (UIElement)ticket.Content!;
            ticket.Content = null;
            Foto("5-ticket.png", tContent, 720, 900);

            // Tema vestidos sobre la renta
            Tema.Aplicar("vestidos");
            Foto("6-tema-vestidos.png", new NuevaRentaView(), 1180, 760);

            Console.WriteLine("Fotos generadas en: " + carpeta);
        }

        /// <summary>Genera las imágenes de la página WAB (portada + capturas con subtítulo).</summary>
        public static void Wab(string carpeta)
        {
            SetupDemo();
            Directory.CreateDirectory(carpeta);
            PromoImage.Generar(Path.Combine(carpeta, "1-portada.png"));

            // Every Cuadro renders into this same temporary file, and Componer then reads it to
            // write the final image. Each capture overwrites the previous one, so the calls must
            // stay sequential.
            string tmp = Path.Combine(Path.GetTempPath(), "rentea_wab_tmp.png");
            void Cuadro(string nombre, string titulo, string sub, UIElement v, int vw, int vh)
            {
                Render(v, vw, vh, tmp);
                WabImage.Componer(tmp, titulo, sub, Path.Combine(carpeta, nombre));
            }

            Cuadro("2-app.png", "Tu día a día", "Registra rentas, folios y fechas del evento", new NuevaRentaView(), 1180, 760);
            // This capture uses a 470-pixel-high host instead of the 760 used for the other full
            // views.
            Cuadro("3-corte.png", "Controla tu dinero", "Corte de caja por fechas: ingresos y gastos", new CorteView(), 1180, 470);
            var ticket = TicketDeMuestra();
            var tc = (UIElement)ticket.Content!;
            ticket.Content = null;
            Cuadro("4-ticket.png", "Ticket con código de barras", "Recibo, pagaré y folio escaneable", tc, 720, 900);

            Console.WriteLine("Imágenes WAB en: " + carpeta);
        }

        /// <summary>
        /// The view is hosted in a Border of exactly w × h, painted with the application's "Bg"
        /// brush. The view is never shown in a window, so Measure, Arrange and UpdateLayout are
        /// what give it a size and layout; without them the render would come out empty. At 96 dpi,
        /// w and h become the PNG's pixel size, and File.Create replaces any existing file at ruta.
        /// </summary>
        private static void Render(UIElement vista, int w, int h, string ruta)
        {
            var borde = new Border
            {
                Width = w,
                Height = h,
                Background = (Brush)Application.Current.Resources["Bg"],
                Child = vista
            };
            var tam = new System.Windows.Size(w, h);
            borde.Measure(tam);
            borde.Arrange(new System.Windows.Rect(tam));
            borde.UpdateLayout();

            var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(borde);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using var fs = File.Create(ruta);
            enc.Save(fs);
        }
    }
}
