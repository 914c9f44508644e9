using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace ModbusScanner
{
    /// <summary>
    /// .NET Framework 4.8 has no RSA.ImportSubjectPublicKeyInfo; this reads the DER
    /// SubjectPublicKeyInfo with BouncyCastle and loads its modulus and exponent.
    /// </summary>
    internal static class RsaKeyImport
    {
        public static void ImportSubjectPublicKeyInfo(this RSA rsa, byte[] source, out int bytesRead)
        {
            var key = (RsaKeyParameters)PublicKeyFactory.CreateKey(source);
            rsa.ImportParameters(DotNetUtilities.ToRSAParameters(key));
            bytesRead = source.Length;
        }
    }
}
