// A caller of SignSoapMessage: each verb runs one job of the library and prints what it returns.
using Models;
using SignSoapMessage;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

// When DIAN_URL is set, both the production and the test URL of EnvioFEV2 take that one value, so
// every verb below talks to the same endpoint whichever mode its call picks.
string url = Environment.GetEnvironmentVariable("DIAN_URL");
if (!string.IsNullOrEmpty(url))
{
    EnvioFEV2.UrlProduccion = url;
    EnvioFEV2.UrlHabilitacion = url;
}

bool retorno;
string strError = null, mensaje = null, xmlApplication = null;
switch (args.Length > 0 ? args[0] : "")
{
    case "certificado":
        // PersistKeySet keeps the private key with the store entry after this process ends, and
        // the serial printed below is what the other verbs take as their serial argument.
        var certificado = X509CertificateLoader.LoadPkcs12FromFile(args[1], args[2], X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificado);
        }
        Console.WriteLine(certificado.SerialNumber);
        return 0;
    case "enviar":
        // Any fourth argument turns on test-set mode, and that one flag fills both boolean
        // parameters; 'enviar 1A2B f.zip set-1' passes testSetId set-1, while 'enviar 1A2B f.zip'
        // passes false and an empty testSetId.
        bool prueba = args.Length > 3;
        retorno = EnvioFEV2.EnviarDocumento(new ConsultaDocumentoProcesar { Ruta = args[2] }, args[2], args[1], prueba, prueba ? args[3] : "", prueba, out strError, out mensaje, out xmlApplication);
        break;
    case "estado":
        retorno = EnvioFEV2.ObtenerStatus(args[1], args[2], false, out strError, out mensaje);
        break;
    case "evento":
        // The path goes both into the model and as the second argument, and the serial, first on
        // the command line, is the third argument here.
        retorno = EnvioFEV2.EnviarEvento(new ConsultaDocumentoProcesar { Ruta = args[2] }, args[2], args[1], false, out strError, out mensaje, out xmlApplication);
        break;
    case "correo":
        EnvioFEV2.CodigoEmpresa = args[2];
        var archivo = new FileInfo(args[3]);
        // The connection string from args[1] is passed twice, and the folder of the named file is
        // passed as the folder argument.
        retorno = EnvioFEV2.EnviaCorreo(archivo.DirectoryName, args[1], args[1], "", archivo, null, "", "", false);
        break;
    default:
        Console.WriteLine("Uso: certificado <archivo.pfx> <clave> | enviar <serial> <archivo.zip> [testSetId] | estado <serial> <trackId> | evento <serial> <ruta/ev/archivo.xml> | correo <conexion> <codigoEmpresa> <archivo>");
        return 1;
}
// correo sets none of the outs, so for it only Retorno is printed; strError and mensaje show only
// when strError was filled.
Console.WriteLine("Retorno: " + retorno);
if (strError != null)
{
    Console.WriteLine("strError: " + strError);
    Console.WriteLine("Mensaje: " + mensaje);
}
if (xmlApplication != null)
{
    Console.WriteLine("xmlApplication: " + xmlApplication);
}
return 0;
