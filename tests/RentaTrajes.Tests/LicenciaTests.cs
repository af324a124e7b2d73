/*
 * Exercises the licensing pieces together. Crypto makes key pairs, signs bytes and verifies
 * signatures. LicenseToken turns plan, expiry and machine fingerprint into a dashed text code and
 * back. Licencia ties a folder and a trial length to trial start, activation and validation, each
 * giving a LicenseState.
 */
using Valsarix.Licensing;

namespace RentaTrajes.Tests;

public class LicenciaTests
{
    [Fact]
    public void Crypto_FirmaYVerifica_UnByteCambiadoSeRechaza()
    {
        var (priv, pub) = Crypto.GenerarLlaves();
        var datos = "prueba"u8.ToArray();
        var firma = Crypto.Firmar(priv, datos);
        Assert.True(Crypto.Verificar(pub, datos, firma));
        // Flipping all bits of one byte must make the same signature fail.
        datos[0] ^= 0xFF;
        Assert.False(Crypto.Verificar(pub, datos, firma));
    }

    [Fact]
    public void Token_CodificaYDecodifica_ConservaDatosYFirma()
    {
        var (priv, pub) = Crypto.GenerarLlaves();
        var t = new LicenseToken { Plan = LicensePlan.Suscripción, Vigencia = new DateOnly(2027, 3, 31), Fingerprint = [1, 2, 3, 4, 5, 6, 7, 8] };
        string codigo = t.Encode(Crypto.Firmar(priv, t.BuildPayload()));
        // The code is groups of five characters from A–Z and 2–7 joined by dashes, and the last
        // group may be shorter.
        Assert.Matches("^[A-Z2-7]{5}(-[A-Z2-7]{1,5})+$", codigo);

        // Lower-case input still decodes, and plan, expiry, fingerprint and the signed payload all
        // come back intact.
        var d = LicenseToken.Decode(codigo.ToLowerInvariant())!.Value;
        Assert.Equal((LicensePlan.Suscripción, new DateOnly(2027, 3, 31)), (d.Token.Plan, d.Token.Vigencia!.Value));
        Assert.Equal(t.Fingerprint, d.Token.Fingerprint);
        Assert.True(Crypto.Verificar(pub, d.Payload, d.Firma));
        // A shortened code, or one starting with a character outside that alphabet, decodes to
        // null instead of throwing.
        Assert.Null(LicenseToken.Decode(codigo[..^6]));
        Assert.Null(LicenseToken.Decode("1" + codigo));
    }

    [Fact]
    public void Licencia_SinNada_Prueba_YPruebaVencida()
    {
        // The second argument shows up in the trial message, and with 0 a newly started trial is
        // already Expired.
        var lic = Licencia.Crear(TestDb.Carpeta(), 15);
        Assert.Equal(LicenseState.NoLicense, lic.Validar().State);
        var r = lic.IniciarPrueba();
        Assert.Equal(LicenseState.Trial, r.State);
        Assert.Contains("15", r.Mensaje);
        Assert.Equal(LicenseState.Trial, lic.Validar().State);

        Assert.Equal(LicenseState.Expired, Licencia.Crear(TestDb.Carpeta(), 0).IniciarPrueba().State);
    }

    [Fact]
    public void Activar_BasuraOFirmaAjena_EsInvalida_YNoGuardaNada()
    {
        string dir = TestDb.Carpeta();
        var lic = Licencia.Crear(dir, 15);
        Assert.Equal(LicenseState.Invalid, lic.Activar("ABCDE-12345").State);

        // A token that carries this machine's fingerprint but is signed with a freshly made key is
        // Invalid. A rejected activation leaves the folder with no files.
        var (ajena, _) = Crypto.GenerarLlaves();
        var t = new LicenseToken { Plan = LicensePlan.Vitalicia, Fingerprint = MachineId.Fingerprint() };
        var r = lic.Activar(t.Encode(Crypto.Firmar(ajena, t.BuildPayload())));
        Assert.Equal(LicenseState.Invalid, r.State);
        Assert.Empty(Directory.GetFiles(dir));
        Assert.Equal(LicenseState.NoLicense, lic.Validar().State);
    }

    [Fact]
    public void MachineId_MismaHuellaDosVeces()
    {
        Assert.Equal(8, MachineId.Fingerprint().Length);
        Assert.Equal(MachineId.Fingerprint(), MachineId.Fingerprint());
        // Eight fingerprint bytes give sixteen hex digits, shown as four groups of four.
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", Licencia.Crear(TestDb.Carpeta(), 1).CodigoDeMaquina());
    }
}
