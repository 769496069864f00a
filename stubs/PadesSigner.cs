// Sustituto del componente Sage.PadesSigner, que no está en este repositorio ni se puede obtener.
// Sólo tiene lo que llama eVisor: VerifyPdf comprueba de verdad la firma CMS separada de un PDF con SignedCms.
using System;
using System.Formats.Asn1;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Sage.PadesSigner
{
    /// <summary>
    /// Datos de la firma de un PDF
    /// </summary>
    public class pdfSignedData
    {
        public string emisor;
        public string fechaHoraFirma;
        public string huellaDigital;
        public string nombreDescriptivo;
        public string nombreFicheroFirmado;
        public string numeroSerie;
        public string tamañoFicheroFirmado;
        public string validacion;
        public string validoDesde;
        public string validoHasta;
        public string version;
    }

    public class PadesSignerHelper
    {
        /// <summary>
        /// Verifica la firma del PDF: la firma (/Contents) es el hueco entre los dos tramos de /ByteRange,
        /// que son los datos firmados. Un PDF sin firma devuelve unos detalles con el emisor a null.
        /// </summary>
        public void VerifyPdf(string fichero, out pdfSignedData detalles)
        {
            byte[] pdf = File.ReadAllBytes(fichero);
            detalles = new pdfSignedData();
            string texto = Encoding.Latin1.GetString(pdf);
            int posicion = texto.LastIndexOf("/ByteRange");
            if (posicion == -1)
            {
                return;
            }
            int inicio = texto.IndexOf('[', posicion) + 1;
            string[] tramos = texto.Substring(inicio, texto.IndexOf(']', inicio) - inicio).Split(new char[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            int inicio1 = int.Parse(tramos[0]), longitud1 = int.Parse(tramos[1]), inicio2 = int.Parse(tramos[2]), longitud2 = int.Parse(tramos[3]);

            byte[] datos = new byte[longitud1 + longitud2];
            Array.Copy(pdf, inicio1, datos, 0, longitud1);
            Array.Copy(pdf, inicio2, datos, longitud1, longitud2);
            byte[] firma = Convert.FromHexString(texto.Substring(inicio1 + longitud1, inicio2 - inicio1 - longitud1).Trim('<', '>', ' '));
            // La firma se rellena con ceros hasta el tamaño reservado: se toma sólo su estructura DER
            AsnDecoder.ReadEncodedValue(firma, AsnEncodingRules.BER, out int contenido, out int longitud, out int leidos);

            SignedCms cms = new SignedCms(new ContentInfo(datos), true);
            cms.Decode(firma.AsSpan(0, leidos));
            SignerInfo firmante = cms.SignerInfos[0];
            X509Certificate2 certificado = firmante.Certificate;
            try
            {
                firmante.CheckSignature(true);
                detalles.validacion = "La firma del documento PDF es válida";
            }
            catch (CryptographicException e)
            {
                detalles.validacion = "La firma del documento PDF no es válida. Motivo: " + e.Message;
            }
            foreach (CryptographicAttributeObject atributo in firmante.SignedAttributes)
            {
                if (atributo.Oid.Value == "1.2.840.113549.1.9.5")
                {
                    detalles.fechaHoraFirma = ((Pkcs9SigningTime)atributo.Values[0]).SigningTime.ToString();
                }
            }
            detalles.emisor = certificado.Issuer;
            detalles.huellaDigital = certificado.Thumbprint;
            detalles.nombreDescriptivo = certificado.Subject;
            detalles.nombreFicheroFirmado = Path.GetFileName(fichero);
            detalles.numeroSerie = certificado.SerialNumber;
            detalles.tamañoFicheroFirmado = pdf.Length.ToString();
            detalles.validoDesde = certificado.NotBefore.ToString();
            detalles.validoHasta = certificado.NotAfter.ToString();
            detalles.version = certificado.Version.ToString();
        }
    }
}
