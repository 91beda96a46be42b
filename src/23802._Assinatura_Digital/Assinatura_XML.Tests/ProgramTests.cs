/*
 * Tests a command-line signer for XML invoices by running its entry point against sample files in
 * the test output's "data" folder and inspecting the saved document and console text. Sign is the
 * shared helper: it redirects Console.Out, invokes Main with an extension number and the test
 * certificate, then reloads and deletes the output file. The tests check where the signature
 * lands, what happens for a missing extension, that verification fails after tampering or on a
 * null document, and the small node and attribute builders.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;
using XmlSignatureExample;

namespace Assinatura_XML.Tests
{
    public class ProgramTests
    {
        const string Password = "test123";
        const string SignedXmlNamespace = "http://www.w3.org/2000/09/xmldsig#";
        static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        static readonly byte[] Pfx = File.ReadAllBytes(Path.Combine(Data, "test.pfx"));

        // Starts Main as `Assinatura_XML.exe invoice.xml out.xml N test.pfx password` does;
        // returns the saved document and what was printed.
        static XmlDocument Sign(int extension, out string console)
        {
            // GetTempFileName creates an empty file that Main overwrites; it is deleted once
            // loaded.
            string output = Path.GetTempFileName();
            TextWriter original = Console.Out;
            StringWriter writer = new StringWriter();
            // Captures output so tests can assert on exact messages.
            Console.SetOut(writer);
            try
            {
                // Main takes a string array, so the arguments are wrapped as the single element of
                // the parameter array.
                typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new[] {
                    Path.Combine(Data, "invoice.xml"), output, extension.ToString(), Path.Combine(Data, "test.pfx"), Password } });
            }
            finally
            {
                // Restoring in finally keeps later tests printing normally even when Main throws.
                Console.SetOut(original);
            }
            console = writer.ToString();
            // Keeping whitespace leaves the loaded text unchanged, which the OuterXml comparison
            // and signature check rely on.
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            document.Load(output);
            File.Delete(output);
            return document;
        }

        static XmlNodeList ExtensionContents(XmlDocument document)
        {
            return document.GetElementsByTagName("ExtensionContent", "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2");
        }

        [Fact]
        public void Main_SignsIntoTheNamedExtension()
        {
            // Extension 2 targets the second ExtensionContent, index 1 below.
            XmlDocument signed = Sign(2, out string console);

            Assert.Equal("", console);
            XmlDocument invoice = new XmlDocument { PreserveWhitespace = true };
            invoice.Load(Path.Combine(Data, "invoice.xml"));
            XmlNodeList contents = ExtensionContents(signed);
            // The first extension must come through unchanged from the input.
            Assert.Equal(ExtensionContents(invoice)[0].OuterXml, contents[0].OuterXml);
            XmlElement signature = Assert.IsType<XmlElement>(Assert.Single(contents[1].ChildNodes));
            Assert.Equal("Signature", signature.LocalName);
            Assert.Equal(SignedXmlNamespace, signature.NamespaceURI);
            Assert.True(Program.VerificarXML(signed, Pfx, Password));
        }

        [Fact]
        public void Main_ReportsMissingExtensionAndSavesUnsigned()
        {
            XmlDocument saved = Sign(3, out string console);

            Assert.Equal("Nodo inexistente." + Environment.NewLine, console);
            Assert.Empty(saved.GetElementsByTagName("Signature", SignedXmlNamespace));
        }

        [Fact]
        public void VerificarXML_FailsOnChangedContentAndNullDocument()
        {
            XmlDocument signed = Sign(2, out _);
            // Editing signed content after signing must make the digest check fail.
            signed.GetElementsByTagName("cbc:ID")[0].InnerText = "F001-2";

            Assert.False(Program.VerificarXML(signed, Pfx, Password));
            ArgumentException error = Assert.Throws<ArgumentException>(() => Program.VerificarXML(null, Pfx, Password));
            Assert.Equal("El argumento Doc no puede ser null.", error.Message);
        }

        [Fact]
        public void AddNodeAndAddAttribute_BuildXml()
        {
            XmlDocument document = new XmlDocument();
            XmlNode root = Program.AddNode(document, document, "Factura");
            XmlNode total = Program.AddNode(document, root, "Total", "118.00");
            XmlAttribute currency = Program.AddAttribute(document, total, "moneda", "PEN");

            Assert.Same(currency, total.Attributes["moneda"]);
            // A document built this way has no namespace or whitespace, so the serialized text is
            // exact.
            Assert.Equal("<Factura><Total moneda=\"PEN\">118.00</Total></Factura>", document.OuterXml);
        }
    }
}
