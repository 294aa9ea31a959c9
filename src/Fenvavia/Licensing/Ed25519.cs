/*
 * Ed25519 signature check for the licence codes, handed on to BouncyCastle.
 */
namespace Fenvavia.Licensing
{
    static class Ed25519
    {
        public static bool Verify(byte[] sig, byte[] msg, byte[] publicKey)
        {
            return Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(sig, 0, publicKey, 0, msg, 0, msg.Length);
        }
    }
}
