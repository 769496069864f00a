/*
 * End-to-end tests of CFirmaElectronica.VerificarDocumento, EDocumento and, through
 * Ayudas.Ejecutar, the whole program, fed with files from Ayudas: a good and an altered file per
 * format, a name that escapes the folder and an unsigned PDF. They check the extracted data, the
 * validacion text or exception message, the signer details and the generated pages. xUnit makes a
 * new instance for each test, so each test gets its own temporary folder.
 */
using System;
using System.IO;
using System.Text;
using eVisor.RN;
using Xunit;

namespace eVisor.Tests
{
    /// <summary>
    /// Verificación de la firma de ficheros F64, LCF, XML/XSIG con XAdES y PDF
    /// </summary>
    public class FirmaPruebas
    {
        private readonly string carpeta = Ayudas.Carpeta();

        /// <summary>
        /// Points salida at an output subfolder, creates it and passes it by ref; after the call it
        /// holds the extracted file's path, as the F64 test asserts.
        /// </summary>
        private datosFirma Verificar(string fichero, ref string salida)
        {
            salida = carpeta + "salida" + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(salida);
            return new CFirmaElectronica().VerificarDocumento(fichero, ref salida, carpeta);
        }

        /// <summary>
        /// Expected values come from the seller's certificate except the issuer, which names the
        /// authority that issued it; the time is compared as HoraFirma.ToString() text.
        /// </summary>
        private static void DatosDelFirmante(datosFirma datos)
        {
            Assert.Contains("CN=Autoridad de pruebas", datos.emisor);
            Assert.Equal(Ayudas.Certificado.SerialNumber, datos.numeroSerie);
            Assert.Equal(Ayudas.Certificado.Thumbprint, datos.huellaDigital);
            Assert.Equal(Ayudas.HoraFirma.ToString(), datos.fechaHoraFirma);
        }

        [Fact]
        public void F64_ExtraeLaFacturaYVerificaLaFirma()
        {
            string salida = null;
            string f64 = Ayudas.F64(carpeta + "factura.F64", "facturaF64.xml", Ayudas.Facturae("3.2"));
            // Un fichero más largo que quedó de otra vez no deja restos en el extraído
            Directory.CreateDirectory(carpeta + "salida");
            File.WriteAllText(carpeta + "salida" + Path.DirectorySeparatorChar + "facturaF64.xml", new string('x', 5000));

            datosFirma datos = Verificar(f64, ref salida);

            Assert.Equal(carpeta + "salida" + Path.DirectorySeparatorChar + "facturaF64.xml", salida);
            // Exact equality shows the 5000-character leftover was fully replaced, not partly
            // overwritten.
            Assert.Equal(Ayudas.Facturae("3.2"), File.ReadAllText(salida));
            Assert.Equal("Verificación de firma correcta", datos.validacion);
            DatosDelFirmante(datos);
            EDocumento documento = new EDocumento(salida, f64);
            Assert.Contains("Suministros Norte SL", File.ReadAllText(documento.GetNameFileHTML()));
            documento.GeneraFirmaHtml(datos);
            documento.Delete();
            // Delete must remove the extracted file and both generated pages.
            Assert.False(File.Exists(salida) || File.Exists(documento.GetNameFileHTML()) || File.Exists(documento.GetNameFirmaHTML()));
        }

        [Fact]
        public void F64ConHojaDeEstilo_LaPaginaSeHaceConElla()
        {
            string salida = null;
            string xsl = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:template match=\"/\"><p>Hoja propia: <xsl:value-of select=\"//InvoiceNumber\"/></p></xsl:template></xsl:stylesheet>";
            string f64 = Ayudas.F64(carpeta + "factura.F64", "facturaXsl.xml", Ayudas.Facturae("3.2"), xsl);

            datosFirma datos = Verificar(f64, ref salida);

            // The style sheet is saved beside the extracted file with the .xsl extension.
            Assert.Equal(Path.ChangeExtension(salida, "xsl"), datos.ficheroXsl);
            EDocumento documento = new EDocumento(salida, f64, datos.ficheroXsl);
            Assert.Contains("<p>Hoja propia: F-17</p>", File.ReadAllText(documento.GetNameFileHTML()));
        }

        [Fact]
        public void F64Alterado_NoSeValida()
        {
            string salida = null;
            string f64 = Ayudas.F64(carpeta + "factura.F64", "alterada.xml", Ayudas.Facturae("3.2"));
            // FACB64 now holds a 3.1 invoice while FIRB64 still signs the 3.2 one, so the digest
            // no longer matches.
            Ayudas.CambiarDatos(f64, Ayudas.Facturae("3.2"), Ayudas.Facturae("3.1"));

            Assert.StartsWith("El documento NO se ha podido validar", Verificar(f64, ref salida).validacion);
        }

        [Fact]
        public void NombreQueSaleDeLaCarpeta_SeRechaza()
        {
            string salida = null;
            // "../x.xml" would place the extracted file outside the output folder; it must be
            // rejected before anything is written.
            string f64 = Ayudas.F64(carpeta + "factura.F64", "../x.xml", Ayudas.Facturae("3.2"));

            Exception error = Assert.Throws<Exception>(() => Verificar(f64, ref salida));
            Assert.Equal("El nombre del fichero firmado no es válido.", error.Message);
            Assert.False(File.Exists(carpeta + "x.xml"));
        }

