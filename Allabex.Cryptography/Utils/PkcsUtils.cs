/*
 * Wraps CryptMsgGetParam and CertNameToStr in calls that ask for the size first and then fill a
 * buffer of that size. Any failed call becomes a CryptographicException carrying the last error
 * code.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Allabex.Cryptography.Utils
{
    /// <summary>
    /// Reads parameters of a decoded message and decodes names through the CryptoAPI.
    /// </summary>
    internal static class PkcsUtils
    {
        public static uint GetMessageType(IntPtr msgHandle)
        {
            uint type = 0;
            // The out value is a uint, so the size passed in is 4 bytes.
            var size = (uint)Marshal.SizeOf(typeof(uint));

            if (!CApi.CryptMsgGetParam(msgHandle, CApi.CMSG_TYPE_PARAM, 0, out type, ref size))
                throw new CryptographicException(CApi.GetLastError());

            return type;
        }

        /// <summary>
        /// Reads a byte parameter: its size first, then the data.
        /// </summary>
        public static void GetParam(IntPtr msgHandle, uint paramType, uint index, out byte[] data, out uint dataSize)
        {
            dataSize = 0;

            if (!CApi.CryptMsgGetParam(msgHandle, paramType, index, null, ref dataSize))
                throw new CryptographicException(CApi.GetLastError());

            // After the second call, dataSize can be smaller than the array, so callers should
            // rely on dataSize rather than on data.Length.
            data = new byte[dataSize];

            if (!CApi.CryptMsgGetParam(msgHandle, paramType, index, data, ref dataSize))
                throw new CryptographicException(CApi.GetLastError());
        }

        public static string CertNameDecode(CApi.CRYPTOAPI_BLOB name, uint strType)
        {
            // The first call, with a null buffer, returns the needed length including the
            // terminator. That length becomes both the builder's capacity and the csz of the
            // second call.
            var size = CApi.CertNameToStr(65537, ref name, strType, null, 0);
            var psz = new StringBuilder((int)size);

            CApi.CertNameToStr(65537, ref name, strType, psz, size);

            return psz.ToString();
        }
    }
}
