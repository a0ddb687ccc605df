/*
 * Reply of SendTestSetAsync; its ZipKey names the upload for later status lookups.
 */
using System.Runtime.Serialization;

namespace SignSoapMessage.FEV2
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/UploadDocumentResponse")]
    public class UploadDocumentResponse
    {
        [DataMember]
        public string ZipKey { get; set; }
    }
}
