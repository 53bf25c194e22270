// Stand-in for System.Security's X509Certificate2UI, whose dialogs throw NotImplementedException
// under Mono. Compiled into the library off Windows only: the console takes the dialogs' place.
namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        public static void DisplayCertificate(X509Certificate2 certificate, IntPtr hwndParent)
        {
            Console.WriteLine("Subject: {0}", certificate.Subject);
            Console.WriteLine("Issuer: {0}", certificate.Issuer);
            Console.WriteLine("Valid: {0} to {1}", certificate.NotBefore, certificate.NotAfter);
            Console.WriteLine("Thumbprint: {0}", certificate.Thumbprint);
        }

        /// <summary>
        /// Unlike the .NET dialog, which can return several certificates under MultiSelection, this
        /// stub ignores selectionFlag, so at most one certificate comes back.
        /// </summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag, IntPtr hwndParent)
        {
            Console.WriteLine(title);
            Console.WriteLine(message);
            for (int i = 0; i < certificates.Count; i++)
            {
                Console.WriteLine("{0}. {1}", i + 1, certificates[i].Subject);
            }
            X509Certificate2Collection selected = new X509Certificate2Collection();
            int choice;
            if (int.TryParse(Console.ReadLine(), out choice) && choice >= 1 && choice <= certificates.Count)
            {
                selected.Add(certificates[choice - 1]);
            }
            return selected;
        }
    }
}
