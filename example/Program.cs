/*
 * Command-line front end to the signTools library: the first argument picks between signing one
 * file, signing several files, or checking a saved envelope. The exit code reports the outcome.
 */
using System;
using System.Xml;
using Signitdll;

// The library's example: Example sign FILE | sign-all FILE... | verify ENVELOPE
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length >= 2 && args[0] == "sign")
        {
            XmlDocument envelope = signTools.signfile(args[1]);
            // A null envelope means the certificate prompt was cancelled, so nothing is written
            // and the exit code is 1.
            if (envelope == null) { Console.WriteLine("No certificate was chosen."); return 1; }
            // The envelope is saved beside the input with ".xml" appended, so report.txt becomes
            // report.txt.xml.
            envelope.Save(args[1] + ".xml");
            Console.WriteLine(args[1] + ".xml");
            return 0;
        }
        if (args.Length >= 2 && args[0] == "sign-all")
        {
            int failed = 0;
            for (int i = 1; i < args.Length; i++)
            {
                XmlDocument envelope;
                try { envelope = signTools.signfileKeepCertificate(args[i]); }
                catch (Exception e) { Console.WriteLine("Could not sign " + args[i] + ": " + e.Message); failed++; continue; }
                if (envelope == null) { Console.WriteLine("No certificate was chosen for " + args[i]); failed++; continue; }
                envelope.Save(args[i] + ".xml");
                Console.WriteLine(args[i] + ".xml");
            }
            // This clears the certificate kept across the loop, so a later signing asks again.
            signTools.ResetCertification();
            // Any failure gives exit code 1; for example, three files with one missing still saves
            // two envelopes.
            return failed == 0 ? 0 : 1;
        }
        if (args.Length >= 2 && args[0] == "verify")
        {
            signTools.Envelope envelope = signTools.load(args[1]);
            Console.WriteLine(envelope.isValid() ? "valid" : "NOT valid");
            Console.WriteLine("signed by " + envelope.certificate.Subject);
            return 0;
        }
        Console.WriteLine("usage: Example sign FILE | sign-all FILE... | verify ENVELOPE");
        // Unknown commands and missing arguments both land here with exit code 2.
        return 2;
    }
}
