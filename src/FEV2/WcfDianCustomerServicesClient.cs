/*
 * WCF client for IWcfDianCustomerServices: each method passes its arguments unchanged to the
 * channel that ClientBase builds from the binding and endpoint given to the constructor, and
 * returns the service's reply. The binding, address and message security are all chosen by the
 * caller. Opening, faults and closing follow ClientBase, so a client whose channel has faulted
 * cannot be used again.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace SignSoapMessage.FEV2
{
    public class WcfDianCustomerServicesClient : ClientBase<IWcfDianCustomerServices>, IWcfDianCustomerServices
    {
        public WcfDianCustomerServicesClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public DianResponse GetStatus(string trackId)
        {
            return Channel.GetStatus(trackId);
        }

        public DianResponse[] GetStatusZip(string trackId)
        {
            return Channel.GetStatusZip(trackId);
        }

        public DianResponse SendBillSync(string fileName, byte[] contentFile)
        {
            return Channel.SendBillSync(fileName, contentFile);
        }

        public UploadDocumentResponse SendTestSetAsync(string fileName, byte[] contentFile, string testSetId)
        {
            return Channel.SendTestSetAsync(fileName, contentFile, testSetId);
        }

        public DianResponse SendEventUpdateStatus(byte[] contentFile)
        {
            return Channel.SendEventUpdateStatus(contentFile);
        }
    }
}
