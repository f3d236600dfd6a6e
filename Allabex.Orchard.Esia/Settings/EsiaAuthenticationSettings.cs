/*
 * Stored Esia authentication settings, edited by the settings display driver and by the recipe
 * step.
 */
using Microsoft.AspNetCore.Http;

namespace Allabex.Orchard.Esia.Settings;

public class EsiaAuthenticationSettings
{
    public string Mnemonic { get; set; }
    public string CertificateThumbprint { get; set; }
    public string Scope { get; set; }
    public bool TestMode { get; set; }
    public PathString CallbackPath { get; set; }
}
