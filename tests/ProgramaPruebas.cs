/*
 * Runs the program on XML files written to disk and checks its return value and output. Tests
 * write a file, run it through Ayudas.Ejecutar, and search the labelled pages that Ayudas.Pagina
 * cuts out of the output; one test calls EDocumento.FormatoFecha directly.
 */
using System.IO;
using eVisor.RN;
using Xunit;

namespace eVisor.Tests
{
    /// <summary>
    /// El arranque: abre un documento sin firma y muestra su página y la de la firma
    /// </summary>
    public class ProgramaPruebas
    {
        [Theory]
        [InlineData("3.0")]
        [InlineData("3.1")]
        [InlineData("3.2")]
        public void FacturaeSinFirma_MuestraLaFacturaYLaFirmaNoNecesaria(string version)
        {
            string fichero = Ayudas.Carpeta() + "factura" + version + ".xml";
            File.WriteAllText(fichero, Ayudas.Facturae(version));
            // Una página más larga que quedó de otra vez no deja restos
            File.WriteAllText(Path.GetTempPath() + "factura" + version + "_sig.html", new string('x', 9000));

            Assert.Equal(0, Ayudas.Ejecutar(out string salida, fichero));

            Assert.Contains("Validación: Verificación de firma no necesaria", salida);
            // Only the text after this label is searched, so the values must appear on the
            // document page itself, not elsewhere in the output.
            string pagina = Ayudas.Pagina(salida, "Documento: ");
            foreach (string dato in new[] { "F-17", "2024-03-15", "Suministros Norte SL", "Ana Pérez", "Tornillos", "10", "100.00", "121.00" })
            {
                Assert.Contains(dato, pagina);
            }
            string firma = Ayudas.Pagina(salida, "Firma: ");
            Assert.Contains("Verificación de firma no necesaria", firma);
            // With the 9000-character file written before the run, this fails if leftover
            // characters from it follow the closing tag.
            Assert.EndsWith("</html>", firma);
            // The run must leave the input in place rather than delete or move it.
            Assert.True(File.Exists(fichero));
        }

        [Fact]
        public void UblSinFirma_MuestraLaFactura()
        {
            string fichero = Ayudas.Carpeta() + "facturaUbl.xml";
            File.WriteAllText(fichero, Ayudas.Ubl("380"));

            Assert.Equal(0, Ayudas.Ejecutar(out string salida, fichero));

            string pagina = Ayudas.Pagina(salida, "Documento: ");
            foreach (string dato in new[] { "U-42", "Talleres Sur SA", "Arandelas", "36.30" })
            {
                Assert.Contains(dato, pagina);
            }
        }

        [Fact]
        public void XmlQueNoEsFactura_SeRechazaConSuMensaje()
        {
            string fichero = Ayudas.Carpeta() + "pedido.xml";
            File.WriteAllText(fichero, "<pedido><linea>1</linea></pedido>");

            // A well-formed XML with an unknown root gives 1 instead of 0, and the message must
            // open the output.
            Assert.Equal(1, Ayudas.Ejecutar(out string salida, fichero));
            Assert.StartsWith("El documento que intenta visualizar no tiene estructura reconocida por eVisor.", salida);
        }

        [Fact]
        public void FormatoFecha_DeAñoMesDiaADiaMesAño()
        {
            // Year-month-day becomes day/month with a two-digit year: 2024-03-15 gives 15/03/24.
            Assert.Equal("15/03/24", new EDocumento().FormatoFecha("2024-03-15"));
        }
    }
}
