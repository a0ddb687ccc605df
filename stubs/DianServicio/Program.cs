// Stand-in for DIAN's WcfDianCustomerServices (the real service can't be had here): it answers the
// SOAP 1.2 calls that EnvioFEV2 makes. A document or event is valid when it is a zip holding an .xml
// that parses; results are kept in memory under the document's cbc:UUID and the test set's ZipKey.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

XNamespace soap = "http://www.w3.org/2003/05/soap-envelope";
XNamespace wsa = "http://www.w3.org/2005/08/addressing";
XNamespace wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
XNamespace wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
XNamespace dian = "http://wcf.dian.colombia";
XNamespace dr = "http://schemas.datacontract.org/2004/07/DianResponse";
XNamespace arrays = "http://schemas.microsoft.com/2003/10/Serialization/Arrays";
XNamespace udr = "http://schemas.datacontract.org/2004/07/UploadDocumentResponse";
XNamespace cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

var recordados = new ConcurrentDictionary<string, XElement>();

XElement Respuesta(bool valido, string codigo, string descripcion, string mensaje, string[] errores, string xml) =>
    new XElement("DianResponse",
        new XElement(dr + "ErrorMessage", errores.Select(e => new XElement(arrays + "string", e))),
        new XElement(dr + "IsValid", valido ? "true" : "false"),
        new XElement(dr + "StatusCode", codigo),
        new XElement(dr + "StatusDescription", descripcion),
        new XElement(dr + "StatusMessage", mensaje),
        xml == null ? null : new XElement(dr + "XmlBase64Bytes", Convert.ToBase64String(Encoding.UTF8.GetBytes(xml))));

XElement Error(string razon) => Respuesta(false, "99", "Documento con errores", razon, new[] { razon }, null);

// Validates a zipped document or event and remembers the result under its cbc:UUID.
XElement Validar(string nombre, string contenido)
{
    XDocument documento;
    try
    {
        using var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String(contenido)));
        var entrada = zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
        if (entrada == null)
        {
            return Error("El zip no contiene un archivo .xml");
        }
        using var flujo = entrada.Open();
        documento = XDocument.Load(flujo);
        nombre = string.IsNullOrEmpty(nombre) ? entrada.Name : nombre;
    }
    catch (Exception e)
    {
        return Error("Contenido no valido: " + e.Message);
    }
    string id = documento.Root.Element(cbc + "ID")?.Value ?? "";
    string uuid = documento.Root.Element(cbc + "UUID")?.Value ?? "";
    var aplicacion = new XElement(XNamespace.Get("urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2") + "ApplicationResponse",
        new XAttribute(XNamespace.Xmlns + "cbc", cbc),
        new XElement(cbc + "Note", nombre), new XElement(cbc + "ID", id), new XElement(cbc + "UUID", uuid));
    // Any zip holding parseable .xml is answered here with IsValid true, code 00 and an unsigned
    // ApplicationResponse; DIAN's service also checks the document's signature and its validation
    // rules before accepting it.
    var respuesta = Respuesta(true, "00", "Procesado Correctamente.", "Documento " + id + " procesado", new string[0], aplicacion.ToString());
    recordados[uuid] = respuesta;
    return respuesta;
}

XElement Consultar(string trackId) => recordados.TryGetValue(trackId, out var r) ? r
    : Respuesta(false, "66", "TrackId no encontrado", "No hay documento con TrackId " + trackId, new string[0], null);

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/WcfDianCustomerServices.svc", async (HttpRequest request) =>
{
    var sobre = await XDocument.LoadAsync(request.Body, LoadOptions.None, CancellationToken.None);
    // Only wsa:Action and the body are read, so the request's WS-Security header is ignored here,
    // while DIAN's service rejects a call whose header is not signed with a valid certificate.
    string accion = sobre.Descendants(wsa + "Action").First().Value;
    string operacion = accion.Substring(accion.LastIndexOf('/') + 1);
    var llamada = sobre.Root.Element(soap + "Body").Element(dian + operacion);
    string Parametro(string nombre) => llamada.Element(dian + nombre)?.Value ?? "";

    object resultado;
    switch (operacion)
    {
        case "SendBillSync":
            resultado = Validar(Parametro("fileName"), Parametro("contentFile")).Elements();
            break;
        case "SendEventUpdateStatus":
            resultado = Validar("", Parametro("contentFile")).Elements();
            break;
        case "SendTestSetAsync":
            string zipKey = Guid.NewGuid().ToString();
            recordados[zipKey] = Parametro("testSetId") == "" ? Error("testSetId vacio") : Validar(Parametro("fileName"), Parametro("contentFile"));
            resultado = new XElement(udr + "ZipKey", zipKey);
            break;
        case "GetStatus":
            resultado = Consultar(Parametro("trackId")).Elements();
            break;
        case "GetStatusZip":
            resultado = new XElement(dr + "DianResponse", Consultar(Parametro("trackId")).Elements());
            break;
        default:
            return Results.BadRequest("Operacion desconocida " + operacion);
    }

    var ahora = DateTime.UtcNow;
    var respuesta = new XElement(soap + "Envelope",
        new XElement(soap + "Header",
            new XElement(wsa + "Action", new XAttribute(soap + "mustUnderstand", "1"), accion + "Response"),
            new XElement(wsa + "RelatesTo", sobre.Descendants(wsa + "MessageID").FirstOrDefault()?.Value),
            new XElement(wsse + "Security", new XAttribute(soap + "mustUnderstand", "1"),
                new XElement(wsu + "Timestamp", new XAttribute(wsu + "Id", "_0"),
                    new XElement(wsu + "Created", ahora.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")),
                    new XElement(wsu + "Expires", ahora.AddMinutes(5).ToString("yyyy-MM-ddTHH:mm:ss.fffZ"))))),
        new XElement(soap + "Body",
            new XElement(dian + (operacion + "Response"), new XElement(dian + (operacion + "Result"), resultado))));
    return Results.Text(respuesta.ToString(SaveOptions.DisableFormatting), "application/soap+xml; charset=utf-8");
});

app.Run();
