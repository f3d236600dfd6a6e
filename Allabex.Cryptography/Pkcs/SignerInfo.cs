/*
 * Decodes an encoded message through CryptoAPI, accepts it only if it is a signed message, and
 * reads the subject names of the certificates it carries. The constructor decodes the whole buffer
 * into a message handle kept for the object's lifetime. GetCertSubjects queries that handle, and
 * Dispose closes it.
 */
using System;
using Allabex.Cryptography.Utils;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Allabex.Cryptography.Pkcs
{
    /// <summary>
    ///     Содержит данные о подписавшем (signerInfo)
    /// </summary>
    public class SignerInfo : IDisposable
    {
        private IntPtr _cryptMsgHandle = IntPtr.Zero;

        /// <summary>
        /// Throws on null input; a decode failure or a non-signed message throws here, leaving no
        /// handle open.
        /// </summary>
        public SignerInfo(byte[] encodedMessage)
        {
            if (encodedMessage == null)
                throw new ArgumentNullException("encodedMessage");

            _cryptMsgHandle = OpenToDecode(encodedMessage);
        }

        private static IntPtr OpenToDecode(byte[] encoded)
        {
            // A zero handle means opening failed, reported through the last error code.
            var msgHandle = CApi.CryptMsgOpenToDecode(65537, 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);

            if (msgHandle == IntPtr.Zero) throw new CryptographicException(CApi.GetLastError());

            try
            {
                // The whole buffer goes in one update with the final flag set, so decoding is
                // complete before the type is read.
                if (!CApi.CryptMsgUpdate(msgHandle, encoded, (uint)encoded.Length, true))
                    throw new CryptographicException(CApi.GetLastError());

                uint type = PkcsUtils.GetMessageType(msgHandle);

                // A non-signed message fails with CRYPT_E_INVALID_MSG_TYPE; a refused message's
                // handle is closed before the exception leaves.
                if (CApi.CMSG_SIGNED != type) throw new CryptographicException(unchecked((int)0x80091004)); // CRYPT_E_INVALID_MSG_TYPE
            }
            catch
            {
                CApi.CryptMsgClose(msgHandle);
                throw;
            }


            // The open handle now belongs to the constructor, which stores it for Dispose to
            // close.
            return msgHandle;
        }

        public ICollection<string> GetCertSubjects()
        {
            uint certCount = 0;
            // dwCount starts as the size of a uint, the buffer the count is written into.
            var dwCount = (uint)Marshal.SizeOf(typeof(uint));

            if (!CApi.CryptMsgGetParam(_cryptMsgHandle, CApi.CMSG_CERT_COUNT_PARAM, 0, out certCount, ref dwCount))
                throw new CryptographicException(CApi.GetLastError());

            // A message without certificates yields an empty list, never null.
            if (certCount < 1) return new List<string>();

            var ret = new List<string>();

            for (uint i = 0; i < certCount; i++)
            {
                uint dataSize = 0;
                byte[] data = new byte[] { };

                // Certificate i is fetched as an encoded blob; a zero size skips that index
                // instead of failing.
                PkcsUtils.GetParam(_cryptMsgHandle, CApi.CMSG_CERT_PARAM, i, out data, out dataSize);

                if (dataSize < 1) continue;

                var certBlobHandle = CApi.CertCreateCertificateContext(65537, data, dataSize);

                if (certBlobHandle == IntPtr.Zero) throw new CryptographicException(CApi.GetLastError());

                try
                {
                    // Marshals the context, then follows its info pointer to reach the subject
                    // name blob.
                    var cert =
                        (CApi.CERT_CONTEXT)Marshal.PtrToStructure(certBlobHandle, typeof(CApi.CERT_CONTEXT));

                    var certInfo =
                        (CApi.CERT_INFO)Marshal.PtrToStructure(cert.pCertInfo, typeof(CApi.CERT_INFO));

                    // The reverse flag emits the X.500 name components in reversed order.
                    string subject = PkcsUtils.CertNameDecode(certInfo.Subject,
                        CApi.CERT_X500_NAME_STR | CApi.CERT_NAME_STR_REVERSE_FLAG);
                    ret.Add(subject);
                }
                finally
                {
                    // Each context is freed even if decoding throws; the subject string is already
                    // copied into the list.
                    CApi.CertFreeCertificateContext(certBlobHandle);
                }
            }

            return ret;
        }

        private static void CheckErr(int err)
        {
            if (unchecked((int)0x80091004) == err) // CRYPT_E_INVALID_MSG_TYPE
                throw new CryptographicException(err);
        }

        #region IDisposable Support

        /// <summary>
        /// Zeroing the field makes repeated Dispose calls skip the close.
        /// </summary>
        public void Dispose()
        {
            if (_cryptMsgHandle != IntPtr.Zero) CApi.CryptMsgClose(_cryptMsgHandle);
            _cryptMsgHandle = IntPtr.Zero;
        }

        #endregion
    }
}
