using System;
using System.Linq;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace XmlSignatureExample
{
    class Program
    {
        static void Main(string[] args)
        {
            // Arguments are input XML path, output path, UBLExtension position, PFX path and PFX
            // password, in that order.
            byte[] pfx = System.IO.File.ReadAllBytes(args[3]);
            string pfxPassword = args[4];
            // Whitespace must be kept so the saved file matches the content the signature digest
            // was computed over.
            XmlDocument xmlDoc = new XmlDocument { PreserveWhitespace = true };
            xmlDoc.Load(args[0]);
            // The signature is computed before it is inserted; the enveloped transform strips it
            // again at verification, so the digest stays valid after the append.
            XmlElement signature = GenerateXmlSignature(xmlDoc, pfx, pfxPassword);
            XmlNamespaceManager ns = new XmlNamespaceManager(xmlDoc.NameTable);
            ns.AddNamespace("ext", "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2");
            // The position is an XPath index starting at 1, so "2" selects the second
            // UBLExtension.
            XmlNode node = xmlDoc.SelectSingleNode("//ext:UBLExtensions/ext:UBLExtension[" + args[2] + "]/ext:ExtensionContent", ns);
            if (node != null)
                node.AppendChild(xmlDoc.ImportNode(signature, true));
            else
                Console.WriteLine("Nodo inexistente.");
            // The output is written even when the target node is missing, in which case it has no
            // signature.
            xmlDoc.Save(args[1]);
        }

        public static XmlElement GenerateXmlSignature(XmlDocument originalXmlDocument, byte[] pfx, string pfxPassword)
        {
            // Let MyCertificate hold a X509 Certificate that contains the RSA
            // private key and the self signed certificate.
            X509Certificate2 MyCertificate = new X509Certificate2(pfx, pfxPassword);
                
            // Get certificate's private key.
            RSACryptoServiceProvider PrivateKey = MyCertificate.PrivateKey as RSACryptoServiceProvider;
            
            // Create SignedXml object using the original XML document.
            SignedXml signedXml = new SignedXml(originalXmlDocument) { SigningKey = PrivateKey };
            
            // Create reference element which encapsulates
            // the complete original document
            Reference reference = new Reference { Uri = string.Empty };

            // We enveloppe the fulldoc
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());

            // Define KeyInfoX509Data object, which will give the verification software
            // the certificate to use for verification.
            KeyInfoX509Data keyInfoData = new KeyInfoX509Data(MyCertificate);
            // KeyInfo carries both the certificate and its issuer and serial number.
            keyInfoData.AddIssuerSerial(MyCertificate.Issuer, MyCertificate.SerialNumber);

            // Define KeyInfo object and add KeyInfoX509Data object to it.
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(keyInfoData);

            // Attach KeyInfo object to SignedXml object.
            signedXml.KeyInfo = keyInfo;

            // Add reference object to SignedXml object.
            signedXml.AddReference(reference);

            // Compute signature.
            signedXml.ComputeSignature();

            // Get the XML representation of the signature and save
            // it to an XmlElement object.
            return signedXml.GetXml();
        }

        /// <summary>
        /// Checks against the key from the PFX, not the certificate in KeyInfo. Only the first
        /// element named "Signature" is used; if there is none, LoadXml receives null.
        /// </summary>
        public static bool VerificarXML(XmlDocument xmlDoc, byte[] pfx, string pfxPassword)
        {
            X509Certificate2 MyCertificate = new X509Certificate2(pfx, pfxPassword);

            // Get certificate's private key.
            RSACryptoServiceProvider PrivateKey = MyCertificate.PrivateKey as RSACryptoServiceProvider;

            if (xmlDoc == null)
                throw new ArgumentException("El argumento Doc no puede ser null.");

            SignedXml signedXml = new SignedXml(xmlDoc);

            // Find the "Signature" node and create a new
            // XmlNodeList object.
            XmlNodeList nodeList = xmlDoc.GetElementsByTagName("Signature");

            // Load the signature node.
            signedXml.LoadXml((XmlElement)nodeList[0]);

            // Check the signature and return the result.
            return signedXml.CheckSignature(PrivateKey);
        }

        /// <summary>
        /// The element is created without a namespace. A null value leaves it empty.
        /// </summary>
        public static XmlNode AddNode(XmlDocument document, XmlNode parent, string name, string value)
        {
            XmlNode node = document.CreateElement(name);

            if (value != null)
                node.InnerText = value;

            parent.AppendChild(node);
            return node;
        }

        public static XmlNode AddNode(XmlDocument document, XmlNode parent, string name)
        {
            return AddNode(document, parent, name, null);
        }

        public static XmlAttribute AddAttribute(XmlDocument document, XmlNode node, string name, string value)
        {
            XmlAttribute attribute = document.CreateAttribute(name);
            attribute.Value = value;
            node.Attributes.Append(attribute);
            return attribute;
        }
    }
}
