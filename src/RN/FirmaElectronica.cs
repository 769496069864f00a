/*
 * Verifies an electronically signed file, chosen by its extension, and returns the signer's
 * certificate details, a validation message and the name and size of the signed content in a
 * datosFirma value. PDF files go through PadesSignerHelper. The .F64 and .LCF files are
 * tag-delimited text: GetEtiqueta pulls out the embedded base64 data, the signature and an
 * optional XSL, and these are written under the folder passed in outString once
 * EstaDentroDeCarpeta has accepted the target path. Those files are then checked with the AEAT
 * control plus SignedCms, or with CAPICOM. The .XML and .XSIG files go to the XAdES verifier when
 * their root has a ds:Signature child. outString carries the destination folder in and the path of
 * the signed content out, and a shared final step reads that file's name and size unless the
 * validation text says no verification was needed.
 */
using System;
using System.IO;
using System.Security;
using System.Xml;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using CAPICOM;
using AEATFACTLib;
using eVisor.RN;
using Sage.PadesSigner;


using System.Xml.Serialization;
using System.Xml.XPath;
using System.Xml.Xsl;
namespace eVisor.RN
{
	/// <summary>
	/// Descripción breve de FirmaElectronica.
    /// 
	/// </summary>
    public class CFirmaElectronica
    {
        public CFirmaElectronica()
        {
        }


