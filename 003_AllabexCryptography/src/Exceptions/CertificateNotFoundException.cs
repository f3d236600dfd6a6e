using System.Security.Cryptography;
using static System.Security.Cryptography.X509Certificates.X509FindType;
using static Allabex.Cryptography.Base.Resources;

namespace Allabex.Cryptography.Exceptions
{
    public class CertificateNotFoundException : CryptographicException
    {
        private readonly System.Security.Cryptography.X509Certificates.X509FindType _findType;
        private readonly string _clause;

        public CertificateNotFoundException(System.Security.Cryptography.X509Certificates.X509FindType findType, string clause)
        {
            _findType = findType;
            _clause = clause;
        }

        public override string Message
        {
            get
            {
                // The list order must match the X509FindType numbering, since the enum value is
                // used as the index.
                var findTypes = CertificateFindTypes.Split(',');

                // A find type beyond the list throws IndexOutOfRangeException while the message is
                // built.
                return string.Format(CertificateNotFound, findTypes[(int)_findType], _clause);
            }
        }
    }
}
