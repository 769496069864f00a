// Sustituto del componente Sage.ES.ERP.SignXAdES, que no está en este repositorio ni se puede obtener.
// Sólo tiene lo que llama eVisor: ValidateExt comprueba de verdad la firma envuelta con SignedXml.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Sage.ES.ERP.SignXAdES
{
    /// <summary>
    /// Verificación de documentos XML con firma XAdES
    /// </summary>
    public interface ISignXAdES
    {
        string InputFile { get; set; }
        string OutputFile { get; }
        string ErrorDescription { get; }
        void ValidateExt();
    }

    public class SignXAdES : ISignXAdES
    {
        public string InputFile { get; set; }
        public string OutputFile { get; private set; }
        public string ErrorDescription { get; private set; }

        /// <summary>
        /// Verifica la firma de InputFile con el certificado de su KeyInfo. Si es válida escribe en OutputFile
        /// un XML temporal con los datos del firmante; si no, ErrorDescription dice el motivo.
        /// </summary>
        public void ValidateExt()
        {
            ErrorDescription = "";
            XmlDocument documento = new XmlDocument();
            documento.PreserveWhitespace = true;
            documento.XmlResolver = null;
            documento.Load(InputFile);
            XmlElement nodoFirma = (XmlElement)documento.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
            SignedXml firma = new SignedXml(documento);
            firma.LoadXml(nodoFirma);

            X509Certificate2 certificado = null;
            foreach (KeyInfoClause clausula in firma.KeyInfo)
            {
                if (clausula is KeyInfoX509Data && ((KeyInfoX509Data)clausula).Certificates.Count > 0)
                {
                    certificado = (X509Certificate2)((KeyInfoX509Data)clausula).Certificates[0];
                }
            }
            if (certificado == null)
            {
                ErrorDescription = "La firma no contiene el certificado del firmante.";
                return;
            }
            if (!firma.CheckSignature(certificado, true))
            {
                ErrorDescription = "La firma no corresponde con el contenido del documento.";
                return;
            }

            XmlNode horaFirma = nodoFirma.SelectSingleNode(".//*[local-name()='SigningTime']");
            XmlDocument datos = new XmlDocument();
            XmlElement raiz = datos.CreateElement("firma");
            raiz.SetAttribute("emisor", certificado.Issuer);
            raiz.SetAttribute("fecha_firma", horaFirma == null ? "" : horaFirma.InnerText);
            raiz.SetAttribute("fecha_valido_desde", certificado.NotBefore.ToString());
            raiz.SetAttribute("fecha_valido_hasta", certificado.NotAfter.ToString());
            raiz.SetAttribute("numero_serie", certificado.SerialNumber);
            raiz.SetAttribute("sujeto", certificado.Subject);
            datos.AppendChild(raiz);
            OutputFile = Path.GetTempFileName();
            datos.Save(OutputFile);
        }
    }
}
