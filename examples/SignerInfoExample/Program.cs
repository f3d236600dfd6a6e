// Prints the subject of each certificate in a signed PKCS#7/CMS message (DER), for example one made
// with `openssl cms -sign ... -outform DER`.
using System;
using System.IO;
using Allabex.Cryptography.Pkcs;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: SignerInfoExample <signed file, DER>");
    return 1;
}

using (var signerInfo = new SignerInfo(File.ReadAllBytes(args[0])))
{
    foreach (var subject in signerInfo.GetCertSubjects())
        Console.WriteLine(subject);
}

return 0;
