// The host's part: loads the interop layer and runs its jobs from the command line.
namespace DesignReview.Example
{
    using System;

    public static class Program
    {
        /// <summary>
        /// WPF and Windows Forms windows both need a single-threaded apartment thread, and the
        /// ribbon command creates both on this thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Every command takes a file argument, so fewer than two arguments prints the usage
            // line and exits with code 2, the same code as an unknown command.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: example sign FILE [resign] | verify FILE | show FILE | ribbon FILE");
                return 2;
            }

            // The ribbon command is checked before the signature object is created, so it never
            // touches the signing interop.
            if (args[0] == "ribbon")
            {
                return RibbonWindow.Run(args[1]);
            }

            // One instance serves each command. HasValidSignature and the status and display calls
            // take no file, so they run on the same instance after a call that did.
            ManagedDigitalSignature signature = new DigitalSignaturesInterop().DigitalSignature;
            string file = args[1];
            switch (args[0])
            {
                case "sign":
                    Print("SelectSigningCertificate", signature.SelectSigningCertificate(IntPtr.Zero));
                    // Only the exact word "resign" as the third argument passes true; any other
                    // value, or none, passes false.
                    Print("SignPackage", signature.SignPackage(file, IntPtr.Zero, args.Length > 2 && args[2] == "resign"));
                    break;
                case "verify":
                    Print("ValidatePackageSignature", signature.ValidatePackageSignature(file));
                    Print("HasValidSignature", signature.HasValidSignature());
                    break;
                case "show":
                    Print("GetCertificate", signature.GetCertificate(file));
                    Print("GetCertificateStatus", signature.GetCertificateStatus());
                    Print("HasValidCertificate", signature.HasValidCertificate());
                    Print("HasValidSignature", signature.HasValidSignature());
                    Print("DisplayCertificate", signature.DisplayCertificate(IntPtr.Zero));
                    Print("DisplayPackageCertificate", signature.DisplayPackageCertificate(file, IntPtr.Zero));
                    break;
                default:
                    Console.WriteLine("unknown command: " + args[0]);
                    return 2;
            }
            return 0;
        }

        /// <summary>
        /// Results are shown through String.Format, so a null result prints as nothing after the
        /// colon.
        /// </summary>
        private static void Print(string call, object result)
        {
            Console.WriteLine("{0}: {1}", call, result);
        }
    }
}