        [Fact]
        public void Lcf_LaFirmaEsCorrectaAunqueElCertificadoNoSeaDeConfianza()
        {
            string salida = null;
            string lcf = Ayudas.Lcf(carpeta + "factura.LCF", "facturaLC.xml", Ayudas.Ubl("380"));

            datosFirma datos = Verificar(lcf, ref salida);

            Assert.Equal(Ayudas.Ubl("380"), File.ReadAllText(salida));
            // The authority is in no trust store, so the chain check fails, yet the data is still
            // extracted and the signer shown.
            Assert.StartsWith("La verificación de firma ha fallado. ", datos.validacion);
            Assert.Contains("certificate", datos.validacion);
            DatosDelFirmante(datos);
            EDocumento documento = new EDocumento(salida, lcf);
            Assert.Contains("Arandelas", File.ReadAllText(documento.GetNameFileHTML()));
        }

        [Fact]
        public void LcfAlterado_Error()
        {
            string salida = null;
            string lcf = Ayudas.Lcf(carpeta + "factura.LCF", "facturaLC.xml", Ayudas.Ubl("380"));
            Ayudas.CambiarDatos(lcf, Ayudas.Ubl("380"), Ayudas.Ubl("381"));

            // An altered LCF ends in an exception rather than a validacion message, unlike the
            // other formats.
            Exception error = Assert.Throws<Exception>(() => Verificar(lcf, ref salida));
            Assert.StartsWith("Se ha producido un error al verificar la firma.", error.Message);
        }

        [Fact]
        public void XmlFirmadoXades_MuestraLaFacturaYElFirmante()
        {
            string fichero = carpeta + "factura.xsig";
            File.WriteAllText(fichero, Ayudas.Xades(Ayudas.Facturae("3.2")));
            // The XAdES verifier writes its signer data to a GetTempFileName file (tmp*.tmp); the
            // same count afterwards shows the program removed it.
            int temporales = Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp").Length;

            Assert.Equal(0, Ayudas.Ejecutar(out string salida, fichero));

            Assert.Contains("Validación: El documento es una firma XAdES-EPES válida", salida);
            Assert.Contains("Suministros Norte SL", Ayudas.Pagina(salida, "Documento: "));
            string firma = Ayudas.Pagina(salida, "Firma: ");
            foreach (string dato in new[] { "Vendedor de pruebas", Ayudas.Certificado.SerialNumber, "2024-03-15T10:30:00Z" })
            {
                Assert.Contains(dato, firma);
            }
            Assert.Equal(temporales, Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp").Length);
            Assert.True(File.Exists(fichero));
        }

        [Fact]
        public void XmlFirmadoXadesAlterado_FirmaNoValida()
        {
            string fichero = carpeta + "factura.xml";
            // Changing the invoice number breaks the digest of the whole-document reference.
            File.WriteAllText(fichero, Ayudas.Xades(Ayudas.Facturae("3.2")).Replace("F-17", "F-18"));

            // Passing fichero as both arguments works: the first is copied when Verificar is
            // called, before Verificar reassigns the ref one.
            Assert.StartsWith("La firma del documento no es válida. Motivo: ", Verificar(fichero, ref fichero).validacion);
        }

        [Fact]
        public void PdfFirmado_MuestraElPdfYElFirmante()
        {
            string fichero = carpeta + "factura.pdf";
            File.WriteAllBytes(fichero, Ayudas.Pdf(true));

            Assert.Equal(0, Ayudas.Ejecutar(out string salida, fichero));

            Assert.Contains("Validación: La firma del documento PDF es válida", salida);
            // The PDF page embeds the original file by its path, which is why it must still exist
            // afterwards.
            Assert.Contains("<EMBED SRC='" + fichero + "'", Ayudas.Pagina(salida, "Documento: "));
            string firma = Ayudas.Pagina(salida, "Firma: ");
            foreach (string dato in new[] { "Vendedor de pruebas", Ayudas.Certificado.Thumbprint, Ayudas.HoraFirma.ToString() })
            {
                Assert.Contains(dato, firma);
            }
            Assert.True(File.Exists(fichero));
        }

        [Fact]
        public void PdfAlteradoTrasFirmar_FirmaNoValida()
        {
            string fichero = carpeta + "factura.pdf";
            // The MediaBox lies inside the signed ranges and the replacement has the same length,
            // so the offsets still hold but the signed bytes differ.
            File.WriteAllBytes(fichero, Encoding.Latin1.GetBytes(Encoding.Latin1.GetString(Ayudas.Pdf(true)).Replace("[0 0 200 200]", "[0 0 300 300]")));

            Assert.StartsWith("La firma del documento PDF no es válida.", Verificar(fichero, ref fichero).validacion);
        }

        [Fact]
        public void PdfSinFirma_FirmaNoNecesaria()
        {
            string fichero = carpeta + "factura.pdf";
            File.WriteAllBytes(fichero, Ayudas.Pdf(false));

            // Without /ByteRange the file counts as unsigned, not as a failed signature.
            Assert.Equal("Verificación de firma no necesaria", Verificar(fichero, ref fichero).validacion);
        }
    }
}
