/*
 * Produces the ESIA client secret: a detached CMS signature over the UTF-8 text, made with the
 * certificate whose thumbprint the settings hold, encoded as base64url. The settings and the
 * certificate store are read anew on every call.
 */
using System.Buffers.Text;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using Allabex.Cryptography.Exceptions;

namespace Allabex.Orchard.Esia.Services;

/// <summary>
/// Signs with the certificate whose thumbprint the settings hold, taken from the current user's
/// personal store.
/// </summary>
public class EsiaSignService : IEsiaSignService
{
    private readonly IEsiaAuthenticationService _esiaAuthenticationService;

    public EsiaSignService(IEsiaAuthenticationService esiaAuthenticationService)
    {
        _esiaAuthenticationService = esiaAuthenticationService;
    }

    public string Sign(string text)
    {
        var thumbprint = _esiaAuthenticationService.LoadSettingsAsync().GetAwaiter().GetResult().CertificateThumbprint;

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        // Passing false also matches expired or untrusted certificates; when several match, the
        // first one is used.
        var certificates = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
        if (certificates.Count == 0)
        {
            throw new CertificateNotFoundException(X509FindType.FindByThumbprint, thumbprint);
        }

        var certificate = certificates[0];
        if (!certificate.HasPrivateKey)
        {
            throw new CertificateHaveNoPrivateKeyException();
        }

        // The true flag makes the signature detached, so the encoded output holds only the
        // signature and not the text.
        var signedCms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(text)), true);
        signedCms.ComputeSignature(new CmsSigner(certificate));
        // Base64url uses URL-safe characters and no padding.
        return Base64Url.EncodeToString(signedCms.Encode());
    }
}
