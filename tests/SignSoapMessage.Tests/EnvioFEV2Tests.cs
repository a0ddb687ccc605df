/*
 * Tests of EnvioFEV2 inputs it turns down: a file path that does not exist, a send with the
 * trailing optional argument set to false, and a status query with an empty trackId.
 */
using Models;
using System.IO;
using Xunit;

namespace SignSoapMessage.Tests
{
    public class EnvioFEV2Tests
    {
        [Fact]
        public void EnviarDocumentoSinArchivoOSinEsFENoEnvia()
        {
            var documento = new ConsultaDocumentoProcesar { TipoFactura = "FE", NumeroFactura = "1", Ruta = "/no/existe.zip" };
            // The path in the second argument does not exist, so the call returns false and puts
            // the same 'Archivo no se encuentra' text in both mensaje and strError.
            bool retorno = EnvioFEV2.EnviarDocumento(documento, documento.Ruta, "00", false, "", false, out string strError, out string mensaje, out string xml);
            Assert.False(retorno);
            Assert.Contains("Archivo no se encuentra", mensaje);
            Assert.Equal(mensaje, strError);

            string archivo = Path.GetTempFileName();
            // The file exists now, but the trailing false argument makes the call return false
            // with both messages left empty.
            retorno = EnvioFEV2.EnviarDocumento(documento, archivo, "00", false, "", false, out strError, out mensaje, out xml, false);
            Assert.False(retorno);
            Assert.Equal("", mensaje);
            Assert.Equal("", strError);
        }

        [Fact]
        public void ObtenerStatusSinTrackIdDevuelveFalsoSinError()
        {
            // An empty trackId gives false with strError left empty, so it is not reported as an
            // error.
            bool retorno = EnvioFEV2.ObtenerStatus("00", "", false, out string strError, out string mensaje);
            Assert.False(retorno);
            Assert.Equal("", strError);
        }
    }
}
