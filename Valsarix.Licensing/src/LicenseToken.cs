using System.Buffers.Binary;
using System.Text;

namespace Valsarix.Licensing;

public enum LicensePlan { Vitalicia, Suscripción }

public enum LicenseState { NoLicense, Trial, Valid, Invalid, FingerprintMismatch, Expired }

/// <summary>
/// Lo que dice una licencia: plan, ultimo dia de la suscripcion y la huella de la computadora.
/// El codigo de activacion es el payload seguido de la firma, en Base32 en grupos de 5.
/// </summary>
public sealed class LicenseToken
{
    private const byte Version = 1;
    private const int LargoPayload = 14;
    private const int LargoFirma = 64;
    private const string Alfabeto = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public LicensePlan Plan { get; set; }
    /// <summary>Ultimo dia de una suscripcion.</summary>
    public DateOnly? Vigencia { get; set; }
    public byte[] Fingerprint { get; set; } = new byte[8];

    /// <summary>Los bytes que se firman: version, plan, vigencia (numero de dia, -1 sin ella) y huella.</summary>
    public byte[] BuildPayload()
    {
        var p = new byte[LargoPayload];
        p[0] = Version;
        p[1] = (byte)Plan;
        BinaryPrimitives.WriteInt32BigEndian(p.AsSpan(2), Vigencia?.DayNumber ?? -1);
        Fingerprint.AsSpan(0, 8).CopyTo(p.AsSpan(6));
        return p;
    }

    public string Encode(byte[] firma)
    {
        var bytes = BuildPayload().Concat(firma).ToArray();
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in bytes)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5) { sb.Append(Alfabeto[(buffer >> (bits - 5)) & 31]); bits -= 5; }
        }
        if (bits > 0) sb.Append(Alfabeto[(buffer << (5 - bits)) & 31]);
        return string.Join("-", sb.ToString().Chunk(5).Select(c => new string(c)));
    }

    /// <summary>El token, su payload y su firma; null si el texto no es un codigo bien formado.</summary>
    internal static (LicenseToken Token, byte[] Payload, byte[] Firma)? Decode(string codigo)
    {
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var ch in (codigo ?? "").ToUpperInvariant())
        {
            if (ch is '-' or ' ' or '\r' or '\n' or '\t') continue;
            int v = Alfabeto.IndexOf(ch);
            if (v < 0) return null;
            buffer = (buffer << 5) | v;
            bits += 5;
            if (bits >= 8) { bytes.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
        }
        if (bytes.Count != LargoPayload + LargoFirma) return null;
        var payload = bytes.Take(LargoPayload).ToArray();
        if (payload[0] != Version || !Enum.IsDefined((LicensePlan)payload[1])) return null;
        int dia = BinaryPrimitives.ReadInt32BigEndian(payload.AsSpan(2));
        if (dia < -1 || dia > DateOnly.MaxValue.DayNumber) return null;
        var token = new LicenseToken
        {
            Plan = (LicensePlan)payload[1],
            Vigencia = dia < 0 ? null : DateOnly.FromDayNumber(dia),
            Fingerprint = payload[6..],
        };
        return (token, payload, bytes.Skip(LargoPayload).ToArray());
    }
}
