// Stand-in for Windows' certificate picker (System.Security's X509Certificate2UI), which Mono does not implement.
// Built into the library only off Windows. It lists the certificates on the console and reads the choice
// from Console.In: a number in range picks that certificate; anything else is Cancel (an empty collection).
using System;

namespace System.Security.Cryptography.X509Certificates
{
    internal static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            Console.WriteLine(title);
            Console.WriteLine(message);
            for (int i = 0; i < certificates.Count; i++)
                Console.WriteLine((i + 1) + ") " + certificates[i].Subject + " | " + certificates[i].Issuer + " | " + certificates[i].NotAfter);

            X509Certificate2Collection selected = new X509Certificate2Collection();
            int choice;
            if (int.TryParse(Console.In.ReadLine(), out choice) && choice >= 1 && choice <= certificates.Count)
                selected.Add(certificates[choice - 1]);
            return selected;
        }
    }
}
