/*
 * Submits signed electronic documents and events to a remote SOAP service over WCF, and queries
 * the service for their status. The submit, event and status methods follow the same order. Each
 * looks up a client certificate by serial number in the current user's personal store and widens
 * the process-wide TLS protocol set. It then builds a WS-HTTP binding that signs each message with
 * that certificate, picks the production or enablement endpoint, calls the service and joins its
 * status description and error list into one message. Results come back through out parameters: a
 * validity flag, strError for local failures, Mensaje for the service text and, for submissions,
 * the response XML decoded as UTF-8.
 */
using DataAccess;
using Models;
using Npgsql;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;




namespace SignSoapMessage

{
    public class EnvioFEV2
    {
        /// <summary>
        /// Shared static settings; of these, only CodigoEmpresa and the two endpoint addresses are
        /// read by the methods below.
        /// </summary>
        public static string localConexion = "";
        public static string localConexionAux = "";
        public static string localConexionFB = "";
        public static string CodigoEmpresa = "";
        /// <summary>
        /// Endpoint used whenever esPrueba is false; the enablement address below replaces it when
        /// esPrueba is true.
        /// </summary>
        public static string UrlProduccion = "https://vpfe.dian.gov.co/WcfDianCustomerServices.svc";
        public static string UrlHabilitacion = "https://vpfe-hab.dian.gov.co/WcfDianCustomerServices.svc";

