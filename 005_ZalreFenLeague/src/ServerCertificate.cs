using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.IO;

namespace ZalreFen.League
{
    /// <summary>
    /// The HTTPS/WebSocket server's certificate: each install makes its own self-signed one, with
    /// a new key, at its first start and keeps it in the user's ZalreFen folder.
    /// </summary>
    internal static class ServerCertificate
    {
        internal static System.Security.Cryptography.X509Certificates.X509Certificate2 Load()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalreFen", "League.pfx");
            if (!File.Exists(path))
            {
                SecureRandom random = new SecureRandom();
                RsaKeyPairGenerator keys = new RsaKeyPairGenerator();
                keys.Init(new KeyGenerationParameters(random, 2048));
                AsymmetricCipherKeyPair pair = keys.GenerateKeyPair();
                X509Name name = new X509Name("CN=localhost");
                X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
                generator.SetSerialNumber(new BigInteger(64, random));
                generator.SetIssuerDN(name);
                generator.SetSubjectDN(name);
                generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
                generator.SetNotAfter(DateTime.UtcNow.AddYears(10));
                generator.SetPublicKey(pair.Public);
                X509Certificate cert = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private, random));
                Pkcs12Store store = new Pkcs12StoreBuilder().Build();
                store.SetKeyEntry("League", new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(cert) });
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream file = File.Create(path))
                {
                    store.Save(file, new char[0], random);
                }
            }
            return new System.Security.Cryptography.X509Certificates.X509Certificate2(File.ReadAllBytes(path));
        }
    }
}
