/*
 * Builds the tests' inputs: Facturae and UBL invoice texts, a certificate chain made once (a
 * self-signed authority and a seller it issues), and files signed with the seller's key as F64,
 * LCF, enveloped XAdES XML and PDF with a detached CMS signature. F64, Lcf and Pdf all sign
 * through FirmaCms, so their signatures carry the same certificates and signing time. Ejecutar and
 * Pagina run the whole program and open the pages it reports. They swap process-wide console
 * streams, so the assembly turns test parallelization off.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace eVisor.Tests
{
    /// <summary>
    /// Ficheros de prueba: facturas, un certificado autofirmado y ficheros firmados con él
    /// </summary>
    public static class Ayudas
    {
        // Con el nombre más largo, el certificado de la autoridad va detrás del firmante en la firma PKCS#7
        public static readonly X509Certificate2 Autoridad = CrearCertificado("CN=Autoridad de pruebas, OU=Servicios de certificación, O=Entidad de pruebas, C=ES", null);
        /// <summary>
        /// Static fields initialize in textual order, so Autoridad already exists here; declared
        /// the other way round it would still be null and the seller's certificate would come out
        /// self-signed.
        /// </summary>
        public static readonly X509Certificate2 Certificado = CrearCertificado("CN=Vendedor de pruebas, O=Suministros Norte", Autoridad);
        public static readonly DateTime HoraFirma = new DateTime(2024, 3, 15, 10, 30, 0, DateTimeKind.Utc);

        /// <summary>
        /// Certificado de la autoridad, autofirmado, o del vendedor, emitido por ella
        /// </summary>
        private static X509Certificate2 CrearCertificado(string nombre, X509Certificate2 autoridad)
        {
            RSA clave = RSA.Create(2048);
            CertificateRequest peticion = new CertificateRequest(nombre, clave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (autoridad == null)
            {
                peticion.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                return peticion.CreateSelfSigned(DateTimeOffset.Now.AddDays(-2), DateTimeOffset.Now.AddYears(2));
            }
            // Create returns the seller's certificate, signed by the authority, but without a
            // private key; CopyWithPrivateKey joins the seller's key so FirmaCms and Xades can
            // sign with it.
            return peticion.Create(autoridad, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1), new byte[] { 1, 2, 3, 4 }).CopyWithPrivateKey(clave);
        }

        /// <summary>
        /// Carpeta temporal nueva, terminada en separador
        /// </summary>
        public static string Carpeta()
        {
            // The trailing separator lets callers add file names by plain concatenation, as in
            // carpeta + "factura.F64".
            return Directory.CreateTempSubdirectory("evisor").FullName + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// version goes into both the namespace URI and SchemaVersion; email is pasted unescaped
        /// inside LegalEntity, so an empty string leaves the seller without contact details.
        /// </summary>
        public static string Facturae(string version, string clase = "OO", string email = "<ContactDetails><ElectronicMail>ventas@norte.example</ElectronicMail></ContactDetails>")
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><fe:Facturae xmlns:fe=\"http://www.facturae.es/Facturae/v" + version + "/Facturae\">"
                + "<FileHeader><SchemaVersion>" + version + "</SchemaVersion></FileHeader><Parties>"
                + "<SellerParty><TaxIdentification><TaxIdentificationNumber>B12345678</TaxIdentificationNumber></TaxIdentification><LegalEntity><CorporateName>Suministros Norte SL</CorporateName>" + email + "</LegalEntity></SellerParty>"
                + "<BuyerParty><Individual><Name>Ana Pérez</Name></Individual></BuyerParty></Parties>"
                + "<Invoices><Invoice><InvoiceHeader><InvoiceNumber>F-17</InvoiceNumber><InvoiceClass>" + clase + "</InvoiceClass></InvoiceHeader>"
                + "<InvoiceIssueData><IssueDate>2024-03-15</IssueDate></InvoiceIssueData><InvoiceTotals><InvoiceTotal>121.00</InvoiceTotal></InvoiceTotals>"
                + "<Items><InvoiceLine><ItemDescription>Tornillos</ItemDescription><Quantity>10</Quantity><TotalCost>100.00</TotalCost></InvoiceLine></Items></Invoice></Invoices></fe:Facturae>";
        }

        public static string Ubl(string tipo)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><Invoice xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-1.0\" xmlns:cac=\"urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-1.0\" xmlns:cbc=\"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-1.0\">"
                + "<ID>U-42</ID><cbc:IssueDate>2024-03-15</cbc:IssueDate><InvoiceTypeCode>" + tipo + "</InvoiceTypeCode>"
                + "<cac:BuyerParty><cac:SellerAssignedAccountID>C-9</cac:SellerAssignedAccountID><cac:Party><cac:PartyName><cbc:Name>Talleres Sur SA</cbc:Name></cac:PartyName></cac:Party></cac:BuyerParty>"
                + "<cac:SellerParty><cac:Party><cac:PartyName><cbc:Name>Suministros Norte SL</cbc:Name></cac:PartyName><cac:Contact><cbc:ElectronicMail>ventas@norte.example</cbc:ElectronicMail></cac:Contact></cac:Party></cac:SellerParty>"
                + "<cac:InvoiceLine><cbc:InvoicedQuantity>3</cbc:InvoicedQuantity><cbc:LineExtensionAmount>30.00</cbc:LineExtensionAmount><cac:Item><cbc:Description>Arandelas</cbc:Description></cac:Item></cac:InvoiceLine>"
                + "<cac:LegalTotal><cbc:TaxInclusiveTotalAmount>36.30</cbc:TaxInclusiveTotalAmount></cac:LegalTotal></Invoice>";
        }

        /// <summary>
        /// Firma PKCS#7 separada del contenido, con el certificado del firmante, el de su autoridad y la hora de la firma
        /// </summary>
        public static byte[] FirmaCms(byte[] contenido)
        {
            // Detached: the encoded message carries no content, so a verifier must rebuild exactly
            // these bytes to check it.
            SignedCms cms = new SignedCms(new ContentInfo(contenido), true);
            CmsSigner firmante = new CmsSigner(Certificado);
            // EndCertOnly includes just the seller's certificate; adding the authority on the next
            // line makes the message carry both.
            firmante.IncludeOption = X509IncludeOption.EndCertOnly;
            firmante.Certificates.Add(Autoridad);
            // The verifiers read this attribute back by its OID, 1.2.840.113549.1.9.5, as the
            // signature time.
            firmante.SignedAttributes.Add(new Pkcs9SigningTime(HoraFirma));
            cms.ComputeSignature(firmante);
            return cms.Encode();
        }

        /// <summary>
        /// Fichero F64 o LCF: cada etiqueta seguida de CRLF, los datos y la firma en base64
        /// </summary>
        public static string FicheroFirma(string ruta, string nombre, string datos, byte[] firma, string xsl = "")
        {
            // Each tag, its value and its closing tag sit on separate CRLF lines. The readers skip
            // the tag name plus four characters: for FACB64 that is 6 + 4 = 10, the eight
            // characters of <FACB64> and the CRLF. The CRLF before </FACB64> is ignored by base64
            // decoding.
            string texto = "<NOMFIC>\r\n" + nombre + "\r\n</NOMFIC>\r\n<FIRB64>\r\n" + Convert.ToBase64String(firma) + "\r\n</FIRB64>\r\n"
                + "<FACB64>\r\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes(datos)) + "\r\n</FACB64>\r\n";
            if (xsl != "")
            {
                texto += "<XSLMSK>\r\n" + xsl + "</XSLMSK>\r\n";
            }
            File.WriteAllText(ruta, texto);
            return ruta;
        }

        /// <summary>
        /// Cambia los datos (FACB64) de un fichero F64 o LCF sin volver a firmarlos
        /// </summary>
        public static void CambiarDatos(string ruta, string datos, string otros)
        {
            // Only the base64 text is swapped, so FIRB64 still signs the old data; if that base64
            // is not found verbatim, the file is rewritten unchanged.
            File.WriteAllText(ruta, File.ReadAllText(ruta).Replace(Convert.ToBase64String(Encoding.UTF8.GetBytes(datos)), Convert.ToBase64String(Encoding.UTF8.GetBytes(otros))));
        }

        /// <summary>
        /// F64: se firma el SHA-1 de los datos en hexadecimal y en mayúsculas
        /// </summary>
        public static string F64(string ruta, string nombre, string datos, string xsl = "")
        {
            // The digest is taken over the same UTF-8 bytes FicheroFirma puts in FACB64, and its
            // uppercase hex text, as ASCII bytes, is what gets signed, so a verifier hashing the
            // decoded FACB64 can rebuild it.
            byte[] huella = SHA1.HashData(Encoding.UTF8.GetBytes(datos));
            return FicheroFirma(ruta, nombre, datos, FirmaCms(Encoding.ASCII.GetBytes(Convert.ToHexString(huella))), xsl);
        }

        /// <summary>
        /// LCF: se firman los datos como los firma CAPICOM, en UTF-16LE
        /// </summary>
        public static string Lcf(string ruta, string nombre, string datos)
        {
            // Encoding.Unicode is UTF-16LE, the encoding SignedDataClass.Verify uses when it
            // rebuilds the content from its Content string.
            return FicheroFirma(ruta, nombre, datos, FirmaCms(Encoding.Unicode.GetBytes(datos)));
        }

        /// <summary>
        /// Firma XAdES envuelta: el documento y las propiedades firmadas con la hora de la firma
        /// </summary>
        public static string Xades(string xml)
        {
            XmlDocument documento = new XmlDocument();
            documento.PreserveWhitespace = true;
            documento.LoadXml(xml);
            SignedXml firma = new SignedXml(documento);
            firma.SigningKey = Certificado.GetRSAPrivateKey();
            // An empty URI references the whole document; the enveloped-signature transform leaves
            // out the Signature element, which ends up inside the root it signs.
            Reference referencia = new Reference("");
            referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            firma.AddReference(referencia);
            // The signing time goes in a ds:Object with Id Propiedades, and the second reference
            // makes it part of what is signed; SignXAdES.ValidateExt later finds SigningTime under
            // Signature by local name.
            XmlDocument propiedades = new XmlDocument();
            propiedades.LoadXml("<xades:QualifyingProperties xmlns:xades=\"http://uri.etsi.org/01903/v1.3.2#\"><xades:SignedProperties><xades:SignedSignatureProperties>"
                + "<xades:SigningTime>2024-03-15T10:30:00Z</xades:SigningTime></xades:SignedSignatureProperties></xades:SignedProperties></xades:QualifyingProperties>");
            DataObject objeto = new DataObject();
            objeto.Data = propiedades.ChildNodes;
            objeto.Id = "Propiedades";
            firma.AddObject(objeto);
            firma.AddReference(new Reference("#Propiedades"));
            // SignXAdES.ValidateExt takes the verifying certificate from this X509Data clause of
            // KeyInfo.
            firma.KeyInfo.AddClause(new KeyInfoX509Data(Certificado));
            firma.ComputeSignature();
            // Appended as the root's last child after computing; any later edit of the signed
            // content, as in the altered-XML test, breaks the signature.
            documento.DocumentElement.AppendChild(documento.ImportNode(firma.GetXml(), true));
            return documento.OuterXml;
        }

        /// <summary>
        /// PDF con firma CMS separada: /ByteRange cubre todo menos el valor de /Contents
        /// </summary>
        public static byte[] Pdf(bool firmado)
        {
            // 8192 hex digits reserve room for a CMS signature of up to 4096 bytes; the zeros left
            // after it are skipped by the PDF verifier, which reads only the first DER value.
            string hueco = "<" + new string('0', 8192) + ">";
            // Every character is ASCII, so under Latin-1 string indexes equal byte offsets, and
            // the ten-character placeholders are later replaced by ten-digit numbers so no offset
            // moves.
            string pdf = "%PDF-1.4\n1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n2 0 obj\n<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n"
                + "3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >>\nendobj\n"
                + (firmado ? "4 0 obj\n<< /Type /Sig /SubFilter /adbe.pkcs7.detached /ByteRange [0 AAAAAAAAAA BBBBBBBBBB CCCCCCCCCC] /Contents " + hueco + " >>\nendobj\n" : "")
                + "trailer\n<< /Root 1 0 R >>\n%%EOF\n";
            byte[] bytes = Encoding.Latin1.GetBytes(pdf);
            if (firmado)
            {
                int inicio = pdf.IndexOf(hueco), fin = inicio + hueco.Length;
                // D10 keeps each number at ten characters, e.g. 8492 becomes 0000008492. The
                // ranges read [0 inicio fin rest]: bytes from 0 up to the '<', then from just
                // after '>' to the end, with fin being inicio + 8194.
                pdf = pdf.Replace("AAAAAAAAAA", inicio.ToString("D10")).Replace("BBBBBBBBBB", fin.ToString("D10")).Replace("CCCCCCCCCC", (pdf.Length - fin).ToString("D10"));
                bytes = Encoding.Latin1.GetBytes(pdf);
                // The signed bytes are everything but the hole, including the final /ByteRange
                // numbers, which is why those are filled in before signing.
                byte[] firma = FirmaCms(bytes.Take(inicio).Concat(bytes.Skip(fin)).ToArray());
                // The hex signature overwrites the zeros starting just after '<'; the hole is
                // outside the signed bytes, so writing into it afterwards does not invalidate the
                // signature.
                Encoding.ASCII.GetBytes(Convert.ToHexString(firma)).CopyTo(bytes, inicio + 1);
            }
            return bytes;
        }

        /// <summary>
        /// Ejecuta el programa con los argumentos y pulsa Intro; devuelve lo que escribe
        /// </summary>
        public static int Ejecutar(out string salida, params string[] argumentos)
        {
            // Main's output is captured in escrito, and input holds a single line break so a wait
            // for Enter returns at once.
            TextWriter consola = Console.Out;
            StringWriter escrito = new StringWriter();
            Console.SetOut(escrito);
            Console.SetIn(new StringReader("\n"));
            try
            {
                return Programa.Main(argumentos);
            }
            finally
            {
                Console.SetOut(consola);
                salida = escrito.ToString();
            }
        }

        /// <summary>
        /// Texto de la página que indica una línea de la salida del programa ("Documento: ", "Firma: ")
        /// </summary>
        public static string Pagina(string salida, string linea)
        {
            // Output is split on '\n', so Trim also removes the '\r' of CRLF line ends; First
            // throws if no line starts with the prefix.
            string ruta = salida.Split('\n').First(l => l.StartsWith(linea)).Substring(linea.Length).Trim();
            return WebUtility.HtmlDecode(File.ReadAllText(ruta));
        }
    }
}
