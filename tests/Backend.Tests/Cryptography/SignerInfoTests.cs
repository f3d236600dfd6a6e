/*
 * Tests the Allabex SignerInfo wrapper over CMS signed messages, and the library's exception
 * messages. Messages are built on the fly: SelfSigned makes a short-lived ECDSA P-256 certificate,
 * and Sign wraps the bytes 1, 2, 3 in a SignedCms with one signature per certificate, choosing
 * whether each signer's certificate is embedded.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Allabex.Cryptography.Exceptions;
using SignerInfo = Allabex.Cryptography.Pkcs.SignerInfo;
using Xunit;

namespace Backend.Tests.Cryptography
{
    public class SignerInfoTests
    {
        /// <summary>
        /// Valid from a day before to a day after creation, so the certificate is current whenever
        /// the test runs.
        /// </summary>
        private static X509Certificate2 SelfSigned(string subject) =>
            new CertificateRequest(subject, ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));

        private static byte[] Sign(X509IncludeOption include, params X509Certificate2[] signers)
        {
            var cms = new SignedCms(new ContentInfo(new byte[] { 1, 2, 3 }));
            foreach (var cert in signers)
                cms.ComputeSignature(new CmsSigner(cert) { IncludeOption = include });
            return cms.Encode();
        }

        [Fact]
        public void GetCertSubjects_GivesTheSubjectOfEachCertificate()
        {
            // The subjects hold Cyrillic text and a quoted comma, so they must come back exactly
            // as issued; the result is sorted ordinally because no order is assumed.
            var message = Sign(X509IncludeOption.EndCertOnly,
                SelfSigned("CN=Иванов Иван, O=Рога и копыта, C=RU"), SelfSigned("CN=Second, OU=\"IT, Ops\", C=RU"));

            using (var info = new SignerInfo(message))
                Assert.Equal(new[] { "CN=Second, OU=\"IT, Ops\", C=RU", "CN=Иванов Иван, O=Рога и копыта, C=RU" },
                    info.GetCertSubjects().OrderBy(s => s, StringComparer.Ordinal));
        }

        [Fact]
        public void GetCertSubjects_OfMessageWithoutCertificates_IsEmpty()
        {
            // X509IncludeOption.None embeds no certificate, so even a signed message yields no
            // subjects.
            using (var info = new SignerInfo(Sign(X509IncludeOption.None, SelfSigned("CN=Signer"))))
                Assert.Empty(info.GetCertSubjects());
        }

        [Fact]
        public void Constructor_RefusesNullNotSignedAndUndecodableMessages()
        {
            var recipient = new CertificateRequest("CN=Recipient", RSA.Create(2048), HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
            // An RSA recipient makes a well-formed CMS message that is enveloped rather than
            // signed.
            var enveloped = new EnvelopedCms(new ContentInfo(new byte[] { 1 }));
            enveloped.Encrypt(new CmsRecipient(recipient));

            Assert.Throws<ArgumentNullException>(() => new SignerInfo(null));
            // The enveloped message must fail with this exact HResult, while arbitrary bytes may
            // fail with any CryptographicException.
            Assert.Equal(unchecked((int)0x80091004),
                Assert.Throws<CryptographicException>(() => new SignerInfo(enveloped.Encode())).HResult);
            Assert.Throws<CryptographicException>(() => new SignerInfo(new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public void Exceptions_TakeTheirMessagesFromResources()
        {
            // Each message is a resource format filled with the find type's enum name and the
            // criteria.
            Assert.Equal("Certificate not found [FindType:FindByThumbprint; FindCriteria: ab12]",
                new CertificateNotFoundException(X509FindType.FindByThumbprint, "ab12").Message);
            Assert.Equal("Certificate not found [FindType:FindBySubjectKeyIdentifier; FindCriteria: 01]",
                new CertificateNotFoundException(X509FindType.FindBySubjectKeyIdentifier, "01").Message);
            Assert.Equal("Certificate has no private key", new CertificateHaveNoPrivateKeyException().Message);
            Assert.Equal("Key is not a CspAsymmetricAlgorithm", new KeyIsNotACspAsymmetricAlgorithmException().Message);
            // Only the start is checked, so the resource may go on after that text.
            Assert.StartsWith("This method doesn't supports StreamMode!", new NotSupportedInStreamModeException().Message);
        }
    }
}
