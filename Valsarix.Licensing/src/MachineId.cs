using System.Security.Cryptography;
using System.Text;

namespace Valsarix.Licensing;

/// <summary>Huella de esta computadora: los primeros 8 bytes del SHA-256 de su nombre.</summary>
public static class MachineId
{
    public static byte[] Fingerprint()
        => SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant()))[..8];

    /// <summary>La huella en hexadecimal, en grupos de 4, para dictarla.</summary>
    public static string GetDisplayCode()
        => string.Join("-", Convert.ToHexString(Fingerprint()).Chunk(4).Select(c => new string(c)));
}
