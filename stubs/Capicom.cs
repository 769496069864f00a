// Sustituto de CAPICOM de Microsoft (COM de Windows), que no se puede obtener aquí.
// Sólo tiene los miembros que llama eVisor para verificar las firmas LCF, y las verifica de verdad con SignedCms.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CAPICOM
{
    public enum CAPICOM_SIGNED_DATA_VERIFY_FLAG
    {
        CAPICOM_VERIFY_SIGNATURE_ONLY = 0,
        CAPICOM_VERIFY_SIGNATURE_AND_CERTIFICATE = 1
    }

    /// <summary>
    /// Mensaje firmado PKCS#7
    /// </summary>
    public interface SignedData
    {
        string Content { get; set; }
        void Verify(string SignedMessage, bool bDetached, CAPICOM_SIGNED_DATA_VERIFY_FLAG VerifyFlag);
        List<Signer> Signers { get; }
    }

    public class SignedDataClass : SignedData
    {
        private List<Signer> firmantes = new List<Signer>();

        /// <summary>
        /// Contenido firmado; como en CAPICOM, se firman los bytes UTF-16LE de la cadena
        /// </summary>
        public string Content { get; set; }

        public List<Signer> Signers
        {
            get { return firmantes; }
        }

        /// <summary>
        /// Verifica el mensaje en base64; si la firma o el certificado no son válidos lanza una excepción
        /// </summary>
        public void Verify(string SignedMessage, bool bDetached, CAPICOM_SIGNED_DATA_VERIFY_FLAG VerifyFlag)
        {
            SignedCms cms = new SignedCms(new ContentInfo(Encoding.Unicode.GetBytes(Content)), bDetached);
            cms.Decode(Convert.FromBase64String(SignedMessage));
            foreach (SignerInfo firmante in cms.SignerInfos)
            {
                firmantes.Add(new Signer(firmante));
            }
            cms.CheckSignature(VerifyFlag == CAPICOM_SIGNED_DATA_VERIFY_FLAG.CAPICOM_VERIFY_SIGNATURE_ONLY);
        }
    }

    /// <summary>
    /// Certificado de un mensaje firmado
    /// </summary>
    public class Certificate
    {
        private X509Certificate2 certificado;

        public Certificate(X509Certificate2 certificado)
        {
            this.certificado = certificado;
        }

        public string IssuerName { get { return certificado.Issuer; } }
        public string SerialNumber { get { return certificado.SerialNumber; } }
        public string SubjectName { get { return certificado.Subject; } }
        public string Thumbprint { get { return certificado.Thumbprint; } }
        public DateTime ValidFromDate { get { return certificado.NotBefore; } }
        public DateTime ValidToDate { get { return certificado.NotAfter; } }
        public int Version { get { return certificado.Version; } }
    }

    /// <summary>
    /// Firmante de un mensaje: su certificado, y sus atributos autenticados, que son la hora de la firma
    /// </summary>
    public class Signer
    {
        private List<Attribute> atributos = new List<Attribute>();

        public Signer(SignerInfo firmante)
        {
            Certificate = new Certificate(firmante.Certificate);
            foreach (CryptographicAttributeObject atributo in firmante.SignedAttributes)
            {
                if (atributo.Oid.Value == "1.2.840.113549.1.9.5")
                {
                    atributos.Add(new Attribute(((Pkcs9SigningTime)atributo.Values[0]).SigningTime));
                }
            }
        }

        public Certificate Certificate { get; private set; }
        public List<Attribute> AuthenticatedAttributes { get { return atributos; } }
    }

    public class Attribute
    {
        public Attribute(object valor)
        {
            Value = valor;
        }

        public object Value { get; private set; }
    }
}
