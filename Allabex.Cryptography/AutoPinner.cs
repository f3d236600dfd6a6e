/*
 * Pins an object through a pinned GCHandle so its address can be passed to native code as an
 * IntPtr; the pin lasts until Dispose frees the handle.
 */
using System;
using System.Runtime.InteropServices;

namespace Allabex.Cryptography
{
    internal class AutoPinner : IDisposable
    {
        private GCHandle _pinnedArray;
        public AutoPinner(object obj)
        {
            _pinnedArray = GCHandle.Alloc(obj, GCHandleType.Pinned);
        }

        public static implicit operator IntPtr(AutoPinner ap)
        {
            return ap._pinnedArray.AddrOfPinnedObject();
        }

        public void Dispose()
        {
            _pinnedArray.Free();
        }
    }
}
