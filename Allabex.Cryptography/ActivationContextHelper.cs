/*
 * Runs code inside a Windows activation context built from a manifest resource embedded in this
 * assembly. The first instance constructed with enable set creates the context once for the whole
 * process under a type lock, and keeps its handle in static fields. Each instance then activates
 * that context and keeps the returned cookie. Disposing through IDisposable deactivates the
 * cookie; the finalizer does not.
 */
using CApi;
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Allabex.Cryptography
{
    [SuppressUnmanagedCodeSecurity]
    internal class ActivationContextHelper : IDisposable
    {
        /// <summary>
        /// Cookie returned by ActivateActCtx; zero means there is nothing to deactivate.
        /// </summary>
        private IntPtr _cookie;
        private static IntPtr _hActCtx;
        private static ACTCTX _activationContext;
        private static bool _contextCreationSucceeded;

        private struct ACTCTX
        {
            public int cbSize;
            public uint dwFlags;
            public string lpSource;
            public ushort wProcessorArchitecture;
            public ushort wLangId;
            public string lpAssemblyDirectory;
            public string lpResourceName;
            public string lpApplicationName;
        }

        #region Import calls to unmanaged code
        [DllImport("Kernel32.dll", EntryPoint = "CreateActCtx")]
        private static extern IntPtr CreateActCtx(ref ACTCTX actctx);

        [DllImport("Kernel32.dll", EntryPoint = "ActivateActCtx")]
        private static extern bool ActivateActCtx(IntPtr hActCtx, out IntPtr lpCookie);

        [DllImport("kernel32.dll", EntryPoint = "DeactivateActCtx")]
        private static extern bool DeactivateActCtx(int dwFlags, IntPtr lpCookie);
        #endregion

        #region Public methods
        /// <summary>
        /// With enable false, or when the context cannot be created or activated, the instance does
        /// nothing and still disposes without error.
        /// </summary>
        public ActivationContextHelper(bool enable)
        {
            if (!PlatformUtils.IsWindows)
                throw new PlatformNotSupportedException();

            _cookie = IntPtr.Zero;

            if (!enable)
                return;

            if (!EnsureActivateContextCreated())
                return;

            if (!ActivateActCtx(_hActCtx, out _cookie))
            {
                _cookie = IntPtr.Zero;
            }
        }

        ~ActivationContextHelper()
        {
            Dispose(false);
        }

        void IDisposable.Dispose()
        {
            Dispose(true);
        }
        #endregion

        #region Non - public methods
        private const int ACTCTX_FLAG_RESOURCE_NAME_VALID = 0x008;
        private const int ACTCTX_FLAG_ASSEMBLY_DIRECTORY_VALID = 0x004;

        private void Dispose(bool disposing)
        {
            // The finalizer passes false and skips deactivation; a zero cookie means the instance
            // was disabled, failed, or was already disposed.
            if ((_cookie.Equals(IntPtr.Zero)) || (!disposing))
                return;

            if (DeactivateActCtx(0, _cookie))
                _cookie = IntPtr.Zero;
        }

        private bool EnsureActivateContextCreated()
        {
            lock (typeof(ActivationContextHelper))
            {
                string manifestFile;
                // An 8-byte pointer means a 64-bit process, so the manifest resource named "amd64"
                // is chosen; otherwise "x86" is used.
                string sPlatform = (Marshal.SizeOf(typeof(IntPtr)) == 8) ? "amd64" : "x86";

                if (!_contextCreationSucceeded)
                {
                    // The manifest is read from this assembly's own file on disk.
                    manifestFile = GetType().Assembly.Location;

                    _activationContext = new ACTCTX
                    {
                        cbSize = Marshal.SizeOf(typeof(ACTCTX)),
                        dwFlags = ACTCTX_FLAG_RESOURCE_NAME_VALID,
                        lpSource = manifestFile,
                        lpResourceName = sPlatform
                    };

                    _hActCtx = CreateActCtx(ref _activationContext);
                    // CreateActCtx returns -1 (INVALID_HANDLE_VALUE) on failure; the flag then
                    // stays false, so a later constructor tries creation again.
                    _contextCreationSucceeded = (_hActCtx != new IntPtr(-1));
                }

                return _contextCreationSucceeded;
            }
        }
        #endregion
    }
}
