/*
 * Settings form model whose validation attributes decide ModelState in the settings driver's
 * UpdateAsync. Mnemonic and CertificateThumbprint must be non-empty.
 */
using System.ComponentModel.DataAnnotations;

namespace Allabex.Orchard.Esia.ViewModels;

public class EsiaAuthenticationSettingsViewModel
{
    [Required(AllowEmptyStrings = false, ErrorMessage = "Mnemonic is required")]
    public string Mnemonic { get; set; }

    [Required(AllowEmptyStrings = false, ErrorMessage = "Certificate thumbprint is required")]
    public string CertificateThumbprint { get; set; }

    public string Scope { get; set; }

    /// <summary>
    /// The whole value must match, and null or empty passes. It needs '/' followed by at least two
    /// more allowed characters. For example "/ab" is valid and "/a" is not.
    /// </summary>
    [RegularExpression("\\/[-A-Za-z0-9+&@#\\/%?=~_|!:,.;]+[-A-Za-z0-9+&@#\\/%=~_|]", ErrorMessage = "Invalid path")]
    public string CallbackUrl { get; set; }

    public bool TestMode { get; set; }
}
