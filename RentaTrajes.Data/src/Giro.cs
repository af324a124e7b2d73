namespace RentaTrajes.Data;

/// <summary>
/// Giro del negocio: "trajes", "vestidos" o "ambos". Sale de settings, que se siembra
/// la primera vez desde giro.txt (que escribe el instalador) o, a falta de eso, trajes.
/// </summary>
public static class Giro
{
    /// <summary>Clave en settings bajo la que se persiste el giro.</summary>
    public const string Clave = "negocio.giro";

    /// <summary>Catalogo inicial para el giro de trajes.</summary>
    public static readonly (string Nombre, decimal Precio)[] SemillaTrajes =
    {
        ("TRAJE COMPLETO", 600m), ("SACO", 350m), ("PANTALON", 200m),
        ("CHALECO", 150m), ("CAMISA", 120m), ("CORBATA", 80m), ("ZAPATOS", 150m),
    };

    /// <summary>
    /// Starter catalog for the vestidos giro. "ambos" uses both lists.
    /// </summary>
    public static readonly (string Nombre, decimal Precio)[] SemillaVestidos =
    {
        ("VESTIDO LARGO", 800m), ("VESTIDO CORTO", 500m), ("VESTIDO DE GALA", 1000m),
        ("VESTIDO XV AÑOS", 1200m), ("CHAL", 100m), ("ACCESORIOS", 100m),
    };

    /// <summary>"trajes", "vestidos" o "ambos". Lo que este en settings gana.</summary>
    public static string Actual(Database db)
    {
        var v = new ConfigRepository(db).Get(Clave);
        // A missing or empty value counts as trajes.
        return string.IsNullOrEmpty(v) ? "trajes" : v;
    }

    /// <summary>
    /// Primera vez que corre esta base: toma el giro del instalador (giro.txt) o trajes,
    /// siembra el catalogo solo si esta vacio y, en vestidos, el tema de vestidos.
    /// Llamar despues de Initialize(), que es donde nace la tabla settings.
    /// </summary>
    public static string AplicarPrimeraVez(Database db)
    {
        var cfg = new ConfigRepository(db);
        var yaHay = cfg.Get(Clave);
        // Once a giro is stored, nothing here runs again and the installer file is ignored.
        if (!string.IsNullOrEmpty(yaHay)) return yaHay;

        var giro = LeerArchivoInstalador(db) ?? "trajes";
        cfg.Set(Clave, giro);
        // The vestidos theme is set only if no theme was chosen yet.
        if (giro == "vestidos" && string.IsNullOrEmpty(cfg.Get("apariencia.tema")))
            cfg.Set("apariencia.tema", "vestidos");
        Sembrar(db, giro);
        return giro;
    }

    private static string? LeerArchivoInstalador(Database db)
    {
        try
        {
            // giro.txt vive junto a datos.db.
            var ruta = Path.Combine(Path.GetDirectoryName(db.DbPath)!, "giro.txt");
            if (!File.Exists(ruta)) return null;
            var g = File.ReadAllText(ruta).Trim().ToLowerInvariant();
            // Any other content, or a read error, falls back to trajes in the caller.
            return g is "trajes" or "vestidos" or "ambos" ? g : null;
        }
        catch { return null; }
    }

    private static void Sembrar(Database db, string giro)
    {
        var repo = new CatalogoRepository(db);
        // Seeds only an empty catalog, counting inactive items as well, so existing prices are
        // never duplicated.
        if (repo.Listar(false).Count > 0) return;
        var semilla = giro switch
        {
            "vestidos" => SemillaVestidos,
            "ambos" => SemillaTrajes.Concat(SemillaVestidos),
            _ => SemillaTrajes,
        };
        foreach (var (nombre, precio) in semilla) repo.Add(nombre, precio);
    }
}
