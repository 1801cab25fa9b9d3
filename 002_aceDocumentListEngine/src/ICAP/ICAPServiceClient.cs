using System;

using System.ServiceModel;
using System.ServiceModel.Channels;

namespace ace.DocumentList.Engine.ICAP
{
    /// <summary>
    /// ICAP server를 호출하기 위한 래퍼 클라이언트
    ///   원격의 ICAP service 인스턴스들과 통신하는 service proxy 클래스이다.
    /// </summary>
    internal class ICAPServiceClient : ClientBase<IICAPService>, IICAPServiceClient
    {
        /// <summary>
        /// Turning the ChannelFactory cache always on lets clients created with the same binding
        /// and address reuse one factory instead of building a new one each time.
        /// </summary>
        static ICAPServiceClient()
        {
            ClientBase<IICAPService>.CacheSetting = CacheSetting.AlwaysOn;
        }

        private ICAPServiceClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {

        }

        /// <summary>
        /// Opens the channel immediately, so connection failures surface here as exceptions;
        /// ScannerFactory relies on that to choose its fallback result.
        /// </summary>
        public static ICAPServiceClient Create(Binding binding, Uri serviceUrl)
        {
            ICAPServiceClient retVal = null;

            retVal = new ICAPServiceClient(binding, new EndpointAddress(serviceUrl, new AddressHeader[]{}));
            retVal.Open();

            return retVal;
        }

        public int ScanFile(string filename, byte[] content)
        {
            return this.Channel.ScanFile(filename, content);
        }

        /// <summary>
        /// A faulted channel throws on Close, so it is aborted instead; any exception during
        /// teardown is swallowed so Dispose never throws.
        /// </summary>
        void IDisposable.Dispose()
        {
            try
            {
                if (InnerChannel.State == CommunicationState.Faulted)
                    InnerChannel.Abort();
                else
                    InnerChannel.Close();
            }
            catch {}
        }
    }
}
