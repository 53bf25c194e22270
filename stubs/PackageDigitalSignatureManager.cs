// Stand-in for WindowsBase's PackageDigitalSignatureManager and PackageDigitalSignature, which throw
// NotImplementedException under Mono. Compiled into the library off Windows only, with the members
// that ManagedDigitalSignature calls. A signature is one part of the package holding the signer's
// certificate, a SHA-256 digest of each signed part and an RSA signature over those digests.
namespace System.IO.Packaging
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Xml.Linq;

    public class PackageDigitalSignatureManager
    {
        private const string SignatureContentType = "application/vnd.openxmlformats-package.digital-signature-xmlsignature";
        private readonly Package package;

        public PackageDigitalSignatureManager(Package package)
        {
            this.package = package;
        }

        public bool IsSigned
        {
            get { return SignatureParts().Any(); }
        }

        public ReadOnlyCollection<PackageDigitalSignature> Signatures
        {
            get { return SignatureParts().Select(part => new PackageDigitalSignature(package, part)).ToList().AsReadOnly(); }
        }

        public static X509ChainStatusFlags VerifyCertificate(X509Certificate certificate)
        {
            X509Chain chain = new X509Chain();
            chain.Build(new X509Certificate2(certificate));
            return chain.ChainStatus.Aggregate(X509ChainStatusFlags.NoError, (flags, status) => flags | status.Status);
        }

        public void RemoveAllSignatures()
        {
            foreach (PackagePart part in SignatureParts())
            {
                package.DeletePart(part.Uri);
            }
        }

        /// <summary>
        /// This stub writes one part in its own XML layout, without the XML-DSig markup, origin
        /// part and relationships that WindowsBase writes, so neither can read the other's
        /// signatures.
        /// </summary>
        public void Sign(IEnumerable<Uri> parts, X509Certificate certificate)
        {
            X509Certificate2 signer = new X509Certificate2(certificate);
            XElement signature = new XElement("Signature", new XElement("Certificate", Convert.ToBase64String(signer.RawData)));
            foreach (Uri uri in parts)
            {
                signature.Add(new XElement("Part", new XAttribute("Uri", uri), new XAttribute("Digest", PackageDigitalSignature.Digest(package.GetPart(uri)))));
            }
            byte[] value = signer.GetRSAPrivateKey().SignData(PackageDigitalSignature.SignedData(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            signature.Add(new XElement("SignatureValue", Convert.ToBase64String(value)));
            Uri partUri = PackUriHelper.CreatePartUri(new Uri("/package/services/digital-signature/xml-signature/" + Guid.NewGuid().ToString("N") + ".psdsxs", UriKind.Relative));
            using (Stream stream = package.CreatePart(partUri, SignatureContentType).GetStream(FileMode.Create))
            {
                signature.Save(stream);
            }
        }

        /// <summary>
        /// Signatures are found here by content type alone, whereas WindowsBase reaches them
        /// through the signature origin part's relationships.
        /// </summary>
        private List<PackagePart> SignatureParts()
        {
            return package.GetParts().Where(part => part.ContentType == SignatureContentType).ToList();
        }
    }

    public class PackageDigitalSignature
    {
        private readonly Package package;
        private readonly XElement signature;

        internal PackageDigitalSignature(Package package, PackagePart part)
        {
            this.package = package;
            using (Stream stream = part.GetStream(FileMode.Open, FileAccess.Read))
            {
                signature = XElement.Load(stream);
            }
        }

        public X509Certificate Signer
        {
            get { return new X509Certificate2(Convert.FromBase64String((string)signature.Element("Certificate"))); }
        }

        public ReadOnlyCollection<Uri> SignedParts
        {
            get { return signature.Elements("Part").Select(part => new Uri((string)part.Attribute("Uri"), UriKind.Relative)).ToList().AsReadOnly(); }
        }

        public VerifyResult Verify()
        {
            foreach (XElement part in signature.Elements("Part"))
            {
                Uri uri = new Uri((string)part.Attribute("Uri"), UriKind.Relative);
                if (!package.PartExists(uri))
                {
                    return VerifyResult.ReferenceNotFound;
                }
                if (Digest(package.GetPart(uri)) != (string)part.Attribute("Digest"))
                {
                    return VerifyResult.InvalidSignature;
                }
            }
            byte[] value = Convert.FromBase64String((string)signature.Element("SignatureValue"));
            bool valid = ((X509Certificate2)Signer).GetRSAPublicKey().VerifyData(SignedData(signature), value, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return valid ? VerifyResult.Success : VerifyResult.InvalidSignature;
        }

        internal static string Digest(PackagePart part)
        {
            using (Stream stream = part.GetStream(FileMode.Open, FileAccess.Read))
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(stream));
            }
        }

        internal static byte[] SignedData(XElement signature)
        {
            StringBuilder data = new StringBuilder((string)signature.Element("Certificate"));
            foreach (XElement part in signature.Elements("Part"))
            {
                data.Append('\n').Append((string)part.Attribute("Uri")).Append(' ').Append((string)part.Attribute("Digest"));
            }
            return Encoding.UTF8.GetBytes(data.ToString());
        }
    }
}
