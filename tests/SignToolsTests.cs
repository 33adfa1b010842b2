/*
 * xUnit tests that drive signTools end to end. Each test queues its answer to the certificate
 * prompt by replacing Console.In, signs files in a private temporary directory, then saves and
 * reloads the envelope to check validity and signer. The kept certificate is reset before and
 * after every test, so one test's choice cannot answer another's prompt.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Signitdll;
using Xunit;

// The tests share Console.In and signTools.cert, so they stay in this one class and never run in parallel.
// tests/run puts "PersonalID Test Signer" and "Other Signer" into the private store MY first.
public class SignToolsTests : IDisposable
{
    /// <summary>
    /// The random name keeps runs apart, and Dispose deletes the directory recursively.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public SignToolsTests()
    {
        Directory.CreateDirectory(dir);
        signTools.ResetCertification();
    }

    public void Dispose()
    {
        signTools.ResetCertification();
        Directory.Delete(dir, true);
    }

    string WriteFile(string name, string text)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    static void Answer(string lines)
    {
        // Each ReadLine consumes one queued line: "1\n" picks the first listed certificate, and
        // "\n" cancels.
        Console.SetIn(new StringReader(lines));
    }

    string Save(XmlDocument envelope)
    {
        string path = Path.Combine(dir, Path.GetRandomFileName() + ".xml");
        envelope.Save(path);
        return path;
    }

    [Fact]
    public void SignFile_EnvelopeHoldsTheFileAndIsValid()
    {
        string path = WriteFile("report.txt", "hello");
        Answer("1\n");
        XmlDocument envelope = signTools.signfile(path);

        Assert.Equal("report", envelope.SelectSingleNode("//DocumentOriginName").InnerText);
        Assert.Equal("txt", envelope.SelectSingleNode("//DocumentExtension").InnerText);
        Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(path)), envelope.SelectSingleNode("//DocumentContent").InnerText);
        // The envelope goes through a file because load takes a path.
        Assert.True(signTools.load(Save(envelope)).isValid());
    }

    [Fact]
    public void SignFile_MissingFileThrows_NoChoiceGivesNull()
    {
        Assert.Throws<IOException>(() => signTools.signfile(Path.Combine(dir, "missing.txt")));
        Answer("\n");
        // An empty answer yields null rather than an exception.
        Assert.Null(signTools.signfile(WriteFile("a.txt", "a")));
    }

    [Fact]
    public void SignFileKeepCertificate_OneChoiceSignsSeveralUntilReset()
    {
        // Only one answer line is queued for two signings, so the second call must reuse the kept
        // certificate without prompting.
        Answer("1\n");
        Assert.NotNull(signTools.signfileKeepCertificate(WriteFile("a.txt", "a")));
        Assert.NotNull(signTools.signfileKeepCertificate(WriteFile("b.txt", "b")));
        // A kept certificate does not hide the IOException for a missing file.
        Assert.Throws<IOException>(() => signTools.signfileKeepCertificate(Path.Combine(dir, "missing.txt")));

        signTools.ResetCertification();
        Answer("\n");
        // After the reset the prompt runs again, and the empty answer gives null.
        Assert.Null(signTools.signfileKeepCertificate(WriteFile("c.txt", "c")));
    }

    [Fact]
    public void Load_ChangedContentOrNoSignatureIsNotValid_MissingFileThrows()
    {
        Answer("1\n");
        XmlDocument envelope = signTools.signfile(WriteFile("a.txt", "original"));
        // The signature stays untouched while the signed content changes, so verification must
        // fail.
        envelope.SelectSingleNode("//DocumentContent").InnerText = Convert.ToBase64String(new byte[] { 1, 2, 3 });

        Assert.False(signTools.load(Save(envelope)).isValid());
        // An empty SignaturePackage yields an invalid result, not an exception.
        Assert.False(signTools.load(WriteFile("unsigned.xml", "<DocumentEnvelope><SignaturePackage/></DocumentEnvelope>")).isValid());
        Assert.Throws<IOException>(() => signTools.load(Path.Combine(dir, "missing.xml")));
    }

    [Fact]
    public void Certificate_IsTheSignerFromStoreMY()
    {
        X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        X509Certificate2 signer = store.Certificates.Find(X509FindType.FindBySubjectName, "PersonalID", false)[0];
        store.Close();

        Answer("1\n");
        XmlDocument envelope = signTools.signfile(WriteFile("a.txt", "a"));
        // Thumbprints identify the exact certificate, not just a matching subject.
        Assert.Equal(signer.Thumbprint, signTools.load(Save(envelope)).certificate.Thumbprint);
    }

    [Fact]
    public void SelectCert_OffersOnlyCertificatesIssuedByPersonalID()
    {
        // Both test certificates sit in MY, yet choice 2 is out of range, so the prompt must list
        // just one.
        Answer("2\n");
        Assert.Null(signTools.signfile(WriteFile("a.txt", "a")));
    }
}
