/*
 * Enumerates the cryptographic provider modifications: the Windows default at zero and two Linux
 * provider variants.
 */
using System.ComponentModel;

namespace Allabex.Cryptography.Configuration
{
    public enum CryptoModuleMod
    {
        [Description("По умолчанию (под windows)")]
        None = 0,
        [Description("Модификация для КриптоПро CSP (под linux)")]
        CryptoPro = 1,
        [Description("Модификация для VipNet CSP (под linux)")]
        VipNet = 2
    }
}
