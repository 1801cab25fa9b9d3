using System;
using System.Runtime.CompilerServices;

using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Transactions;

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
            try
            {
                SetCacheSetting();
            }
            catch (TypeLoadException)
            {
                // Mono's WCF has no CacheSetting; each client then builds its own channel factory.
            }
        }

        /// <summary>
        /// Kept apart from the static constructor, so a runtime without CacheSetting fails when
        /// this method is compiled and the constructor can go on.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetCacheSetting()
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

            // Mono's WCF leaves a transaction of its own as the thread's ambient transaction when
            // it builds the channel (a store connection opened later would enlist in it); the
            // caller's ambient transaction is put back.
            Transaction ambient = Transaction.Current;
            try
            {
                retVal = new ICAPServiceClient(binding, new EndpointAddress(serviceUrl, new AddressHeader[]{}));
                retVal.Open();
            }
            catch
            {
                // A client that could not be opened is aborted before the error goes on.
                if (retVal != null)
                    retVal.Abort();
                throw;
            }
            finally
            {
                Transaction.Current = ambient;
            }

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
