/*
 * Cryptographic exception reporting, via a localized resource string, that a key is not a
 * CspAsymmetricAlgorithm.
 */
using System.Security.Cryptography;
using static Allabex.Cryptography.Base.Resources;

namespace Allabex.Cryptography.Exceptions
{
    public class KeyIsNotACspAsymmetricAlgorithmException : CryptographicException
    {
        public override string Message => KeyIsNotACspAsymmetricAlgorithm;
    }
}