        /// <summary>
        /// outString is read as the folder prefix for files extracted from .F64 and .LCF inputs and
        /// is overwritten with the path of the signed content. That is the extracted data file for
        /// those formats, fileName for PDF and signed XML, and an empty string for unsigned XML.
        /// Errors surface as a plain Exception carrying a message.
        /// </summary>
        public datosFirma VerificarDocumento(string fileName, ref string outString, string pathInicial)
        {

            // Upper-casing makes the switch match ".pdf" and ".PDF" alike.
            string extension=Path.GetExtension(fileName).ToUpper();
            XmlDocument docXml=null;
            datosFirma retorno = new datosFirma();
            // ficheroXsl starts empty so callers can tell that no stylesheet was extracted; the
            // other fields stay null until a branch fills them.
            retorno.ficheroXsl = "";
            // Filled only by the PDF branch and read after the switch when the extension is .PDF.
            pdfSignedData detalles = null;
            switch (extension)
            {

                #region Documentos pdf
                #region pdf
            	case ".PDF":
                    PadesSignerHelper verificadorPdf = new PadesSignerHelper();
                    try
                    {
                        // Any exception from the PDF verifier is replaced by a generic message, so
                        // its original detail is lost.
                        verificadorPdf.VerifyPdf(fileName, out detalles);
                    }
                    catch { throw new Exception("No se ha podido verificar la firma del documento."); }
                    break;
                #endregion
                #region firma en formato fit64
                case ".F64":
                    #region "FIT - F64"
                    try
                    {
                        AeatFactCtlClass AeatFactCtl = new AeatFactCtlClass();
                        
                        //abrir fichero y leerlo
                        StreamReader sr= File.OpenText(fileName);
                        //leer todo el fichero
                        string mitexto=sr.ReadToEnd();

                        //obtener lo que contiene las etiquetas
                        string ficheroFirmaBased64="";
                        string ficheroDatosBased64="";
                        string hojaEstilo="";
                        // The folder is kept as passed in, before NOMFIC is appended, so the
                        // resulting path can be checked against it.
                        string rutaBase=outString;
                        try
                        {
                            // NOMFIC is appended to the folder text as-is, so the folder is
                            // expected to end with a separator. A missing tag yields an empty
                            // string rather than an exception; only an opening tag without a
                            // usable closing tag reaches the catch below.
                            outString=outString + GetEtiqueta(mitexto,"NOMFIC").Trim();
                            ficheroFirmaBased64=GetEtiqueta(mitexto,"FIRB64");
                            ficheroDatosBased64=GetEtiqueta(mitexto,"FACB64");
                            hojaEstilo=GetEtiqueta(mitexto,"XSLMSK");
                        }
                        catch
                        {
                            throw new Exception("Formato de fichero firma no reconocido.\nNo se encuentra la etiqueta.");
                        }
                        // Rejects a NOMFIC value that resolves outside the given folder, such as
                        // one with ..\ segments, before anything is written.
                        if (!EstaDentroDeCarpeta(rutaBase, outString))
                        {
                            throw new Exception("El nombre del fichero firmado no es válido.");
                        }

				        //verificar con la dll del AEAT
                        string resultado=AeatFactCtl.VERIFICA(fileName,outString);
                        // A result shorter than two characters makes Substring throw, and the
                        // outer catch rewraps that error.
                        if (resultado.Substring(0,2)!="00")
                        {
                            retorno.validacion="El documento NO se ha podido validar. El formato está obsoleto.";
                        }
                        else
                        {
                            retorno.validacion = resultado.Substring(2, resultado.Length-2);
                        }

				        //crear el documento xml
				        byte[] bytes=Convert.FromBase64String(ficheroDatosBased64);
				        byte[] bytesFirma=Convert.FromBase64String(ficheroFirmaBased64);
				        // File.Create overwrites an existing file of the same name.
				        FileStream fs=File.Create(outString);
				        fs.Write(bytes,0,bytes.Length);
				        fs.Close();
				        //si en el fichero viene el fichero de conversion
				        if (hojaEstilo!="")
				        {
                            //escribirlo en fichero
					        byte []xsl=Encoding.Default.GetBytes(hojaEstilo);

                            // The stylesheet is saved beside the data file under the same name
                            // with an .xsl extension, e.g. factura.xml gives factura.xsl, and that
                            // path is returned in ficheroXsl.
                            retorno.ficheroXsl = Path.ChangeExtension(outString, "xsl");
                            FileStream xslFile = File.Create(retorno.ficheroXsl);
					        xslFile.Write(xsl,0,xsl.Length);
					        xslFile.Close();
				        }

                        // Obtenemos la huella digital de los datos.
				        SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
                        // The detached content handed to SignedCms is the upper-case hex text of
                        // the SHA-1 of the decoded data, not the data bytes themselves.
                        byte[] HuellaDigitalCalculada = sha1.ComputeHash(bytes);
						         
						        string huellaHexadecimal="";
				        for(int i=0;i<HuellaDigitalCalculada.Length;i++)
                        {
                            // Each byte becomes two upper-case hex digits, e.g. bytes 0x0A and
                            // 0xFF give "0AFF"; a 20-byte SHA-1 hash yields 40 characters.
                            huellaHexadecimal = huellaHexadecimal + HuellaDigitalCalculada[i].ToString("X2");
                        }


				        byte[] contenidoFirmado= Encoding.Default.GetBytes(huellaHexadecimal.ToUpper());

				        ContentInfo miContenido= new ContentInfo(contenidoFirmado);

				        // true marks the content as detached: the hex text above is supplied from
				        // outside the signature blob.
				        SignedCms firma= new SignedCms(miContenido, true);
                        try
                        {
                            //decodificar la firma
					        firma.Decode(bytesFirma);
					        // The certificate details below are read from the first signer only.
					        SignerInfo firmante= firma.SignerInfos[0];
					        System.Security.Cryptography.X509Certificates.X509Certificate2 certificado=firmante.Certificate;
					        retorno.emisor=certificado.GetIssuerName();
					        retorno.numeroSerie=certificado.GetSerialNumberString();
					        retorno.nombreDescriptivo=certificado.Subject;
					        retorno.huellaDigital=certificado.Thumbprint;
					        retorno.validoDesde=certificado.GetEffectiveDateString();
					        retorno.validoHasta=certificado.GetExpirationDateString();
					        retorno.version=firmante.Version.ToString();
					        foreach (CryptographicAttributeObject atributo in firmante.SignedAttributes)
					        {
						        // This OID is the PKCS #9 signing-time attribute; its first value
						        // is cast to Pkcs9SigningTime to read the time.
						        if (atributo.Oid.Value=="1.2.840.113549.1.9.5")
						        {
							        retorno.fechaHoraFirma=((System.Security.Cryptography.Pkcs.Pkcs9SigningTime)atributo.Values[0]).SigningTime.ToString();
						        }
					        }
                        }
				        catch (CryptographicException e)
				        {						
					        // retorno is a local struct, so this message is lost when the
					        // exception below is thrown; callers only see the exception text.
					        string mensaje="La verificación de firma ha fallado. ";
					        mensaje=mensaje + e.Message;
					        retorno.validacion=mensaje;
					        string mensaje2="Se ha producido un error al verificar la firma.\nNo es posible leer los datos del certificado.\n";
					        throw new Exception(mensaje2+e.Message);
				        }
                    }
                    catch (SystemException e)
                    {
                        throw new Exception(e.Message);
                    }
				    break;
                    #endregion
                #endregion
                #region Firma en formato lci
                // Uses the same tag layout and extraction as .F64, but CAPICOM checks the
                // signature against the decoded data as text.
                case ".LCF":
                    #region "Logic Control - LCF"
                    try
                    {
                        //abrir fichero y leerlo
                        StreamReader sr = File.OpenText(fileName);
						

                        //leer todo el fichero
                        string mitexto = sr.ReadToEnd();

                        //obtener lo que contiene las etiquetas
                        string ficheroFirmaBased64 = "";
                        string ficheroDatosBased64 = "";
                        string hojaEstilo = "";
                        string rutaBase = outString;
                        try
                        {
                            outString = outString + GetEtiqueta(mitexto, "NOMFIC").Trim();
                            ficheroFirmaBased64 = GetEtiqueta(mitexto, "FIRB64");
                            ficheroDatosBased64 = GetEtiqueta(mitexto, "FACB64");
                            hojaEstilo = GetEtiqueta(mitexto, "XSLMSK");
                        }
                        catch
                        {
                            throw new Exception("Formato de fichero firma no reconocido.\nNo se encuentra la etiqueta.");
                        }
                        if (!EstaDentroDeCarpeta(rutaBase, outString))
                        {
                            throw new Exception("El nombre del fichero firmado no es válido.");
                        }

                        //crear el documento xml
                        byte[] bytes = Convert.FromBase64String(ficheroDatosBased64);
                        // CAPICOM takes the content as a string, so the data is decoded with the
                        // system default code page, while the file on disk gets the raw decoded
                        // bytes.
                        string textoDocumento = Encoding.Default.GetString(bytes);

                        FileStream fs = File.Create(outString);
                        fs.Write(bytes, 0, bytes.Length);
                        fs.Close();
                        //si en el fichero viene el fichero de conversion
                        if (hojaEstilo != "")
                        {
                            byte[] xsl = Encoding.Default.GetBytes(hojaEstilo);
                            retorno.ficheroXsl = Path.ChangeExtension(outString, "xsl");
                            FileStream xslFile = File.Create(retorno.ficheroXsl);
                            xslFile.Write(xsl, 0, xsl.Length);
                            xslFile.Close();
                        }

                        CAPICOM.SignedData datosFirmados = new CAPICOM.SignedDataClass();
                        try
                        {
                            // Content must be set before Verify so the detached signature is
                            // checked against it.
                            datosFirmados.Content = textoDocumento;
                            //verificar firma (sin abrir ventanas de usuario)
                            datosFirmados.Verify(ficheroFirmaBased64, true, CAPICOM.CAPICOM_SIGNED_DATA_VERIFY_FLAG.CAPICOM_VERIFY_SIGNATURE_AND_CERTIFICATE);

                            retorno.validacion = "Verificación de firma correcta";
                        }
                        catch (Exception ex)
                        {
                            string mensaje = "La verificación de firma ha fallado. ";
                            mensaje = mensaje + ex.Message;
                            retorno.validacion = mensaje;

                            // On failure, a fresh SignedData retries with signature-only checking.
                            // If that passes, validacion keeps the first failure message, and
                            // signer data is read from the new object.
                            datosFirmados = new CAPICOM.SignedDataClass();
                            datosFirmados.Content = textoDocumento;
                            //verificar firma (sin abrir ventanas de usuario)
                            try
                            {
                                datosFirmados.Verify(ficheroFirmaBased64, true, CAPICOM.CAPICOM_SIGNED_DATA_VERIFY_FLAG.CAPICOM_VERIFY_SIGNATURE_ONLY);
                            }
                            catch (Exception e)
                            {
                                string mensaje2 = "Se ha producido un error al verificar la firma.\nNo es posible leer los datos del certificado.\n";
                                throw new Exception(mensaje2 + e.Message);
                            }
                        }

                        // With several signers, each pass overwrites the fields, so the last
                        // signer's certificate details remain.
                        foreach (CAPICOM.Signer firmanteCertificado in datosFirmados.Signers)
                        {
                            CAPICOM.Certificate certificado = firmanteCertificado.Certificate;
                            //obtener datos certificado del firmante
                            retorno.emisor = certificado.IssuerName;
                            retorno.numeroSerie = certificado.SerialNumber;
                            retorno.nombreDescriptivo = certificado.SubjectName;
                            retorno.huellaDigital = certificado.Thumbprint;
                            retorno.validoDesde = certificado.ValidFromDate.ToString();
                            retorno.validoHasta = certificado.ValidToDate.ToString();
                            retorno.version = certificado.Version.ToString();
							//Obtener fecha de la firma
                            foreach (CAPICOM.Signer firmante in datosFirmados.Signers)
                            {
                                foreach (CAPICOM.Attribute atributo in firmante.AuthenticatedAttributes)
                                {
                                    retorno.fechaHoraFirma = atributo.Value.ToString();
                                }
                            }
                        }
                    }
                    catch (SystemException e)
                    {
                        throw new Exception(e.Message);
                    }
                    #endregion
                    break;
                #endregion
                #region Firmas en formato XAdES
                // Both extensions are handled alike; only a ds:Signature element directly under
                // the root marks the document as signed.
                case ".XSIG":
                case ".XML":
                    #region Xades
                    //Comprobar si la firma es un Xades
                    try
                    {
                        docXml = new XmlDocument();
                        XmlNamespaceManager xnm = null;
                        docXml.PreserveWhitespace = true;
                        //cargar xml del documento
                        docXml.Load(fileName);
                        xnm = new XmlNamespaceManager(docXml.NameTable);
                        xnm.AddNamespace("ds", docXml.DocumentElement.GetNamespaceOfPrefix("ds"));
                        // ds is bound to the XML Signature namespace, and the Signature lookup
                        // below uses that binding.
                        xnm.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
                        //Si es una firma
                        XmlNode nodoFirma = docXml.DocumentElement.SelectSingleNode("ds:Signature", xnm);
                        if (nodoFirma != null)
                        {
                            try
                            {
                                Sage.ES.ERP.SignXAdES.ISignXAdES verificadorXAdES = new Sage.ES.ERP.SignXAdES.SignXAdES();
                                verificadorXAdES.InputFile = fileName;
                                // ValidateExt reports problems through ErrorDescription. An empty
                                // value is taken as success, and OutputFile then names an XML file
                                // whose root attributes hold the signer data.
                                verificadorXAdES.ValidateExt();
                                if (String.IsNullOrEmpty(verificadorXAdES.ErrorDescription))
                                {
                                    string ficheroDatosFirmante = verificadorXAdES.OutputFile;
                                    XmlDocument datos = new XmlDocument();
                                    datos.Load(ficheroDatosFirmante);
                                    
                                    // This branch sets neither huellaDigital nor version, so those
                                    // stay null.
                                    retorno.emisor = datos.DocumentElement.GetAttribute("emisor");
                                    retorno.fechaHoraFirma = datos.DocumentElement.GetAttribute("fecha_firma");
                                    retorno.validoDesde = datos.DocumentElement.GetAttribute("fecha_valido_desde");
                                    retorno.validoHasta = datos.DocumentElement.GetAttribute("fecha_valido_hasta");
                                    retorno.numeroSerie = datos.DocumentElement.GetAttribute("numero_serie");
                                    retorno.nombreDescriptivo = datos.DocumentElement.GetAttribute("sujeto");
                                    retorno.validacion = "El documento es una firma XAdES-EPES válida";
									// The signer data file is deleted once its attributes have
									// been copied.
									System.IO.File.Delete(ficheroDatosFirmante);
                                }
                                else
                                {
                                    retorno.validacion = "La firma del documento no es válida. Motivo: " + verificadorXAdES.ErrorDescription;
                                }

                                // The signed XML is itself the content whose name and size are
                                // reported.
                                outString = fileName;
                            }
                            catch
                            {
                                // Any error from the verifier or the data file becomes one generic
                                // exception without the underlying detail.
                                string mensaje = "La verificación de firma ha fallado. ";
                                retorno.validacion = mensaje;
                                string mensaje2 = "Se ha producido un error al verificar la firma.\nNo es posible leer los datos del certificado.\n O el documento firmado ha sido modificado.\n";
                                throw new Exception(mensaje2);
                            }
                        }
                        else
                        {
                            retorno.validacion = "Verificación de firma no necesaria";
                            // An empty outString together with the "no necesaria" text makes the
                            // final block skip the file name and size.
                            outString = "";
                        }
                    }
                    catch (SystemException e)
                    {
                        throw new Exception(e.Message);
                    }
                    #endregion
                    break;
                    #endregion
                #endregion
                // Other extensions set nothing here; the final block then reads name and size from
                // outString as it was passed in.
                default:
                    break;

            }

            if (extension == ".PDF")
            {
                // A null emisor in the PDF result is treated as an unsigned PDF; otherwise every
                // field is copied from it.
                if (detalles.emisor == null)
                {
                    retorno.validacion = "Verificación de firma no necesaria";
                }
                else
                {
                    retorno.emisor = detalles.emisor;
                    retorno.fechaHoraFirma = detalles.fechaHoraFirma;
                    retorno.ficheroXsl = "";
                    retorno.huellaDigital = detalles.huellaDigital;
                    retorno.nombreDescriptivo = detalles.nombreDescriptivo;
                    retorno.nombreFicheroFirmado = detalles.nombreFicheroFirmado;
                    retorno.numeroSerie = detalles.numeroSerie;
                    retorno.tamañoFicheroFirmado = detalles.tamañoFicheroFirmado;
                    retorno.validacion = detalles.validacion;
                    retorno.validoDesde = detalles.validoDesde;
                    retorno.validoHasta = detalles.validoHasta;
                    retorno.version = detalles.version;
                }
                outString = fileName;

            }
			// This exact text, set by the unsigned-XML and unsigned-PDF paths, is the only signal
			// for skipping name and size, so every copy of the string must match.
			if (retorno.validacion=="Verificación de firma no necesaria")
			{
				retorno.nombreFicheroFirmado="";
				retorno.tamañoFicheroFirmado="";
			}
			else
			{
				//Nombre del fichero firmado
				retorno.nombreFicheroFirmado=Path.GetFileName(outString);
                // FileInfo.Length throws if outString does not name an existing file, and that
                // exception ends the method.
                retorno.tamañoFicheroFirmado = new FileInfo(outString).Length.ToString();
			}
                            
            return retorno;
        }

