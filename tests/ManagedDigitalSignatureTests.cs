/*
 * xUnit tests that drive ManagedDigitalSignature against a certificate store and packages built on
 * disk, checking the integer codes its methods return and the state its instance keeps between
 * calls. A class fixture builds the store once per test class. Each test makes its own package and
 * feeds the certificate choice through Console.SetIn, since off Windows the selection prompt reads
 * the console.
 */
namespace DesignReview.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Packaging;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using Xunit;

    // A throw-away CurrentUser "My" store holding a self-signed certificate made here; while it lacks
    // its private key the certificate cannot be chosen, which is recorded before the key goes in.
    public class TestCertificateStore
    {
        /// <summary>
        /// The Guid in "N" form is 32 hex digits, so each fixture gets its own folder, which also
        /// holds the generated key files and the test packages.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "designreview-" + Guid.NewGuid().ToString("N"));
        public int NoPrivateKeyResult;

        public TestCertificateStore()
        {
            // This is set before any store is opened so that Mono's CurrentUser store lives under
            // this folder and not under the user's real configuration.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
            // Mono's store drops some keys (a private exponent with a leading zero byte): then make another.
            do
            {
                if (Directory.Exists(Folder))
                {
                    Directory.Delete(Folder, true);
                }
                Directory.CreateDirectory(Folder);
                Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 3650 -subj /CN=Test_Signer");
                Run("openssl", "x509 -in c.pem -outform der -out c.cer");
                // The export password "test" must match the -p test given to certmgr -importKey
                // below.
                Run("openssl", "pkcs12 -export -inkey k.pem -in c.pem -out c.pfx -passout pass:test -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
                Run("certmgr", "-add -c My c.cer");
                // This call has to come between adding the bare certificate and importing its key;
                // the test that selects certificates expects it to be -3.
                NoPrivateKeyResult = new ManagedDigitalSignature().SelectSigningCertificate(IntPtr.Zero);
                Run("certmgr", "-importKey -c -p test My c.pfx");
            }
            while (!HasPrivateKeyInStore());
        }

        /// <summary>
        /// The retry loop stops only once at least one certificate in the store reports
        /// HasPrivateKey.
        /// </summary>
        private static bool HasPrivateKeyInStore()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            bool found = store.Certificates.Cast<X509Certificate2>().Any(certificate => certificate.HasPrivateKey);
            store.Close();
            return found;
        }

        private void Run(string program, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments) { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                // Standard output is drained before WaitForExit, so a full output pipe cannot
                // block the child process.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A nonzero exit code fails the fixture, and the message carries the command line
                // and the child's standard error.
                Assert.True(process.ExitCode == 0, program + " " + arguments + ": " + process.StandardError.ReadToEnd());
            }
        }
    }

    public class ManagedDigitalSignatureTests : IClassFixture<TestCertificateStore>
    {
        private readonly TestCertificateStore store;

        public ManagedDigitalSignatureTests(TestCertificateStore store)
        {
            this.store = store;
        }

        private string MakePackage()
        {
            string file = Path.Combine(store.Folder, Guid.NewGuid().ToString("N") + ".dwfx");
            using (Package package = Package.Open(file, FileMode.Create))
            {
                foreach (string name in new[] { "/a.xml", "/b.xml" })
                {
                    PackagePart part = package.CreatePart(new Uri(name, UriKind.Relative), "text/xml");
                    using (StreamWriter writer = new StreamWriter(part.GetStream()))
                    {
                        // For "/a.xml", Substring(1, 1) is "a", so the parts hold "<a/>" and
                        // "<b/>".
                        writer.Write("<" + name.Substring(1, 1) + "/>");
                    }
                }
            }
            return file;
        }

        /// <summary>
        /// The instance is returned so that tests can check the state it keeps after signing.
        /// </summary>
        private static ManagedDigitalSignature SignedWith(string file, string choice, bool resign, int expected)
        {
            // An empty string makes ReadLine return null, so the choice fails to parse and the
            // selection comes back empty.
            Console.SetIn(new StringReader(choice));
            ManagedDigitalSignature signature = new ManagedDigitalSignature();
            Assert.Equal(expected, signature.SignPackage(file, IntPtr.Zero, resign));
            return signature;
        }

        [Fact]
        public void SelectSigningCertificateTakesOnlyCertificatesWithPrivateKey()
        {
            Assert.Equal(-3, store.NoPrivateKeyResult);
            Console.SetIn(new StringReader("\n"));
            // An empty line does not parse, so the selection is empty and the expected result is
            // -1; "1" picks the only listed certificate.
            Assert.Equal(-1, new ManagedDigitalSignature().SelectSigningCertificate(IntPtr.Zero));
            Console.SetIn(new StringReader("1\n"));
            Assert.Equal(0, new ManagedDigitalSignature().SelectSigningCertificate(IntPtr.Zero));
        }

        [Fact]
        public void SignedPackageValidatesAndResignReplacesSignature()
        {
            string file = MakePackage();
            ManagedDigitalSignature signature = SignedWith(file, "1\n", false, 0);
            Assert.Equal(0, signature.ValidatePackageSignature(file));
            Assert.True(signature.HasValidSignature());

            // No new answer is queued here, so the test expects the instance to reuse its earlier
            // choice when re-signing.
            Assert.Equal(0, signature.SignPackage(file, IntPtr.Zero, true));
            using (Package package = Package.Open(file, FileMode.Open, FileAccess.Read))
            {
                // Exactly one part may have a content type containing "digital-signature", so
                // re-signing must replace the signature, not add another.
                Assert.Single(package.GetParts(), part => part.ContentType.Contains("digital-signature"));
            }
            Assert.Equal(0, signature.GetCertificate(file));
            Assert.True(signature.HasValidSignature());
        }

        [Fact]
        public void CancelledSelectionLeavesPackageUnsigned()
        {
            string file = MakePackage();
            ManagedDigitalSignature signature = SignedWith(file, "", false, -1);
            // The tests expect -8 for a package without a signature, and -4 for c.pem, which is
            // not a package at all.
            Assert.Equal(-8, signature.ValidatePackageSignature(file));
            Assert.Equal(-4, signature.ValidatePackageSignature(Path.Combine(store.Folder, "c.pem")));
        }

        [Fact]
        public void ChangedPartFailsValidation()
        {
            string file = MakePackage();
            ManagedDigitalSignature signature = SignedWith(file, "1\n", false, 0);
            // GetStream(FileMode.Create) truncates /b.xml, so the signed part really changes.
            using (Package package = Package.Open(file, FileMode.Open))
            using (StreamWriter writer = new StreamWriter(package.GetPart(new Uri("/b.xml", UriKind.Relative)).GetStream(FileMode.Create)))
            {
                writer.Write("<changed/>");
            }
            // Validation still returns 0 on a tampered package; only HasValidSignature reports the
            // failure.
            Assert.Equal(0, signature.ValidatePackageSignature(file));
            Assert.False(signature.HasValidSignature());
            Assert.Equal(-7, signature.GetCertificate(file));
            Assert.False(signature.HasValidSignature());

            // Without resign and with no new answer queued, the test expects the broken signature
            // to stay, so validation still fails.
            Assert.Equal(0, signature.SignPackage(file, IntPtr.Zero, false));
            Assert.Equal(0, signature.ValidatePackageSignature(file));
            Assert.False(signature.HasValidSignature());
        }

        [Fact]
        public void CertificateOfSignedPackageIsReadAndShown()
        {
            string file = MakePackage();
            ManagedDigitalSignature signature = SignedWith(file, "1\n", false, 0);
            // Before GetCertificate there is no certificate to show, and the test expects -4.
            Assert.Equal(-4, signature.DisplayCertificate(IntPtr.Zero));
            Assert.Equal(0, signature.GetCertificate(file));
            Assert.True(signature.HasValidCertificate());
            Assert.Equal(1, signature.GetCertificateStatus());
            Assert.Equal(0, signature.DisplayCertificate(IntPtr.Zero));
            Assert.Equal(0, signature.DisplayPackageCertificate(file, IntPtr.Zero));
            // For a fresh unsigned package, DisplayPackageCertificate is expected to give -3,
            // while GetCertificate gives -8.
            Assert.Equal(-3, signature.DisplayPackageCertificate(MakePackage(), IntPtr.Zero));
            // A failed GetCertificate also clears what HasValidCertificate reports.
            Assert.Equal(-8, signature.GetCertificate(MakePackage()));
            Assert.False(signature.HasValidCertificate());
        }
    }
}