        /// <summary>
        /// Returns the service's IsValid verdict for the file at strpath. It returns false with
        /// strError set when the file is missing, the certificate step fails or an exception
        /// escapes. When EsFE is false, nothing is sent: the method returns false with an empty
        /// Mensaje. esPrueba and EsTest together choose the test-set upload instead of the regular
        /// synchronous send.
        /// </summary>
        public static bool EnviarDocumento(ConsultaDocumentoProcesar documento, string strpath, string strserial, Boolean esPrueba, string testid, Boolean EsTest, out string strError, out string Mensaje, out string xmlApplication, Boolean EsFE = true)
        {
            Mensaje = "";
            strError = "";

            Boolean retorno = false;
            xmlApplication = "";
            try
            {
                // The check uses strpath, but the error text is built from the document's own
                // type, number and route, so the message can name a different path than the one
                // tested.
                if (!File.Exists(strpath))
                {
                    retorno = false;
                    Mensaje = string.Format("Archivo no se encuentra {0}{1}{2}", documento.TipoFactura, documento.NumeroFactura, documento.Ruta);
                    strError = Mensaje;
                    return retorno;
                }
                FileInfo fi = new FileInfo(strpath);
                // Normalises to an absolute path; the bare file name taken next is what the
                // service receives as the file name, alongside the raw bytes.
                strpath = fi.FullName;

                string file = fi.Name;
                byte[] arrBytes;
                arrBytes = File.ReadAllBytes(strpath);

                X509Certificate2 miCertificado = null;
                try
                {
                    using X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadOnly);
                    // validOnly is false, so expired or untrusted certificates still match. If the
                    // serial matches zero or several certificates, no error is raised here and
                    // miCertificado stays null.
                    var fcollection = store.Certificates.Find(X509FindType.FindBySerialNumber, strserial, false);
                    if (fcollection != null && fcollection.Count == 1)
                    {
                        miCertificado = fcollection[0];
                        if (!miCertificado.HasPrivateKey)
                        {
                            // Thrown inside the try so the catch below reports it; by then
                            // miCertificado is set, so its FriendlyName appears in strError.
                            throw new Exception("Certificate has no private key.");
                        }
                    }
                    store.Close();
                }
                catch (Exception e)
                {
                    strError = string.Format("Error Certificado: {0} {1}", miCertificado?.FriendlyName, e.Message);
                    retorno = false;
                    return retorno;
                }

                // ServicePointManager is process-wide, so this affects every later HTTP call in
                // the process. Here it widens the set only when it is exactly Tls alone; the other
                // two methods test for Ssl3 | Tls instead.
                if (System.Net.ServicePointManager.SecurityProtocol == SecurityProtocolType.Tls)
                {
                    System.Net.ServicePointManager.SecurityProtocol =
                        SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }

                // Transport security gives HTTPS, and the message credential signs the SOAP body
                // with the client certificate. Turning off EstablishSecurityContext makes each
                // call carry its own security header instead of first negotiating a session token.
                WSHttpBinding wsHttpBinding = new WSHttpBinding(SecurityMode.TransportWithMessageCredential);
                wsHttpBinding.Name = "WSHttpBinding_IWcfDianCustomerServices";
                wsHttpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
                wsHttpBinding.Security.Message.ClientCredentialType = MessageCredentialType.Certificate;
                wsHttpBinding.Security.Message.AlgorithmSuite = System.ServiceModel.Security.SecurityAlgorithmSuite.Basic256Sha256;
                wsHttpBinding.Security.Message.EstablishSecurityContext = false;
                string endpointURL = UrlProduccion;
                if (esPrueba)
                {
                    endpointURL = UrlHabilitacion;
                }
                EndpointAddress endpointAddress = new EndpointAddress(endpointURL);
                string Msg = "";
                if (EsFE)
                {
                    FEV2.WcfDianCustomerServicesClient srv = new FEV2.WcfDianCustomerServicesClient(wsHttpBinding, endpointAddress);
                    try
                    {
                        srv.ClientCredentials.ClientCertificate.Certificate = miCertificado;
                    }
                    catch (Exception e)
                    {
                        strError = string.Format("Asignacion Certificado: {0} {1}", miCertificado != null ? miCertificado.FriendlyName : "", e.Message);
                        retorno = false;
                        return retorno;
                    }

                    // Non-short-circuit &, but both operands are plain bools, so the result is the
                    // same as &&.
                    if (esPrueba & EsTest)
                    {
                        #region SendTestSetAsync

                        // The upload returns only a zip key; the validation result has to be
                        // fetched afterwards with GetStatusZip.
                        string zipKey = srv.SendTestSetAsync(file, arrBytes, testid).ZipKey;

                        // Waits a fixed 10 seconds and then polls once, so a result the service
                        // has not finished by then comes back as whatever interim status it
                        // reports.
                        System.Threading.Thread.Sleep(10000);

                        // Only the first response is read; an empty array throws
                        // IndexOutOfRangeException, which the outer catch turns into strError
                        // while retorno stays false.
                        FEV2.DianResponse[] dr = srv.GetStatusZip(zipKey);
                        retorno = dr[0].IsValid;
                        Msg = dr[0].StatusDescription;

                        string[] errores = dr[0].ErrorMessage;
                        // A null XmlBase64Bytes leaves xmlApplication empty. If ErrorMessage is
                        // null, the exception is swallowed and Msg keeps only the status
                        // description, while retorno is already set from IsValid.
                        try
                        {
                            xmlApplication = Encoding.UTF8.GetString(dr[0].XmlBase64Bytes ?? new byte[0]);

                            foreach (var sm in errores)
                            {
                                // Appends each error on its own line, for example "Procesado" with
                                // errors ["a", "b"] becomes "Procesado\na\nb".
                                Msg = string.Format("{0}{1}{2}", Msg, Environment.NewLine, sm);
                            }
                        }
                        catch { }


                        #endregion
                    }
                    else
                    {
                        #region SendBillSync 
                        // Synchronous send: the verdict, description and application response XML
                        // come back in this single call.
                        FEV2.DianResponse dr = srv.SendBillSync(file, arrBytes);
                        retorno = dr.IsValid;
                        Msg = dr.StatusDescription;

                        string[] errores = dr.ErrorMessage;
                        // Same handling as the test set branch. A missing error list leaves Msg as
                        // just the status description.
                        try
                        {
                            xmlApplication = Encoding.UTF8.GetString(dr.XmlBase64Bytes ?? new byte[0]);

                            foreach (var sm in errores)
                            {
                                Msg = string.Format("{0}{1}{2}", Msg, Environment.NewLine, sm);
                            }
                        }
                        catch { }
                        #endregion
                    }
                    // If Close throws after retorno was set from IsValid, the outer catch fills
                    // strError but the method can still return true.
                    srv.Close();
                }
              

            // Assigned only when nothing threw; on any exception path Mensaje stays empty.
            Mensaje = Msg;

            }
            catch (Exception excepcion)
            {
                // Reports message, stack trace and the document's identifying fields; retorno
                // keeps whatever value it had when the exception was raised.
                strError = string.Format("EnviarDocumentoFAllo--> {0} --> {1} {2} {3} {4}", excepcion.Message, excepcion.StackTrace, documento.TipoFactura, documento.NumeroFactura, documento.Ruta);

            }
            return retorno;
        }