        #region "Métodos utilizados"
        //funciones utilizadas
        private static bool EstaDentroDeCarpeta(string rutaBase, string ruta)
        {
            // Appending "x" makes GetDirectoryName return the folder itself when rutaBase ends
            // with a separator, e.g. "C:\temp\" gives "C:\temp", and its parent otherwise.
            // GetFullPath also resolves relative and .. segments.
            string carpeta = Path.GetDirectoryName(Path.GetFullPath(rutaBase + "x"));
            // A single trailing separator keeps a sibling such as C:\tempx\a.xml from matching the
            // prefix of C:\temp.
            carpeta = carpeta.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The candidate is normalised too, so C:\temp\..\win\a.xml becomes C:\win\a.xml and
            // fails; the comparison ignores case.
            return Path.GetFullPath(ruta).StartsWith(carpeta, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Returns the text between the first opening tag and the first closing tag, skipping two
        /// characters after the opening tag. A missing opening tag gives an empty string, while a
        /// missing closing tag, or one before the start of the text, makes Substring throw.
        /// </summary>
        private string GetEtiqueta(string cadena,string etiqueta)
        {
            string etiquetaInicio="<"+etiqueta+">";
            string etiquetaCierre="</"+etiqueta+">";
            // For "FIRB64", the opening tag "<FIRB64>" is 8 characters long, so the text starts 10
            // characters after the tag's position.
            int lenInicio = etiquetaInicio.Length + 2;
            int inicio=cadena.IndexOf(etiquetaInicio);
            if (inicio==-1)
            {
                return "";
            }
            else
            {
                int inicioTexto=inicio+lenInicio;
                // The closing tag is searched from the start of the string, not from the opening
                // tag.
                int final=cadena.IndexOf(etiquetaCierre);
                return cadena.Substring(inicioTexto,final-inicioTexto);
            }
        }
        #endregion
    }

    /// <summary>
    /// Values are assigned explicitly, so each name keeps its number if members are reordered.
    /// </summary>
    public enum TipoFirma
	{
		SP = 0,
		LOGIC_CONTROL = 1,
		XAdES = 2,
		NINGUNA = 3,
		PDF = 4
	}

	public enum TipoDocumento
	{
		XML_UBL = 0,
		PDF = 1,
		XML = 2
	}

	/// <summary>
	/// No member has the value 2.
	/// </summary>
	public enum TipoDocumentoOrigen
	{
		FACTURA = 0,
		ABONO = 1,
		FACTURA_RECTIFICATIVA = 3,
		DOCUMENTO = 4
	}

	public enum TipoFormatoXML
	{
		UBL = 0,
		AEAT_3_0 = 1,
		AEAT_3_1 = 2,
		DESCONOCIDO = 3,
		/// <summary>
		/// AEAT_3_2 is 4, after DESCONOCIDO, so the numbers do not follow version order.
		/// </summary>
		AEAT_3_2 = 4
	}

	public enum TipoRespuesta
	{
		Aceptar = 0,
		Rechazar = 1,
		Comentario = 2
	}

    /// <summary>
    /// Every field is a string, dates and sizes included. VerificarDocumento returns the struct by
    /// value, and which fields it sets depends on the signature format handled.
    /// </summary>
    public struct datosFirma
    {
        public string emisor;
        public string numeroSerie;
        public string nombreDescriptivo;
        public string huellaDigital;
        public string validoDesde;
        public string validoHasta;
        public string version;
        public string fechaHoraFirma;
        public string validacion;
        public string nombreFicheroFirmado;
        public string tamañoFicheroFirmado;
        public string ficheroXsl;
    }
}
