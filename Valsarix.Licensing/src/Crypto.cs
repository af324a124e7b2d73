/*
 * Wraps BouncyCastle's Ed25519 to create a key pair, sign bytes with the private key and check a
 * signature with the public key. Each call builds a new signer, so no state is shared between
 * calls.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Valsarix.Licensing;

/// <summary>Firmas Ed25519: llaves de 32 bytes, firmas de 64.</summary>
public static class Crypto
{
    public static (byte[] privada, byte[] publica) GenerarLlaves()
    {
        var privada = new Ed25519PrivateKeyParameters(new SecureRandom());
        return (privada.GetEncoded(), privada.GeneratePublicKey().GetEncoded());
    }

    public static byte[] Firmar(byte[] privada, byte[] datos)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(privada));
        signer.BlockUpdate(datos, 0, datos.Length);
        return signer.GenerateSignature();
    }

    public static bool Verificar(byte[] publica, byte[] datos, byte[] firma)
    {
        var signer = new Ed25519Signer();
        signer.Init(false, new Ed25519PublicKeyParameters(publica));
        signer.BlockUpdate(datos, 0, datos.Length);
        // A signature that does not match the data and key gives false rather than an exception.
        return signer.VerifySignature(firma);
    }
}
