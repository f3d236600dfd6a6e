namespace Allabex.Orchard.Esia.Services;

public interface IEsiaSignService
{
    /// <summary>
    /// Signs the text with the certificate named in the settings: a detached PKCS#7 signature, base64url.
    /// </summary>
    string Sign(string text);
}
