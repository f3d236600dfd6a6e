/*
 * Declares the crypt32 entry points and native structures used to decode a message and read the
 * certificates and names inside it. A decode opens a handle with CryptMsgOpenToDecode, feeds data
 * with CryptMsgUpdate (fFinal set on the last chunk), reads values with CryptMsgGetParam, and then
 * closes the same handle with CryptMsgClose. A context from CertCreateCertificateContext is
 * released with CertFreeCertificateContext. Every import records the last error, which
 * GetLastError reads back.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Allabex.Cryptography
{
    /// <summary>
    /// CryptoAPI (crypt32) calls used to decode messages and certificates.
    /// </summary>
    internal static class CApi
    {
        private const string Crypt32 = "crypt32";

        /// <summary>
        /// Values passed to CryptMsgOpenToDecode and CryptMsgGetParam. CMSG_CERT_COUNT_PARAM yields
        /// a count, and CMSG_CERT_PARAM takes an index from 0 to that count minus 1.
        /// </summary>
        public const uint CMSG_SIGNED = 2;
        public const uint CMSG_TYPE_PARAM = 1;
        public const uint CMSG_CERT_COUNT_PARAM = 11;
        public const uint CMSG_CERT_PARAM = 12;
        public const uint CERT_X500_NAME_STR = 3;
        /// <summary>
        /// A flag that can be ORed into the CertNameToStr string type, such as CERT_X500_NAME_STR,
        /// to reverse the order of the name's parts.
        /// </summary>
        public const uint CERT_NAME_STR_REVERSE_FLAG = 0x02000000;

        /// <summary>
        /// These structures are read field by field in native order, so a field must not be
        /// reordered, removed or retyped.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPTOAPI_BLOB
        {
            public uint cbData;
            /// <summary>
            /// Points to cbData bytes owned by the native side. Inside a CERT_INFO taken from a
            /// context, it stays valid only until that context is freed.
            /// </summary>
            public IntPtr pbData;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_BIT_BLOB
        {
            public uint cbData;
            public IntPtr pbData;
            /// <summary>
            /// The number of bits of the last data byte that are not part of the value.
            /// </summary>
            public uint cUnusedBits;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_ALGORITHM_IDENTIFIER
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pszObjId;
            public CRYPTOAPI_BLOB Parameters;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CERT_PUBLIC_KEY_INFO
        {
            public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
            public CRYPT_BIT_BLOB PublicKey;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CERT_INFO
        {
            public uint dwVersion;
            public CRYPTOAPI_BLOB SerialNumber;
            public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
            public CRYPTOAPI_BLOB Issuer;
            public FILETIME NotBefore;
            public FILETIME NotAfter;
            public CRYPTOAPI_BLOB Subject;
            public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
            public CRYPT_BIT_BLOB IssuerUniqueId;
            public CRYPT_BIT_BLOB SubjectUniqueId;
            public uint cExtension;
            public IntPtr rgExtension;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CERT_CONTEXT
        {
            public uint dwCertEncodingType;
            public IntPtr pbCertEncoded;
            public uint cbCertEncoded;
            /// <summary>
            /// Points to this context's CERT_INFO, which can be read with Marshal.PtrToStructure.
            /// </summary>
            public IntPtr pCertInfo;
            public IntPtr hCertStore;
        }

        [DllImport(Crypt32, SetLastError = true)]
        public static extern IntPtr CryptMsgOpenToDecode(uint dwMsgEncodingType, uint dwFlags, uint dwMsgType,
            IntPtr hCryptProv, IntPtr pRecipientInfo, IntPtr pStreamInfo);

        [DllImport(Crypt32, SetLastError = true)]
        public static extern bool CryptMsgUpdate(IntPtr hCryptMsg, byte[] pbData, uint cbData, bool fFinal);

        /// <summary>
        /// Reads numeric parameters, such as the message type or the certificate count, into a
        /// uint; pcbData holds the buffer size, 4 bytes.
        /// </summary>
        [DllImport(Crypt32, SetLastError = true)]
        public static extern bool CryptMsgGetParam(IntPtr hCryptMsg, uint dwParamType, uint dwIndex,
            out uint pvData, ref uint pcbData);

        /// <summary>
        /// With a null array, this call only writes the needed byte count into pcbData.
        /// </summary>
        [DllImport(Crypt32, SetLastError = true)]
        public static extern bool CryptMsgGetParam(IntPtr hCryptMsg, uint dwParamType, uint dwIndex,
            byte[] pvData, ref uint pcbData);

        [DllImport(Crypt32, SetLastError = true)]
        public static extern bool CryptMsgClose(IntPtr hCryptMsg);

        [DllImport(Crypt32, SetLastError = true)]
        public static extern IntPtr CertCreateCertificateContext(uint dwCertEncodingType, byte[] pbCertEncoded,
            uint cbCertEncoded);

        [DllImport(Crypt32, SetLastError = true)]
        public static extern bool CertFreeCertificateContext(IntPtr pCertContext);

        /// <summary>
        /// Returns the length in characters including the terminating null; with a null buffer and
        /// csz of 0, it returns the length needed.
        /// </summary>
        [DllImport(Crypt32, EntryPoint = "CertNameToStrW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint CertNameToStr(uint dwCertEncodingType, ref CRYPTOAPI_BLOB pName, uint dwStrType,
            StringBuilder psz, uint csz);

        /// <summary>
        /// The error code the last of the calls above left.
        /// </summary>
        public static int GetLastError()
        {
            // Call this right after the failing call and before any other import that records the
            // last error on the same thread, or the code is replaced.
            return Marshal.GetLastWin32Error();
        }
    }
}
