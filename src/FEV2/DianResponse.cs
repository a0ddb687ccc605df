/*
 * Data contract for a reply of DIAN's send and status operations; its namespace and member names
 * must match the service's reply so that the serializer fills these properties.
 */
using System.Runtime.Serialization;

namespace SignSoapMessage.FEV2
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/DianResponse")]
    public class DianResponse
    {
        [DataMember]
        public string[] ErrorMessage { get; set; }

        [DataMember]
        public bool IsValid { get; set; }

        [DataMember]
        public string StatusCode { get; set; }

        [DataMember]
        public string StatusDescription { get; set; }

        [DataMember]
        public string StatusMessage { get; set; }

        [DataMember]
        public byte[] XmlBase64Bytes { get; set; }
    }
}
