/*
 * Turns a signed document into a file that can be shown, using the temp directory for its output.
 * A constructor sets the signature type from the signature file's extension, and for .xml and
 * .xsig files it checks for a top-level ds:Signature. It then either moves a PDF into the temp
 * folder or loads the XML. For XML it detects the format from a FileHeader/SchemaVersion of
 * 3.0–3.2 or from the UBL root namespace, reads the invoice number, document kind, customer and
 * e-mail addresses, and runs an XSLT into an HTML file. The recorded file names then serve the
 * getters, Delete's cleanup, and EnviarRespuesta, which mails an answer to the seller address read
 * from the XML.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using System.Xml.XPath;
using System.Xml.Xsl;
using eVisor.Tools.MAPI32;

namespace eVisor.RN
{
    /// <summary>
    /// Clase que almacena un documento de la clase eVisor
    /// </summary>
    public class EDocumento
    {
        /// <summary>
        /// Loaded XML; it is replaced on each EDocumentoXml call and is only used to build the
        /// namespace manager and the root node.
        /// </summary>
        private XmlDocument xmlDoc;
        /// <summary>
        /// Built lazily by CargarNameSpace the first time a UBL document is read, then reused for
        /// this instance.
        /// </summary>
        private XmlNamespaceManager nameSpaceManager;
        private XmlNode nodoRaiz;
        /// <summary>
        /// Stays null unless a seller e-mail node was found; PuedoResponder and EnviarRespuesta
        /// both test it against null.
        /// </summary>
        private string eMailRemitente;
        private string numeroFactura;
        private string cliente;
        private string emailCliente;
        /// <summary>
        /// File the XSLT reads from disk; for PDFs it is set by GenerarHTMLFromPdf instead, and
        /// Delete removes it for some signature types.
        /// </summary>
        private string nameFileSigned;
        /// <summary>
        /// File the caller displays: either the transformed HTML or, for PDFs, the moved PDF itself
        /// or an HTML wrapper around it.
        /// </summary>
        private string nameFileHTML;
        private string nameFirmaHTML;
        private string nameFileSign;
        /// <summary>
        /// Chosen in the constructors: PDF, XML, or XML_UBL, the last set for signed XML in the
        /// three-argument constructor.
        /// </summary>
        private TipoDocumento tipoDocumento;
        private TipoDocumentoOrigen tipoDocumentoOrigen;
        private TipoFormatoXML tipoFormatoXML;
        /// <summary>
        /// Set only from the signature file's extension, plus a ds:Signature check for .xml and
        /// .xsig files; Delete uses it to decide whether temporary files are removed.
        /// </summary>
        private TipoFirma tipoFirma;
        private string nameFileXsl;


        /// <summary>
        /// Variant with a caller-supplied XSLT path; unlike the two-argument constructor it has no
        /// .PDF signature case, so a PDF signature file is rejected by the default branch.
        /// </summary>
        public EDocumento(string nameFile, string nameFileSign, string nameFileXsl)
        {
            // Runs first so the name fields hold "" rather than null if a later step throws.
            Inicializa();
            this.nameFileXsl = nameFileXsl;
            switch (Path.GetExtension(nameFileSign).ToUpper())
            {
                case ".F64":
                    tipoFirma = TipoFirma.SP;
                    break;
                case ".LCF":
                    tipoFirma = TipoFirma.LOGIC_CONTROL;
                    break;
                case ".XSIG":
                case ".XML":
                    // Loads the signature file as XML; a load failure escapes as the XmlDocument
                    // exception, not as one of this class's messages.
                    if (EstaFirmadoXAdES(nameFileSign))
                    {
                        tipoFirma = TipoFirma.XAdES;
                    }
                    else
                    {
                        tipoFirma = TipoFirma.NINGUNA;
                    }
                    // For XML signatures the signature file is itself the document, so the
                    // extension tested below becomes .xml or .xsig and the XML branch is always
                    // taken.
                    nameFile = nameFileSign;
                    break;
                default:
                    throw new Exception("El documento que intenta visualizar no está firmado por productos de SAGE.");
            }
            this.nameFileSign = nameFileSign;
            // Second pass decides how the document is shown; only PDF and XML-type extensions are
            // accepted.
            switch (Path.GetExtension(nameFile).ToUpper())
            {
                case ".PDF":
                    tipoDocumento = TipoDocumento.PDF;
                    // File.Move throws if the destination exists, so any previous copy at the temp
                    // path is deleted first. The destination is the temp path with nameFile
                    // appended as given, so it is meant for a bare file name.
                    if (System.IO.File.Exists(System.IO.Path.GetTempPath() + nameFile))
                    {
                        System.IO.File.Delete(System.IO.Path.GetTempPath() + nameFile);
                    }
                    System.IO.File.Move(nameFile, System.IO.Path.GetTempPath() + nameFile);
                    // A PDF is not converted; the moved file is shown directly.
                    this.nameFileHTML = System.IO.Path.GetTempPath() + nameFile;
                    break;
                case ".XSIG":
                case ".XML":
                    // A signed XML is tagged XML_UBL and an unsigned one XML; both go through the
                    // same transform with the given XSLT.
                    if (tipoFirma != TipoFirma.NINGUNA)
                    {
                        tipoDocumento = TipoDocumento.XML_UBL;
                    }
                    else
                    {
                        tipoDocumento = TipoDocumento.XML;
                    }
                    this.EDocumentoXml(nameFile, nameFileXsl);//Fichero firmado con extesión .xml
                    break;
                default:
                    throw new Exception("El documento que intenta visualizar no tiene estructura reconocida por eVisor. \nDebe ser con extension xml o pdf");
            }
        }

        /// <summary>
        /// Constructor que genera el documento
        /// </summary>
        /// <param name="nameFile">Fichero a mostrar</param>
        /// <param name="nameFileSign">Fichero que contiene la firma</param>
        public EDocumento(string nameFile, string nameFileSign)
        {
            Inicializa();
            switch (Path.GetExtension(nameFileSign).ToUpper())
            {
                case ".PDF":
                    tipoFirma = TipoFirma.PDF;
                    break;
                case ".F64":
                    tipoFirma = TipoFirma.SP;
                    break;
                case ".LCF":
                    tipoFirma = TipoFirma.LOGIC_CONTROL;
                    break;
                case ".XSIG":
                case ".XML":
                    if (EstaFirmadoXAdES(nameFileSign))
                    {
                        tipoFirma = TipoFirma.XAdES;
                    }
                    else
                    {
                        tipoFirma = TipoFirma.NINGUNA;
                    }
                    break;
                default:
                    throw new Exception("El documento que intenta visualizar no está firmado por productos de SAGE.");
            }
            this.nameFileSign = nameFileSign;
            string ext = Path.GetExtension(nameFileSign).ToUpper();
            // Any XML-type signature short-circuits here: the type is always XML, even for XAdES,
            // and the second extension switch below is skipped.
            if (ext == ".XML" || ext == ".XSIG")
            {
                tipoDocumento = TipoDocumento.XML;
                // A blank document name means the signature file is also the document. Example:
                // ("", "inv.xsig") loads "inv.xsig".
                if (nameFile.Trim() == "")
                {
                    nameFile = nameFileSign;
                }

                this.EDocumentoXml(nameFile);//Fichero firmado con extesión .xml
                return;

            }
            switch (Path.GetExtension(nameFile).ToUpper())
            {
                case ".PDF":
                    tipoDocumento = TipoDocumento.PDF;
                    // A PDF-signed PDF, or a PDF already under the temp path, is shown in place.
                    // Any other PDF is moved into the temp folder, with an older copy there
                    // deleted first so Move does not fail.
                    if ((tipoFirma == TipoFirma.PDF) || (nameFile.Contains(Path.GetTempPath())))
                    {
                        this.nameFileHTML = nameFile;
                    }
                    else
                    {
                        if (System.IO.File.Exists(System.IO.Path.GetTempPath() + nameFile))
                        {
                            System.IO.File.Delete(System.IO.Path.GetTempPath() + nameFile);
                        }
                        System.IO.File.Move(nameFile, System.IO.Path.GetTempPath() + nameFile);
                        this.nameFileHTML = System.IO.Path.GetTempPath() + nameFile;
                    }
                    break;
                // Only .xml reaches this case, because .xsig signature files returned earlier; a
                // .xsig document with a non-XML signature falls to the default and throws.
                case ".XML":
                    tipoDocumento = TipoDocumento.XML_UBL;
                    this.EDocumentoXml(nameFile);//Fichero firmado con extesión .xml
                    break;
                default:
                    throw new Exception("El documento que intenta visualizar no tiene estructura reconocida por eVisor. \nPuede utilizar la opción extraer fichero");
            }
        }

        /// <summary>
        /// Sets the four file-name fields to "", which Delete and callers compare against. The
        /// e-mail and customer fields are left null, which PuedoResponder relies on.
        /// </summary>
        private void Inicializa()
        {
            this.nameFileSigned = "";
            this.nameFileHTML = "";
            this.nameFirmaHTML = "";
            this.nameFileSign = "";
        }

        /// <summary>
        /// Inicializa un objeto del tipo eDocumento
        /// </summary>
        public EDocumento()
        {
            Inicializa();
        }




        /// <summary>
        /// Almacena un documento en el objeto eDocumento
        /// </summary>
        /// <param name="nameFile">Nombre de fichero del documento</param>
        public void EDocumentoXml(string nameFile, string nameFileXsl)
        {

            this.xmlDoc = new XmlDocument();
            // With no resolver, DTDs and external entities referenced by the file are not fetched
            // while loading.
            this.xmlDoc.XmlResolver = null;
            try
            {
                this.xmlDoc.Load(nameFile);
            }
            catch
            {
                // Any load error is replaced by a generic format message and its detail is
                // dropped.
                throw new Exception("El documento firmado no tiene estructura XML/UBL. \nFormato desconocido");
            }
            // Recorded before the transform because GenerarHTML reads this path from disk rather
            // than using the loaded document, and names its output after it.
            this.nameFileSigned = nameFile;
            this.nodoRaiz = xmlDoc.DocumentElement;

            this.CargarTipoFormatoXml();

            this.CargarDatos();
            // The XSLT is not checked against the detected format here; an unknown format still
            // loads no fields and goes straight to the transform.
            this.GenerarHTML(nameFileXsl);

        }
        /// <summary>
        /// Same loading steps, but the stylesheet comes from an "xsl" folder under the process's
        /// current directory, so results depend on the working directory at call time.
        /// </summary>
        public void EDocumentoXml(string nameFile)
        {

            this.xmlDoc = new XmlDocument();
            this.xmlDoc.XmlResolver = null;
            try
            {
                this.xmlDoc.Load(nameFile);
            }
            catch
            {
                throw new Exception("El documento firmado no tiene estructura XML/UBL. \nFormato desconocido");
            }
            this.nameFileSigned = nameFile;
            this.nodoRaiz = xmlDoc.DocumentElement;

            this.CargarTipoFormatoXml();

            // Starts from the current directory; every case below replaces this field with the
            // full stylesheet path.
            this.nameFileXsl = System.Environment.CurrentDirectory;
            switch (tipoFormatoXML)
            {
                case TipoFormatoXML.AEAT_3_0:
                    nameFileXsl = Path.Combine(nameFileXsl, "xsl", "FacturaeAEAT30.xsl");
                    break;
                case TipoFormatoXML.AEAT_3_1:
                    nameFileXsl = Path.Combine(nameFileXsl, "xsl", "FacturaeAEAT31.xsl");
                    break;
                case TipoFormatoXML.AEAT_3_2:
                    nameFileXsl = Path.Combine(nameFileXsl, "xsl", "FacturaeAEAT32.xsl");
                    break;
                case TipoFormatoXML.UBL:
                    // For UBL only the LOGIC_CONTROL signature gets its own stylesheet; SP and
                    // every other signature type use eFactura.xsl.
                    switch (tipoFirma)
                    {
                        case TipoFirma.SP:
                        default:
                            nameFileXsl = Path.Combine(nameFileXsl, "xsl", "eFactura.xsl");
                            break;
                        case TipoFirma.LOGIC_CONTROL:
                            nameFileXsl = Path.Combine(nameFileXsl, "xsl", "eFacturaLC.xsl");
                            break;
                    }
                    break;
                // Unknown formats stop here, before any field is read or any HTML is written.
                case TipoFormatoXML.DESCONOCIDO:
                    throw new Exception("El documento que intenta visualizar no tiene estructura reconocida por eVisor. \nPuede utilizar la opción extraer fichero");
            }

            this.CargarDatos();
            this.GenerarHTML(nameFileXsl);

        }

        /// <summary>
        /// Removes the temporary files created for a document. It does nothing when the signature
        /// type is NINGUNA, PDF or XAdES, so those files are left on disk.
        /// </summary>
        public void Delete()
        {
            if ((tipoFirma != TipoFirma.NINGUNA) && (tipoFirma != TipoFirma.PDF) && (tipoFirma != TipoFirma.XAdES))
            {
                // The "" checks work because Inicializa set every name field before any step could
                // fail.
                if (nameFileHTML != "")
                {
                    System.IO.File.Delete(nameFileHTML);
                }

                if (nameFileSigned != "")
                {
                    System.IO.File.Delete(nameFileSigned);
                }

                if (nameFirmaHTML != "")
                {
                    System.IO.File.Delete(nameFirmaHTML);
                }
                // When the signed file's path does not contain the temp path, a copy named as the
                // temp path followed by that name is also removed if it exists.
                if (!(nameFileSigned.Contains(Path.GetTempPath())))
                {
                    if (System.IO.File.Exists(System.IO.Path.GetTempPath() + nameFileSigned))
                    {
                        System.IO.File.Delete(System.IO.Path.GetTempPath() + nameFileSigned);
                    }
                }
            }
        }


        /// <summary>
        /// Nombre de fichero HTML
        /// </summary>
        /// <returns>Nombre del fichero HTML</returns>
        public string GetNameFileHTML()
        {
            return nameFileHTML;
        }

        /// <summary>
        /// Nombre del fichero de la firma
        /// </summary>
        /// <returns></returns>
        public string GetNameFileSign()
        {
            return nameFileSign;
        }

        /// <summary>
        /// Nombre del fichero que se ha firmado
        /// </summary>
        /// <returns></returns>
        public string GetNameFileSigned()
        {
            return nameFileSigned;
        }

        /// <summary>
        /// Nombre del fichero HTML que contiene la firma
        /// </summary>
        /// <returns></returns>
        public string GetNameFirmaHTML()
        {
            return nameFirmaHTML;
        }

        /// <summary>
        /// Builds the answer text and sends it through the Mapi wrapper. The wording agrees with
        /// the document kind: feminine "a la … Aceptada" for invoices and masculine "al … Aceptado"
        /// for Abono and Documento. Example: an ABONO numbered 12, rejected with cause "x", gives
        /// the body "Abono Nº 12\nRechazado por el cliente &lt;cliente&gt;\n\nCausa del
        /// rechazo:\nx" and the subject "Respuesta Abono Nº 12".
        /// </summary>
        public void EnviarRespuesta(TipoRespuesta tipoRespuesta, string texto)
        {
            string texto_mail = "";
            string nombreDocumento, textoAceptado, textoRechazado;
            string conjuncion = "a la";
            textoAceptado = "Aceptada";
            textoRechazado = "Rechazada";
            // tipoDocumentoOrigen is only set by CargarDatos. For a PDF it keeps its default
            // value, which leads to the wording for that value or to the Documento default.
            switch (tipoDocumentoOrigen)
            {
                case TipoDocumentoOrigen.FACTURA:
                    nombreDocumento = "Factura";
                    break;
                case TipoDocumentoOrigen.FACTURA_RECTIFICATIVA:
                    nombreDocumento = "Factura Rectificativa";
                    break;
                case TipoDocumentoOrigen.ABONO:
                    nombreDocumento = "Abono";
                    conjuncion = "al";
                    textoAceptado = "Aceptado";
                    textoRechazado = "Rechazado";
                    break;
                case TipoDocumentoOrigen.DOCUMENTO:
                    nombreDocumento = "Documento";
                    conjuncion = "al";
                    textoAceptado = "Aceptado";
                    textoRechazado = "Rechazado";
                    break;
                default:
                    nombreDocumento = "Documento";
                    conjuncion = "al";
                    textoAceptado = "Aceptado";
                    textoRechazado = "Rechazado";
                    break;
            }
            switch (tipoRespuesta)
            {
                case TipoRespuesta.Aceptar:
                    texto_mail = nombreDocumento + " Nº " + numeroFactura + "\n" + textoAceptado + " por el cliente " + cliente;
                    break;
                case TipoRespuesta.Comentario:
                    // Only the comment form uses the conjunction; the accept and reject forms put
                    // the number first.
                    texto_mail = "Comentario respecto " + conjuncion + " " + nombreDocumento + " Nº " + numeroFactura + " del Cliente " + cliente + ":";
                    texto_mail += "\n\n" + texto;
                    break;
                case TipoRespuesta.Rechazar:
                    texto_mail = nombreDocumento + " Nº " + numeroFactura + "\n" + textoRechazado + " por el cliente " + cliente;
                    texto_mail += "\n\n" + "Causa del rechazo:\n" + texto;
                    break;
            }


            Mapi mapi = new Mapi();
            if (!mapi.Logon(IntPtr.Zero))
            {
                throw new Exception(mapi.Error());
            }
            // The sender address is added as a recipient only when the XML supplied one; otherwise
            // Send is called with no recipient added here.
            if (eMailRemitente != null)
            {
                mapi.AddRecip(eMailRemitente, null, false);
            }
            // The error text is read before Logoff and then thrown, so a failed send still ends
            // the session. A failed Logon throws without a Logoff.
            if (!mapi.Send("Respuesta " + nombreDocumento + " Nº " + numeroFactura, texto_mail, true))
            {
                string strError = mapi.Error();
                mapi.Logoff();
                throw new Exception(strError);
            }
            mapi.Logoff();

        }

        /// <summary>
        /// Accept and reject need no free text, so this overload passes an empty string.
        /// </summary>
        public void EnviarRespuesta(TipoRespuesta tipoRespuesta)
        {
            EnviarRespuesta(tipoRespuesta, "");
        }

        /// <summary>
        /// Sets tipoFormatoXML from content alone. A FileHeader/SchemaVersion child decides the
        /// AEAT version. Without one, the root's default xmlns must equal the UBL Invoice-1.0 URI
        /// exactly.
        /// </summary>
        private void CargarTipoFormatoXml()
        {
            tipoFormatoXML = TipoFormatoXML.DESCONOCIDO;
            // The unprefixed XPath matches only a child element in no namespace.
            XmlNode nodoCabecera = nodoRaiz.SelectSingleNode("FileHeader");
            XmlNode nodoVersion = null;
            if (nodoCabecera != null)
            {
                nodoVersion = nodoCabecera.SelectSingleNode("SchemaVersion");
            }

            if (nodoVersion != null)
            {
                // A SchemaVersion other than 3.0, 3.1 or 3.2 leaves the format DESCONOCIDO. The
                // UBL test below is not tried in that case, because a version node was found.
                switch (nodoVersion.InnerText)
                {
                    case "3.0":
                        tipoFormatoXML = TipoFormatoXML.AEAT_3_0;
                        break;
                    case "3.1":
                        tipoFormatoXML = TipoFormatoXML.AEAT_3_1;
                        break;
                    case "3.2":
                        tipoFormatoXML = TipoFormatoXML.AEAT_3_2;
                        break;
                }
            }
            else
            {
                // Only an unprefixed default namespace declaration on the root counts. A root that
                // binds the UBL namespace through a prefix is reported as DESCONOCIDO.
                XmlAttribute xmlAtributo = nodoRaiz.Attributes["xmlns"];
                if (xmlAtributo != null && xmlAtributo.Value == "urn:oasis:names:specification:ubl:schema:xsd:Invoice-1.0")
                {
                    tipoFormatoXML = TipoFormatoXML.UBL;
                }
                else
                {
                    tipoFormatoXML = TipoFormatoXML.DESCONOCIDO;
                }

            }

        }

        /// <summary>
        /// Reads the number, document kind, customer and e-mails for the detected format. Unknown
        /// formats load nothing. A missing required node ends in a NullReferenceException that the
        /// catch below turns into the generic format message.
        /// </summary>
        private void CargarDatos()
        {
            try
            {
                
                // Reset before each load so that the concatenation below starts from "".
                cliente = "";
                numeroFactura = "";

                switch (tipoFormatoXML)
                {
                    case TipoFormatoXML.UBL:
                        CargarNameSpace();

                        // ID and InvoiceTypeCode are required; optional nodes below are only read
                        // when present.
                        numeroFactura = nodoRaiz.SelectSingleNode("default:ID", nameSpaceManager).InnerText;

                        XmlNode xmlNode = nodoRaiz.SelectSingleNode("default:InvoiceTypeCode", nameSpaceManager);
                        // Codes other than 380, 384 and 381 map to DOCUMENTO. Example: "381" gives
                        // ABONO, which switches EnviarRespuesta to masculine wording.
                        switch (xmlNode.InnerText)
                        {
                            case "380":
                                tipoDocumentoOrigen = TipoDocumentoOrigen.FACTURA;
                                break;
                            case "384":
                                tipoDocumentoOrigen = TipoDocumentoOrigen.FACTURA_RECTIFICATIVA;
                                break;
                            case "381":
                                tipoDocumentoOrigen = TipoDocumentoOrigen.ABONO;
                                break;
                            default:
                                tipoDocumentoOrigen = TipoDocumentoOrigen.DOCUMENTO;
                                break;
                        }

                        if ((xmlNode = nodoRaiz.SelectSingleNode("cac:SellerParty/cac:Party/cac:Contact/cbc:ElectronicMail", nameSpaceManager)) != null)
                        {
                            eMailRemitente = xmlNode.InnerText;
                        }
                        if ((xmlNode = nodoRaiz.SelectSingleNode("cac:BuyerParty/cac:Party/cac:Contact/cbc:ElectronicMail", nameSpaceManager)) != null)
                        {
                            emailCliente = xmlNode.InnerText;
                        }
                        // cliente becomes "<account> - <name>". Example: account "C1" and name "X"
                        // give "C1 - X". With no account node it becomes " - X".
                        if ((xmlNode = nodoRaiz.SelectSingleNode("cac:BuyerParty/cac:SellerAssignedAccountID", nameSpaceManager)) != null)
                        {
                            cliente = xmlNode.InnerText;
                        }
                        if ((xmlNode = nodoRaiz.SelectSingleNode("cac:BuyerParty/cac:Party/cac:PartyName/cbc:Name", nameSpaceManager)) != null)
                        {
                            cliente = cliente + " - " + xmlNode.InnerText;
                        }
                        break;
                    case TipoFormatoXML.AEAT_3_0:
                    case TipoFormatoXML.AEAT_3_1:
                    case TipoFormatoXML.AEAT_3_2:
                        this.CargarDatosFacturaAEAT();
                        break;
                }

            }
            catch
            {
                throw new Exception("El documento firmado no tiene estructura XML/UBL. \nFormato desconocido");
            }


        }

        /// <summary>
        /// Reads an AEAT-layout invoice with unprefixed paths. InvoiceNumber and InvoiceClass must
        /// exist, or a NullReferenceException is thrown. Only CargarDatos wraps that exception into
        /// the format message.
        /// </summary>
        protected void CargarDatosFacturaAEAT()
        {
            numeroFactura = nodoRaiz.SelectSingleNode("Invoices/Invoice/InvoiceHeader/InvoiceNumber").InnerText;
            XmlNode xmlNode;
            xmlNode = nodoRaiz.SelectSingleNode("Invoices/Invoice/InvoiceHeader/InvoiceClass");
            // "OO" maps to FACTURA, "OR" to FACTURA_RECTIFICATIVA, and anything else to DOCUMENTO.
            // ABONO is never set for this format.
            switch (xmlNode.InnerText)
            {
                case "OO":
                    tipoDocumentoOrigen = TipoDocumentoOrigen.FACTURA;
                    break;
                case "OR":
                    tipoDocumentoOrigen = TipoDocumentoOrigen.FACTURA_RECTIFICATIVA;
                    break;
                default:
                    tipoDocumentoOrigen = TipoDocumentoOrigen.DOCUMENTO;
                    break ;
            }
            // For each party the LegalEntity contact is preferred and Individual is the fallback.
            // A missing node leaves the field unchanged.
            if ((xmlNode = nodoRaiz.SelectSingleNode("Parties/SellerParty/LegalEntity/ContactDetails/ElectronicMail")) != null)
            {
                eMailRemitente = xmlNode.InnerText;
            }
            else if ((xmlNode = nodoRaiz.SelectSingleNode("Parties/SellerParty/Individual/ContactDetails/ElectronicMail")) != null)
            {
                eMailRemitente = xmlNode.InnerText;
            }
            if ((xmlNode = nodoRaiz.SelectSingleNode("Parties/BuyerParty/LegalEntity/ContactDetails/ElectronicMail")) != null)
            {
                emailCliente = xmlNode.InnerText;
            }
            else if ((xmlNode = nodoRaiz.SelectSingleNode("Parties/BuyerParty/Individual/ContactDetails/ElectronicMail")) != null)
            {
                emailCliente = xmlNode.InnerText;
            }
            if ((xmlNode = nodoRaiz.SelectSingleNode("Parties/BuyerParty/LegalEntity/CorporateName")) != null)
            {
                // Appends to the value that CargarDatos reset to "", so cliente holds just the
                // company or person name.
                cliente = cliente + xmlNode.InnerText;
            }
            else if ((xmlNode = nodoRaiz.SelectSingleNode("Parties/BuyerParty/Individual/Name")) != null)
            {
                cliente = cliente + xmlNode.InnerText;
            }

        }

        /// <summary>
        /// Built once per instance. XPath 1.0 has no default namespace, so the UBL namespace is
        /// bound to the prefix "default" to reach elements such as ID. The other prefixes take
        /// whatever URIs the root element declares for them.
        /// </summary>
        private void CargarNameSpace()
        {
            if (this.nameSpaceManager == null)
            {
                this.nameSpaceManager = new XmlNamespaceManager(xmlDoc.NameTable);
                nameSpaceManager.AddNamespace("udt", nodoRaiz.GetNamespaceOfPrefix("udt"));
                nameSpaceManager.AddNamespace("sdt", nodoRaiz.GetNamespaceOfPrefix("sdt"));
                nameSpaceManager.AddNamespace("cur", nodoRaiz.GetNamespaceOfPrefix("cur"));
                nameSpaceManager.AddNamespace("ccts", nodoRaiz.GetNamespaceOfPrefix("ccts"));
                nameSpaceManager.AddNamespace("cac", nodoRaiz.GetNamespaceOfPrefix("cac"));
                nameSpaceManager.AddNamespace("cbc", nodoRaiz.GetNamespaceOfPrefix("cbc"));
                nameSpaceManager.AddNamespace("xsi", nodoRaiz.GetNamespaceOfPrefix("xsi"));
                nameSpaceManager.AddNamespace("schemaLocation", nodoRaiz.GetNamespaceOfPrefix("schemaLocation"));
                nameSpaceManager.AddNamespace("default", "urn:oasis:names:specification:ubl:schema:xsd:Invoice-1.0");
            }
        }

     
        /// <summary>
        /// Reorders a year-first date string into dd/mm/yy form using fixed positions. Example:
        /// "1234-56-78" gives "78/56/34". The input must have at least 7 characters, or Substring
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public string FormatoFecha(string fecha)
        {
            return fecha.Substring(fecha.Length - 2, 2) + "/" + fecha.Substring(5, 2) + "/" + fecha.Substring(2, 2);
        }

        /// <summary>
        /// Genera el fichero HTML y lo guarda en el directorio temporal
        /// </summary>
        /// <returns>Nombre del fichero que se tiene que mostrar en el navegador</returns>
        /// <param name="nameFileXSL"></param>
        private string GenerarHTML(string nameFileXSL)
        {
            // Arguments are (enableDocumentFunction: false, enableScript: true): the XSLT
            // document() function is off and embedded script blocks are allowed. Imports and
            // includes in the stylesheet resolve through the URL resolver passed below.
            XsltSettings xsltSetting = new XsltSettings(false, true);
            XslCompiledTransform myXslTrans = new XslCompiledTransform();
            XmlUrlResolver urlResolver = new XmlUrlResolver();

            try
            {
                myXslTrans.Load(nameFileXSL, xsltSetting, urlResolver);
            }
            catch (SystemException)
            {
                throw new Exception("Error al cargar la plantilla xslt");
            }

            // Output is the temp path plus the signed file's base name plus ".html". Example:
            // "F1.xml" gives "<temp>F1.html". A later document with the same base name overwrites
            // it.
            this.nameFileHTML = System.IO.Path.GetTempPath() + System.IO.Path.GetFileNameWithoutExtension(nameFileSigned) + ".html";
            try
            {
                // The transform reads the file from disk, not the XmlDocument already in memory.
                myXslTrans.Transform(nameFileSigned, nameFileHTML);
            }
            catch 
            {
                throw new Exception("Error en la transformación de datos con la plantilla");                
            }

            return this.nameFileHTML;
        }

        /// <summary>
        /// Wraps a PDF in a one-tag HTML page (an EMBED element sized ancho by alto) in the temp
        /// folder. It also records the PDF as nameFileSigned, so Delete later removes the PDF for
        /// the signature types it handles.
        /// </summary>
        public string GenerarHTMLFromPdf(string nameFilePdf, long ancho, long alto)
        {
            this.nameFileHTML = System.IO.Path.GetTempPath() + System.IO.Path.GetFileNameWithoutExtension(nameFilePdf) + ".html";
            if (System.IO.File.Exists(nameFileHTML))
            {
                try
                {
                    // A failed delete is ignored, and OpenWrite then writes over the existing file
                    // from its start.
                    System.IO.File.Delete(nameFileHTML);
                }
                catch {}
            }
            System.IO.FileStream archivo = System.IO.File.OpenWrite(this.nameFileHTML);
            nameFileSigned = nameFilePdf;
            // The path is HTML-encoded because it goes inside single-quoted attributes.
            string texto = "<EMBED SRC='" + System.Net.WebUtility.HtmlEncode(nameFilePdf) + "' width=" + ancho.ToString() + " height=" + alto.ToString() + " HREF= '" + System.Net.WebUtility.HtmlEncode(nameFilePdf) + "' >";
            byte[] byteEscritura = System.Text.Encoding.Default.GetBytes(texto);
            archivo.Write(byteEscritura, 0, byteEscritura.Length);
            archivo.Close();
            return this.nameFileHTML;

        }

        /// <summary>
        /// Writes a fixed HTML page describing the signature to "&lt;temp&gt;&lt;signed base
        /// name&gt;_sig.html", fills its #…# placeholders with HTML-encoded values from datosFirma,
        /// and returns the path. File.Create replaces any earlier page with that name.
        /// </summary>
        public string GeneraFirmaHtml(datosFirma datosFirma)
        {
            this.nameFirmaHTML = System.IO.Path.GetTempPath() + System.IO.Path.GetFileNameWithoutExtension(this.nameFileSigned) + "_sig.html";
            System.IO.FileStream archivo = System.IO.File.Create(this.nameFirmaHTML);
            string texto = "<!DOCTYPE HTML PUBLIC '-//W3C//DTD HTML 4.01 Transitional//EN'>";
            texto = texto + "<html>\n";
            texto = texto + "<head>\n";
            texto = texto + "    <title>Firma</title>\n";
            texto = texto + "</head>\n";
            texto = texto + "<style type='text/css'>\n";
            texto = texto + "\t            .FirmaDigital {\n";
            texto = texto + "\t\t            font-family: Arial;\n";
            texto = texto + "\t\t            font-size: 11px;\n";
            texto = texto + "\t\t            font-style: normal;\n";
            texto = texto + "\t\t            font-weight: bold;\n";
            texto = texto + "\t\t            color: #000000;\n";
            texto = texto + "\t\t            text-decoration: normal;\n";
            texto = texto + "\t\t            text-align: right;\n";
            texto = texto + "\t            }\n";
            texto = texto + "\t            .FirmaDigitalTitulo {\n";
            texto = texto + "\t\t            font-family: Arial;\n";
            texto = texto + "\t\t            font-size: 16px;\n";
            texto = texto + "\t\t            font-style: normal;\n";
            texto = texto + "\t\t            font-weight: bold;\n";
            texto = texto + "\t\t            color: #000000;\n";
            texto = texto + "\t\t            text-decoration: normal;\n";
            texto = texto + "\t            }\n";
            texto = texto + "\t            p { \n";
            texto = texto + "\t\t            font-family: Arial; \n";
            texto = texto + "\t\t            font-size: 11px; \n";
            texto = texto + "\t\t            font-style: normal; \n";
            texto = texto + "\t\t            font-weight: normal; \n";
            texto = texto + "\t\t            color: #686767;\n";
            texto = texto + "\t\t            }\n";
            texto = texto + "\t            h5 { \n";
            texto = texto + "\t\t            font-family: Arial; \n";
            texto = texto + "\t\t            font-size: 12px; \n";
            texto = texto + "\t\t            font-style: normal; \n";
            texto = texto + "\t\t            font-weight: blod; \n";
            texto = texto + "\t\t            color: #007459;\n";
            texto = texto + "\t\t            }\n";
            texto = texto + "\t            .DatosFirma {\n";
            texto = texto + "\t\t            font-family: Arial;\n";
            texto = texto + "\t\t            font-size: 11px;\n";
            texto = texto + "\t\t            font-style: normal;\n";
            texto = texto + "\t\t            font-weight: normal;\n";
            texto = texto + "\t\t            color: #686767;\n";
            texto = texto + "\t\t            text-decoration: none;\n";
            texto = texto + "\t\t            text-align: left;\n";
            texto = texto + "\t            }\n";
            texto = texto + "</style>\n";
            texto = texto + "<body>\n";
            texto = texto + "<table width='800px' border='0' cellspacing='0' cellpadding='0'>\n";
            texto = texto + "    <tr>\n";
            texto = texto + "        <td width='7px' bgcolor='#686767'>&#160;</td>\n";
            texto = texto + "        <td width='7px' >&#160;</td>\n";
            texto = texto + "        <td width='786px' class='cabecera'>\n";
            texto = texto + "    <br></br>\n";
            texto = texto + "    <table width='20%' border='0' cellspacing='0' cellpadding='0'>\n";
            texto = texto + "        <tr>\n";
            texto = texto + "            <td width='100%' class='FirmaDigitalTitulo' align='left'>FIRMA DIGITAL</td>\n";
            texto = texto + "        </tr>\n";
            texto = texto + "    </table>\n";
            texto = texto + "    <p>\n";
            texto = texto + "        Este dispositivo ha sido desarrollado de acuerdo con las especificaciones técnicas establecidas por la \n";
            texto = texto + "        <b>Agencia Tributaria</b>, según la normativa fiscal y legal.\n";
            texto = texto + "    </p>\n";
            texto = texto + "    <h5>\n";
            texto = texto + "        <b>DOCUMENTO FIRMADO</b>\n";
            texto = texto + "    </h5>\n";
            texto = texto + "    <table width='100%' border='0' cellspacing='2' cellpadding='3'>\n";
            texto = texto + "        <tr>\n";
            texto = texto + "            <td width='20%' class='FirmaDigital'>&#160;Fichero:</td>\n";
            texto = texto + "            <td width='80%' class='DatosFirma'>&#160;#Fichero#</td>\n";
            texto = texto + "        </tr>\n";
            texto = texto + "        <tr>\n";
            texto = texto + "            <td width='20%' class='FirmaDigital' >&#160;Tamaño:</td>\n";
            texto = texto + "            <td width='80%' class='DatosFirma'>&#160;#Tamaño#</td>\n";
            texto = texto + "        </tr>\n";
            texto = texto + "    </table>\n";
            texto = texto + "    <h5>\n";
            texto = texto + "        <b>DATOS DEL SIGNATARIO</b>\n";
            texto = texto + "    </h5>\n";
            texto = texto + "    <table width='100%' border='0' cellspacing='2' cellpadding='3'>\n";
            texto = texto + "        <tr>\n";
            texto = texto + "            <td width='20%' class='FirmaDigital'>&#160;Emisor:</td>\n";
            texto = texto + "            <td width='80%' class='DatosFirma'>&#160;#Emisor#</td>\n";
            texto = texto + "        </tr>\n";
            texto = texto + "        <tr>\n";
            texto = texto + "            <td width='20%' class='FirmaDigital'>&#160;Número de serie:</td>\n";
            texto = texto + "            <td width='80%' class='DatosFirma'>&#160;#Serie#</td>\n";
            texto = texto + "        </tr>\n";
            texto = texto + "        <tr>\n";
            texto = texto + "            <td width='20%' class='FirmaDigital'>&#160;Nombre descriptivo:</td>\n";
            texto = texto + "            <td width='80%' class='DatosFirma'>&#160;#NomDescriptivo#</td>\n";
            texto = texto + "        </tr>\n";
            texto = texto + "        <tr>\n";
            texto = texto + "            <td width='20%' class='FirmaDigital'>&#160;Huella digital:</td>\n";
            texto = texto + "            <td width='80%' class='DatosFirma'>&#160;#HuellaDigital#</td>\n";
            texto = texto + "        </tr>\n";  
            texto = texto + "        <tr>\n";
            texto = texto + "            <td width='20%' class='FirmaDigital'>&#160;Válido desde:</td>\n";
            texto = texto + "            <td width='80%' class='DatosFirma'>&#160;#Desde#</td>\n";
            texto = texto + "        </tr>\n";
            texto = texto + "        <tr>\n";
            texto = texto + "            <td width='20%' class='FirmaDigital'>&#160;Válido hasta:</td>\n";
            texto = texto + "            <td width='80%' class='DatosFirma'>&#160;#Hasta#</td>\n";
            texto = texto + "        </tr>\n";
            texto = texto + "        <tr>\n";
            texto = texto + "            <td width='20%' class='FirmaDigital'>&#160;Versión:</td>\n";
            texto = texto + "            <td width='80%' class='DatosFirma'>&#160;#Versión#</td>\n";
            texto = texto + "        </tr>\n";
            texto = texto + "        <tr>\n";
            texto = texto + "            <td width='20%' class='FirmaDigital'>&#160;Fecha/Hora de la firma:</td>\n";
            texto = texto + "            <td width='80%' class='DatosFirma'>&#160;#Fecha/Hora de la firma#</td>\n";
            texto = texto + "        </tr>\n";
            texto = texto + "    </table>\n";
            texto = texto + "    <h5>\n";
            texto = texto + "        <b>DATOS DE VALIDACIÓN</b>\n";
            texto = texto + "    </h5>\n";
            texto = texto + "    <table width='100%' border='0' cellspacing='2' cellpadding='3'>\n";
            texto = texto + "        <tr>\n";
            texto = texto + "            <td width='20%' class='FirmaDigital'>&#160;Validación:</td>\n";
            texto = texto + "            <td width='80%' class='DatosFirma'>&#160;#Validacion#</td>\n";
            texto = texto + "        </tr>\n";
            texto = texto + "    </table>\n";
            texto = texto + "        </td>\n";
            texto = texto + "    </tr>\n";
            texto = texto + "</table>\n";
            texto = texto + "<table width='800px' border='0' cellspacing='0' cellpadding='0' height='200px'>\n";
            texto = texto + "    <tr>\n";
            texto = texto + "        <td width='7px' bgcolor='#686767'>&#160;</td>\n";
            texto = texto + "        <td width='7px' >&#160;</td>\n";
            texto = texto + "        <td width='786px' class='cabecera'>\n";
            texto = texto + "        </td>\n";
            texto = texto + "    </tr>\n";
            texto = texto + "</table>\n";
            texto = texto + "    </body>\n";
            texto = texto + "    </html>";

            // Each placeholder occurs once in the template. The values are encoded so markup
            // characters in certificate fields are shown as text. Example: "A&B" is written as
            // "A&amp;B".
            texto = texto.Replace("#Fichero#", System.Net.WebUtility.HtmlEncode(datosFirma.nombreFicheroFirmado));
            texto = texto.Replace("#Tamaño#", System.Net.WebUtility.HtmlEncode(datosFirma.tamañoFicheroFirmado));
            texto = texto.Replace("#Emisor#", System.Net.WebUtility.HtmlEncode(datosFirma.emisor));
            texto = texto.Replace("#Serie#", System.Net.WebUtility.HtmlEncode(datosFirma.numeroSerie));
            texto = texto.Replace("#NomDescriptivo#", System.Net.WebUtility.HtmlEncode(datosFirma.nombreDescriptivo));
            texto = texto.Replace("#HuellaDigital#", System.Net.WebUtility.HtmlEncode(datosFirma.huellaDigital));
            texto = texto.Replace("#Desde#", System.Net.WebUtility.HtmlEncode(datosFirma.validoDesde));
            texto = texto.Replace("#Hasta#", System.Net.WebUtility.HtmlEncode(datosFirma.validoHasta));
            texto = texto.Replace("#Versión#", System.Net.WebUtility.HtmlEncode(datosFirma.version));
            texto = texto.Replace("#Fecha/Hora de la firma#", System.Net.WebUtility.HtmlEncode(datosFirma.fechaHoraFirma));
            texto = texto.Replace("#Validacion#", System.Net.WebUtility.HtmlEncode(datosFirma.validacion));
            // Bytes use the process's default encoding, and the template declares no charset.
            byte[] byteEscritura = System.Text.Encoding.Default.GetBytes(texto);
            archivo.Write(byteEscritura, 0, byteEscritura.Length);
            archivo.Close();
            return this.nameFirmaHTML;
        }

        public TipoDocumento GetTipoDocumento()
        {
            return tipoDocumento;
        }

        /// <summary>
        /// True once an XML document supplied a seller e-mail. PDF documents never load one, so
        /// this is false for them.
        /// </summary>
        public bool PuedoResponder()
        {
            return (eMailRemitente != null);
        }

        /// <summary>
        /// Reports whether ds:Signature is a direct child of the root element. A signature nested
        /// deeper, or as the root itself, returns false. The file is loaded without a resolver and
        /// with whitespace preserved, and load errors are thrown to the caller.
        /// </summary>
        private bool EstaFirmadoXAdES(string fileName)
        {
            XmlDocument doc = new XmlDocument();
            XmlNamespaceManager nsManager = null;
            doc.PreserveWhitespace = true;
            doc.XmlResolver = null;
            doc.Load(fileName);
            nsManager = new XmlNamespaceManager(doc.NameTable);
            nsManager.AddNamespace("ds", doc.DocumentElement.GetNamespaceOfPrefix("ds"));
            // Adding "ds" again in the same scope replaces the mapping from the previous line, so
            // the lookup always uses the XML-DSig namespace URI.
            nsManager.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
            XmlNode nodoFirma = doc.DocumentElement.SelectSingleNode("ds:Signature", nsManager);
            if (nodoFirma != null)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

    }


}
