/*
 * Names a document to process: its type, number and file path.
 */
namespace Models
{
    public class ConsultaDocumentoProcesar
    {
        public string TipoFactura { get; set; }
        public string NumeroFactura { get; set; }
        public string Ruta { get; set; }
    }
}
