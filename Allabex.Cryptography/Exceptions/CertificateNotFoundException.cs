/*
 * Cryptographic exception for a failed certificate search that keeps the find type and search
 * criteria and formats both into a localized message.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using static Allabex.Cryptography.Base.Resources;

namespace Allabex.Cryptography.Exceptions
{
    public class CertificateNotFoundException : CryptographicException
    {
        private readonly X509FindType _findType;
        private readonly string _clause;

        public CertificateNotFoundException(X509FindType findType, string clause)
        {
            _findType = findType;
            _clause = clause;
        }

        public override string Message
        {
            get
            {
                var findTypes = CertificateFindTypes.Split(',');

                // The find type's numeric value indexes the comma-separated names list, so the
                // list order must match the enum values; FindByThumbprint (0) picks the first
                // name.
                return string.Format(CertificateNotFound, findTypes[(int)_findType], _clause);
            }
        }
    }
}