        /// <summary>
        /// Queries the status of a previously submitted document by its track id. Returns IsValid
        /// from the service, or false on any failure.
        /// </summary>
        public static Boolean ObtenerStatus(string strserial, string trackid, Boolean esPrueba, out string strError, out string Mensaje)
        {
            Mensaje = "";
            strError = "";
            Boolean retorno = false;
            try
            {

                 // An empty or null track id returns false with both strError and Mensaje empty,
                 // so callers cannot tell it apart from a silent non-result.
                 if (string.IsNullOrEmpty(trackid) )
                        { return retorno; }
               

                X509Certificate2 miCertificado = null;
                try
                {
                    using X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadOnly);
                    var fcollection = store.Certificates.Find(X509FindType.FindBySerialNumber, strserial, false);
                    if (fcollection != null && fcollection.Count == 1)
                    {
                        miCertificado = fcollection[0];
                        if (!miCertificado.HasPrivateKey)
                        {
                            throw new Exception("Certificate has no private key.");
                        }
                    }
                    store.Close();
                }
                catch (Exception e)
                {
                    strError = string.Format("Error Certificado: {0} {1}", miCertificado?.FriendlyName, e.Message);
                    retorno = false;
                    return retorno;
                }

                // Widens the protocol set only when it equals exactly Ssl3 | Tls; any other
                // combination is left as it is.
                if (System.Net.ServicePointManager.SecurityProtocol == (SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls))
                {
                    System.Net.ServicePointManager.SecurityProtocol =
                        SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                WSHttpBinding wsHttpBinding = new WSHttpBinding(SecurityMode.TransportWithMessageCredential);
                wsHttpBinding.Name = "WSHttpBinding_IWcfDianCustomerServices";
                wsHttpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
                wsHttpBinding.Security.Message.ClientCredentialType = MessageCredentialType.Certificate;
                wsHttpBinding.Security.Message.AlgorithmSuite = System.ServiceModel.Security.SecurityAlgorithmSuite.Basic256Sha256;
                wsHttpBinding.Security.Message.EstablishSecurityContext = false;
                string endpointURL = UrlProduccion;
                if (esPrueba)
                {
                    endpointURL = UrlHabilitacion;
                }
                EndpointAddress endpointAddress = new EndpointAddress(endpointURL);
                FEV2.WcfDianCustomerServicesClient srv =new FEV2.WcfDianCustomerServicesClient (wsHttpBinding, endpointAddress);

                try
                {
                    srv.ClientCredentials.ClientCertificate.Certificate = miCertificado;
                }
                catch (Exception e)
                {
                    strError = string.Format("Asignacion Certificado: {0} {1}", miCertificado?.FriendlyName, e.Message);
                    retorno = false;
                    return retorno;
                  
                }
                // The client is closed straight after the call; the response object is still read
                // afterwards.
                FEV2.DianResponse dr = srv.GetStatus(trackid);
                srv.Close();

                string[] errores = dr.ErrorMessage;

                string Msg = dr.StatusDescription;
                // Unlike the send methods, there is no inner try here, so a null ErrorMessage
                // raises NullReferenceException. The outer catch reports it and retorno stays
                // false.
                foreach (var sm in errores)
                {
                    Msg = string.Format("{0}{1}{2}", Msg, Environment.NewLine, sm);
                }
                // The result reflects IsValid from the service. Mensaje carries the service's
                // status message, then the status description and the error messages.
                retorno = dr.IsValid;
                // With StatusMessage "M", description "D" and errors ["e1"], Mensaje becomes
                // "M\nD\ne1".
                Mensaje = string.Format("{0}{1}{2}", dr.StatusMessage, Environment.NewLine, Msg);
            }
            catch (Exception excepcion)
            {
                strError = string.Format("EnviarDocumentoFAllo--> {0} --> {1} {2} ", excepcion.Message, excepcion.StackTrace,  trackid); 
            }
            return retorno;
        }





