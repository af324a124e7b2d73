using System.Globalization;

namespace Valsarix.Licensing;

/// <summary>Resultado de validar o activar: estado, mensaje para el usuario y el token leido.</summary>
public sealed record LicenseResult(LicenseState State, string Mensaje, LicenseToken? Info = null);

/// <summary>
/// Licencia del programa en una carpeta: el codigo activado y el inicio de la prueba. Los codigos se
/// verifican con la llave publica de abajo; nada la reemplaza.
/// </summary>
public sealed class Licencia
{
    /// <summary>
    /// Llave publica Ed25519 que verifica los codigos de activacion. La del fabricante no esta
    /// disponible: esta es la mitad publica de un par generado una vez, cuya mitad privada se desecho.
    /// </summary>
    private const string LlavePublica = "bjjtJyWAm39kk+pAg2CrvdRyp508bVkVmEWEVzYh8Bw=";

    private readonly string _codigoPath;
    private readonly string _pruebaPath;
    private readonly int _dias;

    private Licencia(string path, int dias)
    {
        _codigoPath = Path.Combine(path, "licencia.txt");
        _pruebaPath = Path.Combine(path, "prueba.txt");
        _dias = dias;
    }

    /// <param name="path">Carpeta del codigo guardado y del inicio de la prueba.</param>
    /// <param name="dias">Dias que dura la prueba.</param>
    public static Licencia Crear(string path, int dias)
    {
        Directory.CreateDirectory(path);
        return new Licencia(path, dias);
    }

    public string CodigoDeMaquina() => MachineId.GetDisplayCode();

    public LicenseResult Validar()
    {
        if (File.Exists(_codigoPath)) return Comprobar(File.ReadAllText(_codigoPath));
        if (!File.Exists(_pruebaPath)) return new(LicenseState.NoLicense, "Sin licencia.");

        var hoy = DateOnly.FromDateTime(DateTime.Today);
        bool leida = DateOnly.TryParseExact(File.ReadAllText(_pruebaPath).Trim(), "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var inicio);
        int quedan = leida ? _dias - (hoy.DayNumber - inicio.DayNumber) : 0;
        // Un inicio en el futuro (reloj movido) no alarga la prueba.
        return quedan > 0 && quedan <= _dias
            ? new(LicenseState.Trial, $"Prueba: quedan {quedan} día(s).")
            : new(LicenseState.Expired, "La prueba terminó. Captura una licencia para seguir.");
    }

    /// <summary>Registra el inicio de la prueba la primera vez y valida.</summary>
    public LicenseResult IniciarPrueba()
    {
        if (!File.Exists(_pruebaPath))
            File.WriteAllText(_pruebaPath, DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        return Validar();
    }

    /// <summary>Comprueba el codigo y, si es valido, lo guarda.</summary>
    public LicenseResult Activar(string codigo)
    {
        var r = Comprobar(codigo);
        if (r.State == LicenseState.Valid) File.WriteAllText(_codigoPath, codigo.Trim());
        return r;
    }

    private static LicenseResult Comprobar(string codigo)
    {
        if (LicenseToken.Decode(codigo) is not { } d
            || !Crypto.Verificar(Convert.FromBase64String(LlavePublica), d.Payload, d.Firma))
            return new(LicenseState.Invalid, "El código de licencia no es válido.");
        var t = d.Token;
        if (!t.Fingerprint.SequenceEqual(MachineId.Fingerprint()))
            return new(LicenseState.FingerprintMismatch, "El código es de otra computadora.", t);
        if (t.Plan == LicensePlan.Suscripción && !(t.Vigencia >= DateOnly.FromDateTime(DateTime.Today)))
            return new(LicenseState.Expired, $"La suscripción venció el {t.Vigencia:dd/MM/yyyy}.", t);
        return t.Plan == LicensePlan.Vitalicia
            ? new(LicenseState.Valid, "Licencia vitalicia activa.", t)
            : new(LicenseState.Valid, $"Suscripción activa hasta el {t.Vigencia:dd/MM/yyyy}.", t);
    }
}
