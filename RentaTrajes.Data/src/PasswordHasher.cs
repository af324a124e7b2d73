using System.Security.Cryptography;

namespace RentaTrajes.Data;

/// <summary>
/// Hash de contraseñas con PBKDF2 (SHA-256) y sal aleatoria. Se guarda como "sal:hash" en Base64.
/// </summary>
public static class PasswordHasher
{
    private const int Iteraciones = 100_000;
    private const int LargoSal = 16;
    private const int LargoHash = 32;

    public static string Hash(string password)
    {
        byte[] sal = RandomNumberGenerator.GetBytes(LargoSal);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, sal, Iteraciones, HashAlgorithmName.SHA256, LargoHash);
        return Convert.ToBase64String(sal) + ":" + Convert.ToBase64String(hash);
    }

    public static bool Verify(string password, string hash)
    {
        var partes = (hash ?? "").Split(':');
        if (partes.Length != 2) return false;
        try
        {
            byte[] sal = Convert.FromBase64String(partes[0]);
            byte[] esperado = Convert.FromBase64String(partes[1]);
            byte[] calculado = Rfc2898DeriveBytes.Pbkdf2(password, sal, Iteraciones, HashAlgorithmName.SHA256, esperado.Length);
            // Comparacion en tiempo fijo: no revela cuantos bytes coinciden.
            return CryptographicOperations.FixedTimeEquals(calculado, esperado);
        }
        catch (FormatException) { return false; }
    }
}
