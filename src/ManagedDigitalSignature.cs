/*
 * Signs and checks digital signatures on Open Packaging Conventions files with
 * System.IO.Packaging, and lets the user pick a signing certificate from the current user's
 * personal store. Each public method that opens a package closes it again before returning and
 * reports an int code. That code is 0 for success and negative for failures: -4 open or store
 * failure, -5 exception while working, -8 unsigned, -3 nothing found, -7 failed verification, -1
 * selection cancelled. Other results live in fields. GetCertificate fills packageCertificate,
 * certificateStatus and signatureValid, which DisplayCertificate and the accessors read.
 * SelectCertificate caches signingCertificate for SignAllParts to reuse.
 */
#pragma warning disable 1591

namespace DesignReview
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Packaging;
    using System.Security.Cryptography.X509Certificates;

    public partial class ManagedDigitalSignature
    {
        /// <summary>
        /// Maps each X509ChainStatusFlags value to a bit of this class's own status mask and to the
        /// text traced for it. The mask bits run 1, 2, 4 up to 2097152 in table order and do not
        /// follow the enum's own numeric values, so GetCertificateStatus reports codes in this
        /// layout; for example a chain that is Revoked and has an UntrustedRoot yields 16 | 1 = 17.
        /// </summary>
        private static readonly Tuple<X509ChainStatusFlags, int, string>[] ChainStatusBits =
        {
            Tuple.Create(X509ChainStatusFlags.UntrustedRoot, 1, "Untrusted root"),
            Tuple.Create(X509ChainStatusFlags.PartialChain, 2, "Partial chain"),
            Tuple.Create(X509ChainStatusFlags.NotTimeValid, 4, "NotTimeValid"),
            Tuple.Create(X509ChainStatusFlags.NotTimeNested, 8, "NotTimeNested"),
            Tuple.Create(X509ChainStatusFlags.Revoked, 16, "Revoked"),
            Tuple.Create(X509ChainStatusFlags.NotSignatureValid, 32, "NotSignatureValid"),
            Tuple.Create(X509ChainStatusFlags.NotValidForUsage, 64, "NotValidForUsage"),
            Tuple.Create(X509ChainStatusFlags.RevocationStatusUnknown, 128, "RevocationStatusUnknown"),
            Tuple.Create(X509ChainStatusFlags.Cyclic, 256, "Cyclic"),
            Tuple.Create(X509ChainStatusFlags.InvalidExtension, 512, "InvalidExtension"),
            Tuple.Create(X509ChainStatusFlags.InvalidPolicyConstraints, 1024, "InvalidPolicyConstraints"),
            Tuple.Create(X509ChainStatusFlags.InvalidBasicConstraints, 2048, "InvalidBasicConstraints"),
            Tuple.Create(X509ChainStatusFlags.InvalidNameConstraints, 4096, "InvalidNameConstraints"),
            Tuple.Create(X509ChainStatusFlags.HasNotSupportedNameConstraint, 8192, "HasNotSupportedNameConstraint"),
            Tuple.Create(X509ChainStatusFlags.HasNotDefinedNameConstraint, 16384, "HasNotDefinedNameConstraint"),
            Tuple.Create(X509ChainStatusFlags.HasNotPermittedNameConstraint, 32768, "HasNotPermittedNameConstraint"),
            Tuple.Create(X509ChainStatusFlags.HasExcludedNameConstraint, 65536, "HasExcludedNameConstraint"),
            Tuple.Create(X509ChainStatusFlags.CtlNotTimeValid, 131072, "CtlNotTimeValid"),
            Tuple.Create(X509ChainStatusFlags.CtlNotSignatureValid, 262144, "CtlNotSignatureValid"),
            Tuple.Create(X509ChainStatusFlags.CtlNotValidForUsage, 524288, "CtlNotValidForUsage"),
            Tuple.Create(X509ChainStatusFlags.OfflineRevocation, 1048576, "OfflineRevocation"),
            Tuple.Create(X509ChainStatusFlags.NoIssuanceChainPolicy, 2097152, "NoIssuanceChainPolicy"),
        };

        /// <summary>
        /// Prefix shared by the OPC signature content types (signature origin, signature XML and
        /// signature certificate parts); SignAllParts matches it with StartsWith so none of those
        /// parts is included in a new signature.
        /// </summary>
        private const string SignatureContentType = "application/vnd.openxmlformats-package.digital-signature";

        /// <summary>
        /// Signer certificate of the last signature examined by GetCertificate; null when the
        /// package is unsigned or the signer is not an X509Certificate2.
        /// </summary>
        private X509Certificate2 packageCertificate;
        /// <summary>
        /// Certificate chosen in SelectCertificate; once set, SignAllParts signs with it without
        /// prompting again.
        /// </summary>
        private X509Certificate2 signingCertificate;
        private string signerName;
        /// <summary>
        /// Title and message shown by the certificate selection dialog in SelectCertificate.
        /// </summary>
        private string selectionTitle;
        private string selectionMessage;
        /// <summary>
        /// 0 when the chain verified, -3 when there was no X509 signer, -7 after an exception in
        /// GetCertificate, otherwise the positive mask built by ProcessValidationErrorFlag.
        /// </summary>
        private int certificateStatus;
        /// <summary>
        /// Set by ValidatePackageSignature and GetCertificate; read through HasValidSignature.
        /// </summary>
        private bool signatureValid;

        /// <summary>
        /// Opens the file for read and write, signs it through SignAllParts and calls Flush only
        /// when that returned 0. The result is 0, -4 when the file cannot be opened, -5 when
        /// signing throws, or the selection error passed up from SignAllParts.
        /// </summary>
        public int SignPackage(string fileName, IntPtr parentHwnd, bool resign)
        {
            Package package = null;
            int result = 0;
            Trace.WriteLine("Opening Package");
            try
            {
                package = Package.Open(fileName, FileMode.Open);
            }
            catch (Exception ex)
            {
                if (package != null)
                {
                    Trace.WriteLine("Exception: closing package");
                    package.Close();
                }
                Trace.WriteLine("Exception: " + ex.Message);
                return -4;
            }

            try
            {
                Trace.WriteLine("Signing all parts of package");
                // Exceptions thrown while signing, including those from manager.Sign, land in the
                // catch below and become -5.
                result = SignAllParts(package, parentHwnd, resign);
                if (result == 0)
                {
                    package.Flush();
                }
            }
            catch (Exception)
            {
                Trace.WriteLine("Exception signing document!");
                package.Close();
                return -5;
            }

            Trace.WriteLine("Done, closing Package");
            package.Close();
            return result;
        }

        /// <summary>
        /// Opens read-only and verifies the signatures until the first failure. The return value is
        /// 0 whenever the check ran, whether or not the signatures verified, so the outcome has to
        /// be read afterwards through HasValidSignature. An unsigned package returns -8 and leaves
        /// signatureValid at whatever it held before.
        /// </summary>
        public int ValidatePackageSignature(string fileName)
        {
            Package package = null;
            try
            {
                Trace.WriteLine("ValidatePackageSignature, opening package");
                package = Package.Open(fileName, FileMode.Open, FileAccess.Read);
                if (package == null)
                {
                    return -4;
                }
            }
            catch (Exception)
            {
                return -4;
            }

            try
            {
                PackageDigitalSignatureManager manager = new PackageDigitalSignatureManager(package);
                Trace.WriteLine("Checking if signed");
                if (!manager.IsSigned)
                {
                    package.Close();
                    return -8;
                }

                Trace.WriteLine("Getting signature");
                ReadOnlyCollection<PackageDigitalSignature> signatures = manager.Signatures;
                if (signatures == null || signatures.Count == 0)
                {
                    package.Close();
                    return -8;
                }

                // signatureValid ends true only if every signature verified; the loop stops at the
                // first failure, leaving it false.
                foreach (PackageDigitalSignature signature in signatures)
                {
                    Trace.WriteLine("Verifying signature");
                    if (signature.Verify() != VerifyResult.Success)
                    {
                        Trace.WriteLine("Verify signature FAILED!");
                        signatureValid = false;
                        break;
                    }
                    else
                    {
                        signatureValid = true;
                    }
                }

                Trace.WriteLine("Validation done, closing package");
                package.Close();
                Trace.WriteLine("All OK, returning");
                return 0;
            }
            catch (Exception)
            {
                package.Close();
                Trace.WriteLine("Error");
                return -5;
            }
        }

        /// <summary>
        /// Shows the certificate cached by an earlier GetCertificate call, or returns -4 when none
        /// is cached.
        /// </summary>
        public int DisplayCertificate(IntPtr parentHwnd)
        {
            Trace.WriteLine("Displaying certificate");
            if (packageCertificate != null)
            {
                X509Certificate2UI.DisplayCertificate(packageCertificate, parentHwnd);
                return 0;
            }
            return -4;
        }

        /// <summary>
        /// Reads the package read-only, verifies its signatures and records the signer certificate,
        /// its chain status and the signature validity in fields. Returns 0 when processing
        /// finished and -7 when a signature failed to verify. An unsigned package gives -8 and
        /// clears packageCertificate and signatureValid. An empty signature list gives -3, an open
        /// failure -4 and an exception -5.
        /// </summary>
        public int GetCertificate(string fileName)
        {
            Package package = null;
            int result = 0;
            try
            {
                Trace.WriteLine("GetCertificate, opening package");
                package = Package.Open(fileName, FileMode.Open, FileAccess.Read);
                if (package == null)
                {
                    Trace.WriteLine("ZipPackage returned null");
                    return -4;
                }
            }
            catch (Exception ex)
            {
                if (package != null)
                {
                    Trace.WriteLine("ZipPackage exception: closing package");
                    package.Close();
                }
                Trace.WriteLine(string.Format("ZipPackage exception {0}", ex.Message));
                return -4;
            }

            try
            {
                // Counts every part, including relationship and signature parts, for the
                // comparison with the signed-part count below.
                int partCount = 0;
                foreach (PackagePart part in package.GetParts())
                {
                    partCount++;
                }

                PackageDigitalSignatureManager manager = new PackageDigitalSignatureManager(package);
                Trace.WriteLine("Checking if signed");
                if (!manager.IsSigned)
                {
                    package.Close();
                    signatureValid = false;
                    packageCertificate = null;
                    return -8;
                }

                Trace.WriteLine("Getting signature");
                ReadOnlyCollection<PackageDigitalSignature> signatures = manager.Signatures;
                if (signatures == null || signatures.Count == 0)
                {
                    package.Close();
                    return -3;
                }

                foreach (PackageDigitalSignature signature in signatures)
                {
                    Trace.WriteLine("Verifying signature");
                    if (signature.Verify() != VerifyResult.Success)
                    {
                        Trace.WriteLine("Verify signature FAILED!");
                        result = -7;
                        signatureValid = false;
                    }
                    else
                    {
                        signatureValid = true;
                    }

                    if (signatureValid)
                    {
                        int signedCount = signature.SignedParts.Count;
                        Trace.WriteLine("Checking part count: total=" + partCount);
                        Trace.WriteLine("Checking part count: signed=" + signedCount);
                        // A verified signature still counts as invalid when the package has more
                        // than five parts beyond those it signs. With 20 parts, 14 signed parts
                        // give 20 > 19 and fail, while 15 signed parts give 20 > 20, which is
                        // false, and pass.
                        if (partCount > signedCount + 5)
                        {
                            signatureValid = false;
                        }
                    }

                    Trace.WriteLine("Getting certificate");
                    // Overwritten on each pass, so after the loop it holds the signer of the last
                    // signature examined.
                    packageCertificate = signature.Signer as X509Certificate2;
                    if (packageCertificate != null)
                    {
                        signerName = packageCertificate.GetNameInfo(X509NameType.SimpleName, false);
                        Trace.WriteLine("Verifying certificate");
                        // Checks the certificate chain; any status other than NoError is turned
                        // into the packed mask stored in certificateStatus.
                        X509ChainStatusFlags status = PackageDigitalSignatureManager.VerifyCertificate(packageCertificate);
                        if (status != X509ChainStatusFlags.NoError)
                        {
                            Trace.WriteLine("Got Validation, ERROR, calling processValidationErrotFlag");
                            ProcessValidationErrorFlag(status);
                        }
                        else
                        {
                            Trace.WriteLine("Everything OK!");
                            certificateStatus = 0;
                        }
                    }
                    else
                    {
                        certificateStatus = -3;
                    }

                    // Stops at the first signature judged invalid, so its certificate and status
                    // are the ones kept.
                    if (!signatureValid)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                package.Close();
                Trace.WriteLine("Error getting signature/certificate: " + ex.Message);
                // An exception marks both the certificate status and the signature as bad, but
                // packageCertificate keeps whatever value it held.
                certificateStatus = -7;
                signatureValid = false;
                return -5;
            }

            Trace.WriteLine("Done, closing package");
            package.Close();
            Trace.WriteLine("Returning");
            return result;
        }

        /// <summary>
        /// Returns the status from the last GetCertificate call; the -8 unsigned path does not
        /// reset it.
        /// </summary>
        public int GetCertificateStatus()
        {
            return certificateStatus;
        }

        /// <summary>
        /// True whenever a signer certificate was found, even if its chain reported errors; those
        /// are reported by GetCertificateStatus.
        /// </summary>
        public bool HasValidCertificate()
        {
            return packageCertificate != null;
        }

        public bool HasValidSignature()
        {
            return signatureValid;
        }

        /// <summary>
        /// Unlike DisplayCertificate, it reads the signers from the file each time and shows one
        /// certificate dialog per signature. It leaves the cached fields untouched. Returns -3 when
        /// there are no signatures, -4 on open failure and -5 on an exception.
        /// </summary>
        public int DisplayPackageCertificate(string fileName, IntPtr parentHwnd)
        {
            Package package = null;
            try
            {
                Trace.WriteLine("DisplayPackageCertificate, opening package");
                package = Package.Open(fileName, FileMode.Open, FileAccess.Read);
                if (package == null)
                {
                    Trace.WriteLine("ZipPackage returned -1");
                    return -4;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("ZipPackage exception {0}", ex.Message));
                return -4;
            }

            try
            {
                PackageDigitalSignatureManager manager = new PackageDigitalSignatureManager(package);
                ReadOnlyCollection<PackageDigitalSignature> signatures = manager.Signatures;
                if (signatures == null || signatures.Count == 0)
                {
                    package.Close();
                    return -3;
                }

                Trace.WriteLine("Iterating signatures (should be only 1)");
                foreach (PackageDigitalSignature signature in signatures)
                {
                    Trace.WriteLine("Displaying certificate");
                    X509Certificate2 certificate = signature.Signer as X509Certificate2;
                    X509Certificate2UI.DisplayCertificate(certificate, parentHwnd);
                }

                Trace.WriteLine("Done, closing package");
                package.Close();
                Trace.WriteLine("Returning");
            }
            catch (Exception)
            {
                package.Close();
                Trace.WriteLine("Error");
                return -5;
            }
            return 0;
        }

        /// <summary>
        /// Lets the user pick a signing certificate from the current user's personal store,
        /// narrowed to certificates valid now that have a private key. The choice is cached in
        /// signingCertificate and returned with error 0. Otherwise null comes back with -4 when the
        /// store cannot be opened, -3 when no certificate survives a filter, -1 when the user
        /// selects nothing and -5 on an exception.
        /// </summary>
        public X509Certificate2 SelectCertificate(out int error, IntPtr parentHwnd)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                // OpenExistingOnly opens the store without creating it when missing; no write
                // access is requested.
                store.Open(OpenFlags.OpenExistingOnly);
            }
            catch (Exception)
            {
                Console.WriteLine("Could not open MY certificate store.");
                error = -4;
                return null;
            }

            try
            {
                X509Certificate2Collection certificates = store.Certificates;
                if (certificates == null || certificates.Count == 0)
                {
                    error = -3;
                    store.Close();
                    return null;
                }

                // The false argument keeps Find from also requiring chain validation, so only the
                // validity dates are tested against the current time.
                X509Certificate2Collection validCertificates = certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
                if (validCertificates == null || validCertificates.Count == 0)
                {
                    error = -3;
                    store.Close();
                    return null;
                }

                Trace.WriteLine("Checking certificates for private key");
                X509Certificate2Collection checkedCollection = new X509Certificate2Collection();
                foreach (X509Certificate2 candidate in validCertificates)
                {
                    // Signing needs the private key, so certificates without one are never
                    // offered.
                    if (candidate.HasPrivateKey)
                    {
                        Trace.WriteLine("Adding certificate to checkedCollection");
                        checkedCollection.Add(candidate);
                    }
                }

                if (checkedCollection.Count == 0)
                {
                    Trace.WriteLine("No valid checked certificates");
                    error = -3;
                    store.Close();
                    return null;
                }

                // SingleSelection limits the dialog to one choice, so only selected[0] is used.
                X509Certificate2Collection selected = X509Certificate2UI.SelectFromCollection(checkedCollection, selectionTitle, selectionMessage, X509SelectionFlag.SingleSelection, parentHwnd);
                if (selected == null || selected.Count == 0)
                {
                    error = -1;
                    store.Close();
                    return null;
                }

                Console.WriteLine("Number of certificates: {0}{1}", selected.Count, Environment.NewLine);
                X509Certificate2 certificate = selected[0];
                signingCertificate = certificate;
                store.Close();
                error = 0;
                return certificate;
            }
            catch (Exception)
            {
                store.Close();
                Trace.WriteLine("Error");
                error = -5;
                return null;
            }
        }

        /// <summary>
        /// Discards the returned certificate; the choice survives in signingCertificate for later
        /// SignPackage calls, and only the error code is returned.
        /// </summary>
        public int SelectSigningCertificate(IntPtr parentHwnd)
        {
            int error;
            SelectCertificate(out error, parentHwnd);
            return error;
        }

        /// <summary>
        /// Prompts for a certificate only when none is cached and returns the selection error on
        /// failure. With resign set, existing signatures are removed first. Every part except
        /// relationship parts and signature parts is then signed with the cached certificate, and
        /// exceptions are left to SignPackage.
        /// </summary>
        private int SignAllParts(Package package, IntPtr parentHwnd, bool resign)
        {
            if (signingCertificate == null)
            {
                int error;
                SelectCertificate(out error, parentHwnd);
                if (error != 0)
                {
                    return error;
                }
            }

            PackageDigitalSignatureManager manager = new PackageDigitalSignatureManager(package);
            if (resign)
            {
                Trace.WriteLine("Removing existing signatures");
                manager.RemoveAllSignatures();
            }

            List<Uri> parts = new List<Uri>();
            foreach (PackagePart part in package.GetParts())
            {
                // Relationship parts and parts whose content type begins with the signature prefix
                // are skipped.
                if (!PackUriHelper.IsRelationshipPartUri(part.Uri) && !part.ContentType.StartsWith(SignatureContentType, StringComparison.Ordinal))
                {
                    parts.Add(part.Uri);
                }
            }

            Trace.WriteLine("Signing " + parts.Count + " parts");
            manager.Sign(parts, signingCertificate);
            return 0;
        }

        /// <summary>
        /// Tests each table entry against the flags, traces its name and ORs its mask bit into the
        /// status. For example, Revoked with RevocationStatusUnknown gives 16 | 128 = 144. The mask
        /// replaces certificateStatus and is also returned.
        /// </summary>
        private int ProcessValidationErrorFlag(X509ChainStatusFlags flags)
        {
            int status = 0;
            foreach (Tuple<X509ChainStatusFlags, int, string> entry in ChainStatusBits)
            {
                // Requires every bit of the entry's flag to be present, not just an overlap.
                if ((flags & entry.Item1) == entry.Item1)
                {
                    Trace.WriteLine(entry.Item3);
                    status |= entry.Item2;
                }
            }
            certificateStatus = status;
            return status;
        }
    }
}

#pragma warning restore 1591
