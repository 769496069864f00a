/*
 * Runs the viewer from the command line. The first argument is the file to check, an optional
 * second names a TipoRespuesta, and a third carries its text. CFirmaElectronica verifies the
 * signature and reports an optional stylesheet, and EDocumento renders the document and signature
 * pages. The document is deleted only after the user presses Enter. The exit code is 1 for bad
 * usage or any exception, and 0 otherwise.
 */
using System;
using System.IO;
using eVisor.RN;

namespace eVisor
{
    /// <summary>
    /// Arranque de eVisor: verifica la firma de un fichero, genera las páginas del documento y de la firma,
    /// responde al remitente si se pide y, al pulsar Intro, cierra el documento.
    /// </summary>
    public class Programa
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Uso: eVisor FICHERO [aceptar | rechazar TEXTO | comentario TEXTO]");
                return 1;
            }
            try
            {
                // Resolved before the next line changes the working directory, so a relative path
                // still points to where the user ran the command.
                string fichero = Path.GetFullPath(args[0]);
                // El visor trabaja en su carpeta, donde está xsl/
                Environment.CurrentDirectory = AppContext.BaseDirectory;
                string salida = Path.GetTempPath();
                // salida starts as the temp folder and is passed by ref, so the document is built
                // in whatever folder verification leaves in it.
                datosFirma datos = new CFirmaElectronica().VerificarDocumento(fichero, ref salida, Path.GetDirectoryName(fichero));
                EDocumento documento;
                if (datos.ficheroXsl != "")
                {
                    documento = new EDocumento(salida, fichero, datos.ficheroXsl);
                }
                else
                {
                    documento = new EDocumento(salida, fichero);
                }
                if (documento.GetTipoDocumento() == TipoDocumento.PDF)
                {
                    documento.GenerarHTMLFromPdf(documento.GetNameFileHTML(), 800, 1000);
                }
                string firma = documento.GeneraFirmaHtml(datos);
                Console.WriteLine("Validación: " + datos.validacion);
                Console.WriteLine("Documento: " + documento.GetNameFileHTML());
                Console.WriteLine("Firma: " + firma);
                if (args.Length > 1)
                {
                    // Case-insensitive; a word that names no TipoRespuesta throws, and the catch
                    // below prints the message and returns 1.
                    TipoRespuesta tipo = Enum.Parse<TipoRespuesta>(args[1], true);
                    if (documento.PuedoResponder())
                    {
                        documento.EnviarRespuesta(tipo, args.Length > 2 ? args[2] : "");
                    }
                    else
                    {
                        Console.WriteLine("El documento no indica el e-mail del remitente: no se puede enviar la respuesta.");
                    }
                }
                Console.WriteLine("Pulse Intro para cerrar el documento.");
                Console.ReadLine();
                documento.Delete();
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
