/*
 * Reads and writes the settings table as text key/value pairs, opening a new connection from
 * Database on every call. Get, Set and SetMany handle single keys or batches. CargarShopInfo reads
 * every row at once and copies the store, ticket, cash-drawer and rental values into the static
 * ShopInfo properties, which is state shared across the program. GuardarShopInfo writes the same
 * properties back through SetMany, so both methods must keep the same key names and the same
 * encoding: integers as their ToString text and flags as "1" or "0". The settings table is created
 * by Database.Initialize, so that must run first.
 */
using Microsoft.Data.Sqlite;

namespace RentaTrajes.Data;

/// <summary>
/// Pares nombre/valor de la tabla settings, con los datos de la tienda que se cargan
/// en ShopInfo al arrancar. El resto de la aplicacion lee ShopInfo en memoria.
/// </summary>
public sealed class ConfigRepository
{
    private readonly Database _db;

    public ConfigRepository(Database db)
    {
        _db = db;
    }

    /// <summary>
    /// Returns null when the key has no row, because ExecuteScalar yields null and the "as string"
    /// cast passes it through; callers such as Giro.Actual treat null or empty as "use the
    /// default".
    /// </summary>
    public string? Get(string clave)
    {
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT valor FROM settings WHERE clave = $k;";
        cmd.Parameters.AddWithValue("$k", clave);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// Upsert: clave is the primary key, so a second Set for the same key overwrites valor instead
    /// of failing on the unique constraint.
    /// </summary>
    public void Set(string clave, string valor)
    {
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"INSERT INTO settings (clave, valor) VALUES ($k, $v)
ON CONFLICT(clave) DO UPDATE SET valor = $v;";
        cmd.Parameters.AddWithValue("$k", clave);
        cmd.Parameters.AddWithValue("$v", valor);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Guarda varios pares en una sola transaccion.</summary>
    public void SetMany(IEnumerable<KeyValuePair<string, string>> pares)
    {
        // All pairs run on one connection inside one transaction and are committed only after the
        // loop, so an exception partway through leaves none of the batch saved; an empty sequence
        // commits nothing.
        using var cn = _db.OpenConnection();
        using var tx = cn.BeginTransaction();
        foreach (var par in pares)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"INSERT INTO settings (clave, valor) VALUES ($k, $v)
ON CONFLICT(clave) DO UPDATE SET valor = $v;";
            cmd.Parameters.AddWithValue("$k", par.Key);
            cmd.Parameters.AddWithValue("$v", par.Value);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>Carga de settings los datos de la tienda en ShopInfo.</summary>
    public void CargarShopInfo()
    {
        using var cn = _db.OpenConnection();
        // All rows are loaded into a dictionary first, so each property below is a lookup rather
        // than a query; if a key appears twice, the later row wins.
        var vals = new Dictionary<string, string>();
        using (var cmd = cn.CreateCommand())
        {
            cmd.CommandText = "SELECT clave, valor FROM settings;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                vals[r.GetString(0)] = r.GetString(1);
        }

        // Any key missing from settings falls back to the value ShopInfo already holds, so a
        // partial table leaves the other fields at their defaults.
        string V(string k, string def) => vals.TryGetValue(k, out var x) ? x : def;

        ShopInfo.Nombre = V("shop.nombre", ShopInfo.Nombre);
        ShopInfo.Giro = V("shop.giro", ShopInfo.Giro);
        ShopInfo.Propietario = V("shop.propietario", ShopInfo.Propietario);
        ShopInfo.Rfc = V("shop.rfc", ShopInfo.Rfc);
        ShopInfo.Direccion = V("shop.direccion", ShopInfo.Direccion);
        ShopInfo.Ciudad = V("shop.ciudad", ShopInfo.Ciudad);
        ShopInfo.Telefono = V("shop.telefono", ShopInfo.Telefono);
        ShopInfo.Impresora = V("ticket.impresora", ShopInfo.Impresora);
        ShopInfo.LogoPath = V("ticket.logo", ShopInfo.LogoPath);
        ShopInfo.PieRecibo = V("ticket.pie", ShopInfo.PieRecibo);
        ShopInfo.Pagare = V("ticket.pagare", ShopInfo.Pagare);
        // A stored width that is not an integer is ignored and the current AnchoTicket stays; for
        // example, "80" sets 80, but "80mm" keeps the previous width.
        if (int.TryParse(V("ticket.ancho", ShopInfo.AnchoTicket.ToString()), out var ancho))
            ShopInfo.AnchoTicket = ancho;
        // Same fallback as the width, written as one expression: if parsing fails, the current
        // DiasEntrega is assigned back to itself.
        ShopInfo.DiasEntrega = int.TryParse(V("renta.dias_entrega",
            ShopInfo.DiasEntrega.ToString()), out var dias) ? dias : ShopInfo.DiasEntrega;
        // Flags count as true only for the exact text "1". Each flag has its own default when the
        // key is missing: the cash-drawer flags default to off, while codigo_barras, separadores,
        // resguardo and firma default to on.
        ShopInfo.TieneCajon = V("caja.tiene_cajon", "0") == "1";
        ShopInfo.AbrirCajon = V("caja.abrir_cajon", "0") == "1";
        ShopInfo.TextoDirecto = V("ticket.texto_directo", "0") == "1";
        ShopInfo.ImprimirCodigoBarras = V("ticket.codigo_barras", "1") == "1";
        ShopInfo.ImprimirHorario = V("ticket.horario_on", "0") == "1";
        ShopInfo.Horario = V("ticket.horario", ShopInfo.Horario);
        ShopInfo.Separadores = V("ticket.separadores", "1") == "1";
        ShopInfo.Resguardo = V("ticket.resguardo", "1") == "1";
        ShopInfo.Firma = V("ticket.firma", "1") == "1";
        // The store counts as configured only if a shop.nombre row exists, whatever its value; an
        // empty name still counts.
        ShopInfo.Configurado = vals.ContainsKey("shop.nombre");
    }

    /// <summary>Guarda los datos de la tienda en settings y actualiza ShopInfo.</summary>
    public void GuardarShopInfo()
    {
        // Writes every field in one SetMany batch, using the same keys and "1"/"0" encoding that
        // CargarShopInfo reads, so a save followed by a load returns the same values.
        SetMany(new Dictionary<string, string>
        {
            ["shop.nombre"] = ShopInfo.Nombre,
            ["shop.giro"] = ShopInfo.Giro,
            ["shop.propietario"] = ShopInfo.Propietario,
            ["shop.rfc"] = ShopInfo.Rfc,
            ["shop.direccion"] = ShopInfo.Direccion,
            ["shop.ciudad"] = ShopInfo.Ciudad,
            ["shop.telefono"] = ShopInfo.Telefono,
            ["ticket.impresora"] = ShopInfo.Impresora,
            ["ticket.logo"] = ShopInfo.LogoPath,
            ["ticket.pie"] = ShopInfo.PieRecibo,
            ["ticket.pagare"] = ShopInfo.Pagare,
            ["ticket.ancho"] = ShopInfo.AnchoTicket.ToString(),
            ["renta.dias_entrega"] = ShopInfo.DiasEntrega.ToString(),
            ["caja.tiene_cajon"] = ShopInfo.TieneCajon ? "1" : "0",
            ["caja.abrir_cajon"] = ShopInfo.AbrirCajon ? "1" : "0",
            ["ticket.texto_directo"] = ShopInfo.TextoDirecto ? "1" : "0",
            ["ticket.codigo_barras"] = ShopInfo.ImprimirCodigoBarras ? "1" : "0",
            ["ticket.horario_on"] = ShopInfo.ImprimirHorario ? "1" : "0",
            ["ticket.horario"] = ShopInfo.Horario,
            ["ticket.separadores"] = ShopInfo.Separadores ? "1" : "0",
            ["ticket.resguardo"] = ShopInfo.Resguardo ? "1" : "0",
            ["ticket.firma"] = ShopInfo.Firma ? "1" : "0",
        });
        // Set only after SetMany returns, so an exception during the save leaves Configurado
        // unchanged.
        ShopInfo.Configurado = true;
    }
}
