/*
 * Settings contract holding an enabled flag, address, debug mode, install path and provider
 * modification.
 */
namespace Allabex.Cryptography.Configuration
{
    public interface ILavandaServiceConfig
    {
        bool Enabled { get; set; }
        string Address { get; set; }

        bool DebugMode { get; set; }
        string InstallPath { get; set; }
        CryptoModuleMod Mod { get; set; }
    }
}
