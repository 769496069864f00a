/*
 * Checks the replies EDocumento.EnviarRespuesta writes into the MAPI32_OUTBOX folder. xUnit builds
 * a new instance per test, so the constructor points the variable at a fresh folder from
 * Ayudas.Carpeta each time, and Responder can demand exactly one file there. Documents come either
 * from a Facturae file or from a UBL invoice packed by Ayudas.F64 and verified first.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using eVisor.RN;
using Xunit;

namespace eVisor.Tests
{
    /// <summary>
    /// Respuesta al remitente de la factura por MAPI32: cada mensaje queda en la carpeta MAPI32_OUTBOX
    /// </summary>
    public class RespuestaPruebas
    {
        /// <summary>
        /// Calls the C library setenv; the nonzero third argument replaces any value already set.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string nombre, string valor, int sobrescribir);

        private readonly string bandeja = Ayudas.Carpeta();

        public RespuestaPruebas()
        {
            setenv("MAPI32_OUTBOX", bandeja, 1);
        }

        private string Responder(EDocumento documento, TipoRespuesta tipo, string texto)
        {
            documento.EnviarRespuesta(tipo, texto);
            // Assert.Single fails on zero or several files, so each reply must produce exactly one
            // message.
            return File.ReadAllText(Assert.Single(Directory.GetFiles(bandeja)));
        }

        private static EDocumento Facturae(string clase)
        {
            string fichero = Ayudas.Carpeta() + "factura.xml";
            File.WriteAllText(fichero, Ayudas.Facturae("3.2", clase));
            return new EDocumento("", fichero);
        }

        private static EDocumento Ubl(string tipo)
        {
            string carpeta = Ayudas.Carpeta();
            // The UBL text is packed into an F64 file and verified, and the path written back
            // through salida goes to EDocumento along with the F64 path.
            string f64 = Ayudas.F64(carpeta + "ubl.F64", "ubl" + tipo + ".xml", Ayudas.Ubl(tipo));
            string salida = carpeta;
            new CFirmaElectronica().VerificarDocumento(f64, ref salida, carpeta);
            return new EDocumento(salida, f64);
        }

        [Fact]
        public void AceptarFacturae_LlegaAlCorreoDelVendedor()
        {
            string mensaje = Responder(Facturae("OO"), TipoRespuesta.Aceptar, "");

            // The whole message is compared: recipient, subject, a blank line, then the body, each
            // line ending in a newline.
            Assert.Equal("Para: ventas@norte.example\nAsunto: Respuesta Factura Nº F-17\n\nFactura Nº F-17\nAceptada por el cliente Ana Pérez\n", mensaje);
        }

        [Fact]
        public void RechazarAbonoUbl_DaLaCausa()
        {
            string mensaje = Responder(Ubl("381"), TipoRespuesta.Rechazar, "precio erróneo");

            Assert.Contains("Asunto: Respuesta Abono Nº U-42", mensaje);
            // Type 381 is named Abono, and UBL customers appear as code plus name, unlike the
            // Facturae case.
            Assert.Contains("Abono Nº U-42\nRechazado por el cliente C-9 - Talleres Sur SA\n\nCausa del rechazo:\nprecio erróneo", mensaje);
        }

        [Theory]
        [InlineData("380", "Comentario respecto a la Factura Nº U-42 del Cliente C-9 - Talleres Sur SA:")]
        [InlineData("384", "Comentario respecto a la Factura Rectificativa Nº U-42")]
        [InlineData("OO", "Comentario respecto a la Factura Nº F-17 del Cliente Ana Pérez:")]
        [InlineData("OR", "Comentario respecto a la Factura Rectificativa Nº F-17")]
        public void Comentario_NombraElTipoDeDocumento(string tipo, string texto)
        {
            // Codes starting with O are Facturae classes and the rest are UBL type codes; 384 and
            // OR both give Factura Rectificativa.
            EDocumento documento = tipo.StartsWith("O") ? Facturae(tipo) : Ubl(tipo);

            Assert.Contains(texto, Responder(documento, TipoRespuesta.Comentario, "entregar el lunes"));
        }

        [Fact]
        public void FacturaSinCorreoDelVendedor_NoSePuedeResponder()
        {
            string fichero = Ayudas.Carpeta() + "sincorreo.xml";
            File.WriteAllText(fichero, Ayudas.Facturae("3.2", "OO", ""));

            // The run still returns 0; the refusal shows only in the output and in the outbox
            // staying empty.
            Assert.Equal(0, Ayudas.Ejecutar(out string salida, fichero, "aceptar"));
            Assert.Contains("no se puede enviar la respuesta", salida);
            Assert.Empty(Directory.GetFiles(bandeja));
        }
    }
}