        /// <summary>
        /// Takes a document file and connection strings. It resolves a year value and a dash-string
        /// for the file's path through ClProcesar.ConsultaRuta, using the company code.
        /// </summary>
        public static bool EnviaCorreo(string strdirectorio,
            string strCadenaConexionOrigen, string strCadenaConexion,
            string strRutaLogo,
            System.IO.FileInfo fi, X509Certificate2 certificado,
             string stremail, string strRutaBase,
           bool sobreescribir
            )
        {
            bool retorno = false;
            // Directory of the given file with a trailing forward slash, whatever separator the
            // platform uses.
            string strRuta = string.Format("{0}/", fi.DirectoryName);
            string strano = "";
            long Consec = 0;
            string strCadenaGuiones = "";
            var conexionOrigen = new NpgsqlConnection(strCadenaConexionOrigen);
            ClProcesar.ConsultaRuta(fi.FullName, CodigoEmpresa, conexionOrigen, out strano, out strCadenaGuiones);

            // If strano is not a valid integer, TryParse leaves Consec at 0.
            long.TryParse(strano, out Consec);

            // Scans every file in the same directory; the name test is a substring match, so "pdf"
            // or "xml" anywhere in the name counts, not only the extension.
            foreach (var file in fi.Directory.GetFiles("*.*"))
            {
                if (file.Name.Contains("pdf"))
                {
                    var Archivo = file.Name;
                }
                if (file.Name.Contains("xml"))
                {
                    var Archivo = file.FullName;
                }
            }
            var distRuta = fi.Directory.FullName;

            var conexion = new NpgsqlConnection(strCadenaConexion);

            return retorno;
        }

