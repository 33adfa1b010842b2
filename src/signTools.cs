/*
 * Packages a file into an XML envelope carrying an XML-DSig signature and the signer's
 * certificate, and reads such envelopes back for checking. signfile and signfileKeepCertificate
 * both base64-encode the file, wrap it with its name, extension and local timestamp in a signed
 * Object, and place the Signature element ahead of the Certificate element. The two differ only in
 * whether the chosen certificate is kept in the shared static cert between calls. selectCert asks
 * the user to pick a certificate from the current user's personal store. load parses a saved
 * envelope into an Envelope, whose isValid checks the first Signature element against the
 * certificate embedded in that same envelope.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;


namespace Signitdll
{
   public static class signTools
   {
        /// <summary>
        /// Certificate reused by signfileKeepCertificate across calls; it stays set until
        /// ResetCertification clears it, and signfile neither reads nor writes it.
        /// </summary>
        public static X509Certificate2 cert = null;
        /// <summary>
        /// Returns the signed envelope, or null when the user closes the certificate dialog without
        /// choosing; throws IOException when the path does not exist. The chosen certificate's
        /// private key must be an RSA key, since it is cast to RSA for the KeyInfo clause.
        /// </summary>
        public static XmlDocument signfile(string sourceFilePath)
        {
            if (!File.Exists(sourceFilePath))
                throw new IOException("The file " + sourceFilePath + " does not exist.");


            // The whole file is read into memory and base64-encoded, so every 3 bytes become 4
            // characters; a 3 MB file yields about 4 MB of text inside the XML.
            string inputContent = Convert.ToBase64String(File.ReadAllBytes(sourceFilePath));   //FILE CONTENT

            X509Certificate2 selectedCert = selectCert();
            if (selectedCert == null) return null;
            AsymmetricAlgorithm key = selectedCert.PrivateKey;      //PRIVATE KEY

            StringBuilder skeleton = new StringBuilder();
            skeleton.AppendLine("<DocumentEnvelope>");
            skeleton.AppendLine("<SignaturePackage>");
            skeleton.AppendLine("<Certificate>");
            skeleton.AppendLine("<CertBase64>" + Convert.ToBase64String(selectedCert.RawData) + "</CertBase64>");
            skeleton.AppendLine("</Certificate>");
            skeleton.AppendLine("</SignaturePackage>");
            skeleton.AppendLine("</DocumentEnvelope>");



            // The envelope holds only the certificate at first; the Signature element is added
            // below once it is computed.
            XmlDocument envelopeDoc = new XmlDocument();
            envelopeDoc.PreserveWhitespace = false;
            envelopeDoc.LoadXml(skeleton.ToString());
         
            StringBuilder xmlString = new StringBuilder();
            xmlString.AppendLine("<Object Id=\"SignedDoc\">");
            // Escaping keeps characters such as & or < from breaking the XML; for report.tar.gz
            // the name becomes report.tar and the extension gz, with the leading dot trimmed.
            xmlString.AppendLine("<DocumentOriginName>"+ SecurityElement.Escape(Path.GetFileNameWithoutExtension(sourceFilePath)) + "</DocumentOriginName>");
            xmlString.AppendLine("<DocumentExtension>" + SecurityElement.Escape(Path.GetExtension(sourceFilePath).TrimStart('.')) + "</DocumentExtension>");
            // Local time with milliseconds and UTC offset; it lies inside the signed object, so it
            // is covered by the digest.
            xmlString.AppendLine("<DocumentCreationDate>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz") + "</DocumentCreationDate>");
            xmlString.AppendLine("<DocumentContent>" + inputContent + "</DocumentContent>");
            xmlString.AppendLine("</Object>");



            XmlDocument xmlTarget = new XmlDocument();
            xmlTarget.PreserveWhitespace = false;
            xmlTarget.LoadXml(xmlString.ToString());



            SignedXml signedXml = new SignedXml(envelopeDoc);

            signedXml.SigningKey = key;

            Reference reference = new Reference();

            DataObject dataObject = new DataObject();
            // Only the children of the temporary Object element are moved into the signature's own
            // Object element, which takes the Id set below; the temporary wrapper itself is not
            // used.
            dataObject.Data = xmlTarget.FirstChild.ChildNodes;
            dataObject.Id = "SignedDoc";

            signedXml.AddObject(dataObject);

            // The reference points to the Object by Id, so the digest covers the file metadata and
            // content but not the envelope's Certificate element; this Id must match dataObject.Id
            // or ComputeSignature cannot resolve the reference.
            reference.Uri = "#SignedDoc";

    

            signedXml.AddReference(reference);

            // Create a new KeyInfo object
            KeyInfo keyInfo = new KeyInfo();

            // Load the key into a new KeyInfoNode.
            keyInfo.AddClause(new RSAKeyValue((RSA)key));
            // Add the KeyInfo object to the SignedXml object.
            signedXml.KeyInfo = keyInfo;

            // The Object is embedded in the Signature element itself, so later inserting that
            // element into the envelope does not change what was digested.
            signedXml.ComputeSignature();

            XmlElement xmlDigitalSignature = signedXml.GetXml();

            XmlNode parentNode = envelopeDoc.SelectSingleNode("/DocumentEnvelope/SignaturePackage");
            XmlNode childNode = envelopeDoc.SelectSingleNode("/DocumentEnvelope/SignaturePackage/Certificate");


            // GetXml builds the element in a separate document, so it must be imported before
            // InsertBefore; placing it before Certificate gives the order Signature, Certificate
            // inside SignaturePackage.
            parentNode.InsertBefore(envelopeDoc.ImportNode(xmlDigitalSignature, true), childNode);




            // Drops a leading XML declaration if present so the returned document begins with
            // DocumentEnvelope.
            if (envelopeDoc.FirstChild is XmlDeclaration) 
            {
                envelopeDoc.RemoveChild(envelopeDoc.FirstChild);
            }




            return envelopeDoc;



        }
        /// <summary>
        /// Clears the cached certificate so the next signfileKeepCertificate call prompts again.
        /// </summary>
        public static void ResetCertification()
        {
            cert = null;
        }

        /// <summary>
        /// Builds the same envelope as signfile, except that a certificate already cached in cert
        /// is reused, so a run of files is signed after a single prompt.
        /// </summary>
        public static XmlDocument signfileKeepCertificate(string sourceFilePath)
        {
            if (!File.Exists(sourceFilePath))
                throw new IOException("The file " + sourceFilePath + " does not exist.");


            string inputContent = Convert.ToBase64String(File.ReadAllBytes(sourceFilePath));   //FILE CONTENT


            // The prompt runs only while nothing is cached; a cancelled prompt leaves cert null,
            // so the next call prompts again.
            if (cert == null) cert = selectCert();
            if (cert == null) return null;
            AsymmetricAlgorithm key = cert.PrivateKey;      //PRIVATE KEY

            StringBuilder skeleton = new StringBuilder();
            skeleton.AppendLine("<DocumentEnvelope>");
            skeleton.AppendLine("<SignaturePackage>");
            skeleton.AppendLine("<Certificate>");
            skeleton.AppendLine("<CertBase64>" + Convert.ToBase64String(cert.RawData) + "</CertBase64>");
            skeleton.AppendLine("</Certificate>");
            skeleton.AppendLine("</SignaturePackage>");
            skeleton.AppendLine("</DocumentEnvelope>");



            XmlDocument envelopeDoc = new XmlDocument();
            envelopeDoc.PreserveWhitespace = false;
            envelopeDoc.LoadXml(skeleton.ToString());

            StringBuilder xmlString = new StringBuilder();
            xmlString.AppendLine("<Object Id=\"SignedDoc\">");
            xmlString.AppendLine("<DocumentOriginName>" + SecurityElement.Escape(Path.GetFileNameWithoutExtension(sourceFilePath)) + "</DocumentOriginName>");
            xmlString.AppendLine("<DocumentExtension>" + SecurityElement.Escape(Path.GetExtension(sourceFilePath).TrimStart('.')) + "</DocumentExtension>");
            xmlString.AppendLine("<DocumentCreationDate>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz") + "</DocumentCreationDate>");
            xmlString.AppendLine("<DocumentContent>" + inputContent + "</DocumentContent>");
            xmlString.AppendLine("</Object>");

            XmlDocument xmlTarget = new XmlDocument();
            xmlTarget.PreserveWhitespace = false;
            xmlTarget.LoadXml(xmlString.ToString());



            SignedXml signedXml = new SignedXml(envelopeDoc);

            signedXml.SigningKey = key;

            Reference reference = new Reference();

            DataObject dataObject = new DataObject();
            dataObject.Data = xmlTarget.FirstChild.ChildNodes;
            dataObject.Id = "SignedDoc";

            signedXml.AddObject(dataObject);

            reference.Uri = "#SignedDoc";



            signedXml.AddReference(reference);

            // Create a new KeyInfo object
            KeyInfo keyInfo = new KeyInfo();

            // Load the key into a new KeyInfoNode.
            keyInfo.AddClause(new RSAKeyValue((RSA)key));
            // Add the KeyInfo object to the SignedXml object.
            signedXml.KeyInfo = keyInfo;

            signedXml.ComputeSignature();

            XmlElement xmlDigitalSignature = signedXml.GetXml();

            XmlNode parentNode = envelopeDoc.SelectSingleNode("/DocumentEnvelope/SignaturePackage");
            XmlNode childNode = envelopeDoc.SelectSingleNode("/DocumentEnvelope/SignaturePackage/Certificate");


            parentNode.InsertBefore(envelopeDoc.ImportNode(xmlDigitalSignature, true), childNode);




            if (envelopeDoc.FirstChild is XmlDeclaration)
            {
                envelopeDoc.RemoveChild(envelopeDoc.FirstChild);
            }




            return envelopeDoc;
        }

        static X509Certificate2 selectCert()
        {
            // Opens the current user's personal store; OpenExistingOnly fails rather than creating
            // a store that does not exist.
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);

            X509Certificate2Collection certColl = store.Certificates;
            // The first filter keeps certificates valid at the current time, the second those
            // whose issuer name contains PersonalID; the true argument also drops certificates
            // that do not validate.
            X509Certificate2Collection validCerts = certColl.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
            validCerts = validCerts.Find(X509FindType.FindByIssuerName, "PersonalID", true);

            // The dialog allows at most one choice and returns an empty collection when the user
            // cancels.
            X509Certificate2Collection selectedCerts = X509Certificate2UI.SelectFromCollection(validCerts,
                "בחר תעודה", "בחר תעודה לחתימת הקובץ", X509SelectionFlag.SingleSelection);

            store.Close();

            if (selectedCerts.Count == 0) return null;
            else return selectedCerts[0];
        }

        /// <summary>
        /// Parses the file into an Envelope without checking its structure or signature; throws
        /// IOException when the file does not exist.
        /// </summary>
        public static Envelope load(string sourceFilePath)
        {
            Envelope envelope = new Envelope();
            if (!File.Exists(sourceFilePath))
                throw new IOException("The file " + sourceFilePath + " does not exist.");
            
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external references such as a DTD are not fetched while loading.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(sourceFilePath);
            
            envelope.source = xmlDoc;
            envelope.filePath = sourceFilePath;
            return envelope;
        }



        /// <summary>
        /// Pairs a parsed envelope with the path it came from; both fields are set by load.
        /// </summary>
        public class Envelope 
        {
            public XmlDocument source;
            public string filePath;

            public bool isValid()
            {
                SignedXml signedXml = new SignedXml(source);
                // Takes the first element named Signature in document order; an envelope without
                // one is reported as not valid rather than throwing.
                XmlNodeList nodeList = source.GetElementsByTagName("Signature");
                if (nodeList.Count == 0) return false;
                signedXml.LoadXml((XmlElement)nodeList[0]);
                // With false, the check covers both the signature value and the certificate's own
                // validity, using the certificate read from the envelope rather than the KeyInfo
                // key.
                return signedXml.CheckSignature(this.certificate, false);

            }
            public X509Certificate2 certificate
            {
                get 
                {
                    // Decodes CertBase64 on every read; if the path is absent the node is null and
                    // the next line throws.
                    XmlNode certBase64Node = source.SelectSingleNode("/DocumentEnvelope/SignaturePackage/Certificate/CertBase64");
                    return new X509Certificate2(Convert.FromBase64String(certBase64Node.InnerText));
                }
            }
        

        }

   }

   
}
