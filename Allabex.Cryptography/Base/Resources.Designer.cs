namespace Allabex.Cryptography.Base {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и пр.
    /// </summary>
    // Этот класс был автоматически создан при помощи StronglyTypedResourceBuilder
    // посредством такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Возврат кэшированного экземпляра ResourceManager, использованного этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Allabex.Cryptography.Base.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсам с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        /// <summary>
        ///   {&quot;Cannot read data of input Stream: &quot;}
        /// </summary>
        internal static string CannotReadInputStream {
            get {
                return ResourceManager.GetString("CannotReadInputStream", resourceCulture);
            }
        }
        
        /// <summary>
        ///   {&quot;Cannot sign message. It was already encrypted&quot;}
        /// </summary>
        internal static string CannotSignAfterEncrypt {
            get {
                return ResourceManager.GetString("CannotSignAfterEncrypt", resourceCulture);
            }
        }

        /// <summary>
        ///   {&quot;Cannot write data to Output Stream: &quot;}
        /// </summary>
        internal static string CannotWriteOutStream {
            get {
                return ResourceManager.GetString("CannotWriteOutStream", resourceCulture);
            }
        }

        /// <summary>
        ///   {&quot;FindByThumbprint,FindBySubjectName,FindBySubjectDistinguishedName,FindByIssuerName,FindByIssuerDistinguishedName,FindBySerialNumber,FindByTimeValid,FindByTimeNotYetValid,FindByTimeExpired,FindByTemplateName,FindByApplicationPolicy,FindByCertificatePolicy,FindByExtension,FindByKeyUsage,FindBySubjectKeyIdentifier,FindByAuthorityKeyIdentifier&quot;}
        /// </summary>
        internal static string CertificateFindTypes {
            get {
                return ResourceManager.GetString("CertificateFindTypes", resourceCulture);
            }
        }

        /// <summary>
        ///   {&quot;Certificate has no private key&quot;}
        /// </summary>
        internal static string CertificateHaveNoPrivateKey {
            get {
                return ResourceManager.GetString("CertificateHaveNoPrivateKey", resourceCulture);
            }
        }

        /// <summary>
        ///   {&quot;Certificate not found [FindType:{0}; FindCriteria: {1}]&quot;}
        /// </summary>
        internal static string CertificateNotFound {
            get {
                return ResourceManager.GetString("CertificateNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   {&quot;Certificate is not set&quot;}
        /// </summary>
        internal static string CertificateNotSet {
            get {
                return ResourceManager.GetString("CertificateNotSet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   {&quot;Error in decryption process: &quot;}
        /// </summary>
        internal static string DecryptionException {
            get {
                return ResourceManager.GetString("DecryptionException", resourceCulture);
            }
        }

        /// <summary>
        ///   {&quot;Wrong recoprient certificate&quot;}
        /// </summary>
        internal static string DecryptionExceptionWrongRecipient {
            get {
                return ResourceManager.GetString("DecryptionExceptionWrongRecipient", resourceCulture);
            }
        }

        /// <summary>
        ///   {&quot;Key is not a CspAsymmetricAlgorithm&quot;}
        /// </summary>
        internal static string KeyIsNotACspAsymmetricAlgorithm {
            get {
                return ResourceManager.GetString("KeyIsNotACspAsymmetricAlgorithm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   {&quot;This method doesn&apos;t supports StreamMode! Use &quot;)&quot;Encrypt(Stream inStream, Stream outStream)&quot;|&quot;Decrypt(Stream inStream, Stream outStream)&quot; instead!&quot;}
        /// </summary>
        internal static string NotSupportedInStreamMode {
            get {
                return ResourceManager.GetString("NotSupportedInStreamMode", resourceCulture);
            }
        }

        /// <summary>
        ///   {&quot;Reciever certificate is not set&quot;}
        /// </summary>
        internal static string RecieverCertificateNotSet {
            get {
                return ResourceManager.GetString("RecieverCertificateNotSet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   {&quot;Sender certificate is not set&quot;}
        /// </summary>
        internal static string SenderCertificateNotSet {
            get {
                return ResourceManager.GetString("SenderCertificateNotSet", resourceCulture);
            }
        }
    }
}