        /// <summary>
        /// Sends an event file to the service and returns its IsValid verdict. The bytes sent come
        /// from a zip path derived from documento.Ruta, and the strpath argument is overwritten
        /// before use.
        /// </summary>
        public static bool EnviarEvento(ConsultaDocumentoProcesar documento, string strpath, string strserial, Boolean esPrueba,out string strError, out string Mensaje, out string xmlApplication, Boolean EsFE = true)
        {
            Mensaje = "";
            strError = "";

            Boolean retorno = false;
            xmlApplication = "";
            try
            {
               
                byte[] arrBytes;
                string ruta = documento.Ruta;
                // Maps the XML path to its zip path by plain string replacement; for example
                // "/data/ev/a1.xml" becomes "/data/z/a1.zip". Every occurrence of "/ev" is
                // replaced, not only the directory part.
                string rutaZip = ruta.Replace("/ev", "/z");
                rutaZip = rutaZip.Replace(".xml", ".zip");
                // The existence check is made on the XML path; a missing zip instead surfaces when
                // ReadAllBytes throws, and the outer catch reports it through strError.
                if (!File.Exists(ruta))
                {
                    retorno = false;
                    Mensaje = string.Format("Archivo no se encuentra {0}{1}{2}", documento.TipoFactura, documento.NumeroFactura, documento.Ruta);
                    strError = Mensaje;
                    return retorno;
                }
                strpath = rutaZip;
                FileInfo fi = new FileInfo(strpath);
                strpath = fi.FullName;
                string nombreAcuseRecibo = fi.Name;
               
                arrBytes = File.ReadAllBytes(strpath);

                X509Certificate2 miCertificado = null;
                try
                {
                    using X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadOnly);
                    var fcollection = store.Certificates.Find(X509FindType.FindBySerialNumber, strserial, false);
                    if (fcollection != null && fcollection.Count == 1)
                    {
                        miCertificado = fcollection[0];
                        if (!miCertificado.HasPrivateKey)
                        {
                            throw new Exception("Certificate has no private key.");
                        }
                    }
                    store.Close();
                }
                catch (Exception e)
                {
                    strError = string.Format("Error Certificado: {0} {1}", miCertificado?.FriendlyName, e.Message);
                    retorno = false;
                    return retorno;
                }

                // Same process-wide protocol adjustment as in ObtenerStatus, taken only when the
                // current set is exactly Ssl3 | Tls.
                if (System.Net.ServicePointManager.SecurityProtocol == (SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls))
                {
                    System.Net.ServicePointManager.SecurityProtocol =
                        SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                WSHttpBinding wsHttpBinding = new WSHttpBinding(SecurityMode.TransportWithMessageCredential);
                wsHttpBinding.Name = "WSHttpBinding_IWcfDianCustomerServices";
                wsHttpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
                wsHttpBinding.Security.Message.ClientCredentialType = MessageCredentialType.Certificate;
                wsHttpBinding.Security.Message.AlgorithmSuite = System.ServiceModel.Security.SecurityAlgorithmSuite.Basic256Sha256;
                wsHttpBinding.Security.Message.EstablishSecurityContext = false;
                string endpointURL = UrlProduccion;
                if (esPrueba)
                {
                    endpointURL = UrlHabilitacion;
                }
                EndpointAddress endpointAddress = new EndpointAddress(endpointURL);
                string Msg = "";
                FEV2.WcfDianCustomerServicesClient srv = new FEV2.WcfDianCustomerServicesClient(wsHttpBinding, endpointAddress);
                try
                {
                    srv.ClientCredentials.ClientCertificate.Certificate = miCertificado ;
                }
                catch (Exception e)
                {
                    strError = string.Format("Asignacion Certificado: {0} {1}", miCertificado?.FriendlyName, e.Message);
                    retorno = false;
                    return retorno;
                }
                {
                    #region SendEventUpdateStatus 
                    // Only the zip bytes are sent; this operation takes no file name.
                    FEV2.DianResponse dr = srv.SendEventUpdateStatus(arrBytes);
                    srv.Close();
                    retorno = dr.IsValid;
                    Msg = dr.StatusDescription;

                    string[] errores = dr.ErrorMessage;
                    // A null error list from the service is swallowed here. retorno still
                    // reflects IsValid.
                    try
                    {
                        xmlApplication = Encoding.UTF8.GetString(dr.XmlBase64Bytes ?? new byte[0]);

                        foreach (var sm in errores)
                        {
                            Msg = string.Format("{0}{1}{2}", Msg, Environment.NewLine, sm);
                        }
                    }
                    catch { }
                    #endregion
                }

                // Set only after a successful call; exception paths leave Mensaje empty and report
                // through strError.
                Mensaje = Msg;

            }
            catch (Exception excepcion)
            {
                strError = string.Format("EnviarDocumentoFAllo--> {0} --> {1} {2} {3} {4}", excepcion.Message, excepcion.StackTrace, documento.TipoFactura, documento.NumeroFactura, documento.Ruta);

            }
            return retorno;
        }
    }
}
