// Sustituto del control ActiveX aeatfact de la AEAT (AEATFACTLib, COM de Windows), que no se puede obtener aquí.
// Sólo tiene el miembro que llama eVisor: VERIFICA, que comprueba de verdad la firma de un fichero F64.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;

namespace AEATFACTLib
{
    /// <summary>
    /// Control de verificación de firmas F64 de la AEAT
    /// </summary>
    public class AeatFactCtlClass
    {
        /// <summary>
        /// Verifica la firma PKCS#7 separada (FIRB64) de los datos (FACB64) de un fichero F64.
        /// El contenido firmado es el SHA-1 de los datos en hexadecimal y en mayúsculas.
        /// </summary>
        /// <param name="ficheroFirma">Fichero F64</param>
        /// <param name="ficheroDatos">Fichero donde se extraen los datos</param>
        /// <returns>"00" y un mensaje si la firma es correcta; otro código de dos cifras y el motivo si no</returns>
        public string VERIFICA(string ficheroFirma, string ficheroDatos)
        {
            string texto = File.ReadAllText(ficheroFirma);
            string datos = GetEtiqueta(texto, "FACB64");
            string firma = GetEtiqueta(texto, "FIRB64");
            byte[] huella = SHA1.HashData(Convert.FromBase64String(datos));
            SignedCms cms = new SignedCms(new ContentInfo(Encoding.ASCII.GetBytes(Convert.ToHexString(huella))), true);
            try
            {
                cms.Decode(Convert.FromBase64String(firma));
                cms.CheckSignature(true);
            }
            catch (CryptographicException e)
            {
                return "02La firma no es válida. " + e.Message;
            }
            return "00Verificación de firma correcta";
        }

        // Contenido de una etiqueta: lo que sigue a <ETIQUETA> y su salto de línea hasta </ETIQUETA>
        private static string GetEtiqueta(string cadena, string etiqueta)
        {
            int inicio = cadena.IndexOf("<" + etiqueta + ">");
            int final = cadena.IndexOf("</" + etiqueta + ">");
            if (inicio == -1 || final == -1)
            {
                return "";
            }
            inicio += etiqueta.Length + 4;
            return cadena.Substring(inicio, final - inicio);
        }
    }
}
