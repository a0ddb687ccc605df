using System.ServiceModel;

namespace SignSoapMessage.FEV2
{
    /// <summary>
    /// Contract of DIAN's WcfDianCustomerServices, as a service reference generates it, with only
    /// the operations that EnvioFEV2 calls. The actions are the default ones of the service.
    /// </summary>
    [ServiceContract(Namespace = "http://wcf.dian.colombia")]
    public interface IWcfDianCustomerServices
    {
        [OperationContract]
        DianResponse GetStatus(string trackId);

        [OperationContract]
        DianResponse[] GetStatusZip(string trackId);

        [OperationContract]
        DianResponse SendBillSync(string fileName, byte[] contentFile);

        [OperationContract]
        UploadDocumentResponse SendTestSetAsync(string fileName, byte[] contentFile, string testSetId);

        [OperationContract]
        DianResponse SendEventUpdateStatus(byte[] contentFile);
    }
}
