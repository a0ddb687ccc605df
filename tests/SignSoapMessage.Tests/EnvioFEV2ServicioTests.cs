/*
 * Integration tests that send documents and events through EnvioFEV2 to the service at
 * localhost:5443 and check its replies. The Certificados fixture is built once for the class: it
 * points both URLs at that address and adds two fresh self-signed certificates to the CurrentUser
 * My store, one with a private key and one without, removing them on Dispose. Each test instance
 * gets its own temporary folder, where Zip writes a zipped xml and returns the model EnvioFEV2
 * takes. The tests cover a valid send with status lookups, broken xml, a test-set send, an event's
 * zip lookup, and absent or keyless certificates.
 */
using Models;
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace SignSoapMessage.Tests
{
    /// <summary>
    /// A client certificate with its private key and one without it, in the CurrentUser My store
    /// while the tests run, and EnvioFEV2 pointed at the stand-in that test.sh starts.
    /// </summary>
    public class Certificados : IDisposable
    {
        private readonly X509Certificate2 conClave;
        private readonly X509Certificate2 sinClave;

        public Certificados()
        {
            // Both URLs are static, so setting them here before any test runs sends every test in
            // the class to this address.
            EnvioFEV2.UrlProduccion = EnvioFEV2.UrlHabilitacion = "https://localhost:5443/WcfDianCustomerServices.svc";
            using (var rsa = RSA.Create(2048))
            {
                var solicitud = new CertificateRequest("CN=Emisor de pruebas", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var certificado = solicitud.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
                // The PFX export and reload give a certificate whose private key is persisted with
                // the store entry, instead of the ephemeral key that CreateSelfSigned returns.
                conClave = X509CertificateLoader.LoadPkcs12(certificado.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
                // Only the public RawData is loaded, so this second certificate, signed with the
                // same key but given its own random serial, carries no private key.
                sinClave = X509CertificateLoader.LoadCertificate(solicitud.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)).RawData);
            }
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(conClave);
                store.Add(sinClave);
            }
        }

        public string Serial => conClave.SerialNumber;
        public string SerialSinClave => sinClave.SerialNumber;

        /// <summary>
        /// Both certificates are removed so test runs do not pile up entries in the user's store.
        /// </summary>
        public void Dispose()
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(conClave);
                store.Remove(sinClave);
            }
        }
    }

    public class EnvioFEV2ServicioTests : IClassFixture<Certificados>
    {
        private readonly Certificados certificados;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test writes into its own folder and
        /// no two tests share files.
        /// </summary>
        private readonly string carpeta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public EnvioFEV2ServicioTests(Certificados certificados)
        {
            this.certificados = certificados;
        }

        private static string Factura(string id, string uuid) =>
            "<Invoice xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\" xmlns:cbc=\"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2\">"
            + "<cbc:ID>" + id + "</cbc:ID><cbc:UUID>" + uuid + "</cbc:UUID></Invoice>";

        /// <summary>
        /// The single entry takes the zip's name with .xml, so fe01.zip holds fe01.xml; subcarpeta
        /// places the zip in a subfolder such as z, and an empty one puts it straight in carpeta.
        /// </summary>
        private ConsultaDocumentoProcesar Zip(string subcarpeta, string nombre, string xml)
        {
            string ruta = Path.Combine(Directory.CreateDirectory(Path.Combine(carpeta, subcarpeta)).FullName, nombre);
            using (var zip = ZipFile.Open(ruta, ZipArchiveMode.Create))
            using (var escritor = new StreamWriter(zip.CreateEntry(Path.ChangeExtension(nombre, ".xml")).Open()))
            {
                escritor.Write(xml);
            }
            return new ConsultaDocumentoProcesar { TipoFactura = "FE", NumeroFactura = "1", Ruta = ruta };
        }

        [Fact]
        public void EnviarDocumentoPorSendBillSyncYObtenerStatus()
        {
            string uuid = Guid.NewGuid().ToString("N");
            var documento = Zip("", "fe01.zip", Factura("SETP990000001", uuid));
            // The two false flags and empty testSetId select the plain send, and the xml out holds
            // the returned ApplicationResponse, which carries the invoice's cbc:ID.
            bool retorno = EnvioFEV2.EnviarDocumento(documento, documento.Ruta, certificados.Serial, false, "", false, out string strError, out string mensaje, out string xml);
            Assert.True(retorno, strError);
            Assert.Equal("Procesado Correctamente.", mensaje);
            Assert.Contains("SETP990000001", xml);

            // The status is asked for by the invoice's UUID, the key the service stored the result
            // under, and mensaje then contains the invoice ID from that stored reply.
            retorno = EnvioFEV2.ObtenerStatus(certificados.Serial, uuid, false, out strError, out mensaje);
            Assert.True(retorno, strError);
            Assert.Contains("SETP990000001", mensaje);

            // An unknown trackId gives code 66 with IsValid false; the call returns false but
            // leaves strError empty, so a negative answer is not reported as an error.
            retorno = EnvioFEV2.ObtenerStatus(certificados.Serial, "desconocido", false, out strError, out mensaje);
            Assert.False(retorno);
            Assert.Equal("", strError);
        }

        [Fact]
        public void EnviarDocumentoConXmlRotoDevuelveLaRazon()
        {
            // The zip holds unparseable xml, so the service answers code 99 with 'Contenido no
            // valido' followed by the parser's message, and that reason reaches mensaje.
            var documento = Zip("", "fe02.zip", "<Invoice>");
            bool retorno = EnvioFEV2.EnviarDocumento(documento, documento.Ruta, certificados.Serial, false, "", false, out string strError, out string mensaje, out string xml);
            Assert.False(retorno);
            Assert.Contains("Contenido no valido", mensaje);
        }

        [Fact]
        public void EnviarDocumentoSetDePruebas()
        {
            var documento = Zip("", "fe03.zip", Factura("SETP990000003", Guid.NewGuid().ToString("N")));
            // With both flags true and testSetId set-1 the send goes through SendTestSetAsync,
            // which returns only a ZipKey; the xml assert passes only because EnvioFEV2 then
            // fetches the result filed under that key.
            bool retorno = EnvioFEV2.EnviarDocumento(documento, documento.Ruta, certificados.Serial, true, "set-1", true, out string strError, out string mensaje, out string xml);
            Assert.True(retorno, strError);
            Assert.Contains("SETP990000003", xml);
        }

        [Fact]
        public void EnviarEventoLeeElZipDeLaCarpetaZ()
        {
            // The event is a plain xml under folder ev, and the two calls below show that
            // EnviarEvento sends a zip of the same name from the sibling folder z instead.
            var evento = new ConsultaDocumentoProcesar { TipoFactura = "AR", NumeroFactura = "1", Ruta = Path.Combine(Directory.CreateDirectory(Path.Combine(carpeta, "ev")).FullName, "ar01.xml") };
            File.WriteAllText(evento.Ruta, "<ApplicationResponse/>");
            // No ar01.zip exists yet, so this call fails and fills strError.
            bool retorno = EnvioFEV2.EnviarEvento(evento, "", certificados.Serial, false, out string strError, out string mensaje, out string xml);
            Assert.False(retorno);
            Assert.NotEqual("", strError);

            // This writes carpeta/z/ar01.zip holding ar01.xml; an Invoice body is enough, since
            // the service only needs parseable xml.
            Zip("z", "ar01.zip", Factura("AR01", Guid.NewGuid().ToString("N")));
            retorno = EnvioFEV2.EnviarEvento(evento, "", certificados.Serial, false, out strError, out mensaje, out xml);
            Assert.True(retorno, strError);
        }

        [Fact]
        public void CertificadoAusenteOSinClaveDevuelveFalso()
        {
            var documento = Zip("", "fe04.zip", Factura("SETP990000004", Guid.NewGuid().ToString("N")));
            // No certificate in the store has this serial, so the call fails with a message in
            // strError.
            bool retorno = EnvioFEV2.EnviarDocumento(documento, documento.Ruta, "0BADC0DE", false, "", false, out string strError, out string mensaje, out string xml);
            Assert.False(retorno);
            Assert.NotEqual("", strError);

            // This certificate is found but has no private key, which EnvioFEV2 reports with a
            // message starting with 'Error Certificado'.
            retorno = EnvioFEV2.EnviarDocumento(documento, documento.Ruta, certificados.SerialSinClave, false, "", false, out strError, out mensaje, out xml);
            Assert.False(retorno);
            Assert.StartsWith("Error Certificado", strError);
        }
    }
}
