/*
 * Lazily builds one WCF binding per transport (TCP, named pipe, HTTP and HTTPS) and keeps it in a
 * static field, so every ICAP client of one kind reuses the same binding object. Each binding
 * raises its message size and reader quotas to Int32.MaxValue, so the bytes of a whole file fit
 * into one message, and uses a 30-second open timeout with five-minute send and receive timeouts.
 * The null checks take no lock, so concurrent first calls may each build a binding and the last
 * one stored is kept; the competing bindings carry identical settings.
 */
using System;

using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Xml;

namespace ace.DocumentList.Engine.ICAP
{
    /// <summary>
    /// 외부 프로세스에 정의된 ICAP 서비스 Proxy를 생성하기 위한 Binding 객체들을 조회한다.
    /// </summary>
    internal static class ICAPBinding
    {
        /// <summary>
        /// Each field stays null until the first call to its getter and is then returned on every
        /// later call.
        /// </summary>
        private static NetTcpBinding _netTcpBinding;
        private static NetNamedPipeBinding _netNamedPipeBinding;
        private static NetHttpBinding _netHttpBinding;
        /// <summary>
        /// Kept apart from the plain HTTP binding because the two differ in security mode and
        /// cannot be shared.
        /// </summary>
        private static NetHttpBinding _netHttpsBinding;

        public static NetTcpBinding GetTCPBinding()
        {
            if (_netTcpBinding == null)
            {
                // Open fails after 30 seconds, while a single send or receive may take up to five
                // minutes.
                _netTcpBinding = new NetTcpBinding() {
                    MaxReceivedMessageSize = Int32.MaxValue,
                    ReaderQuotas = new XmlDictionaryReaderQuotas()
                    {
                        MaxDepth = Int32.MaxValue,
                        MaxStringContentLength = Int32.MaxValue,
                        MaxArrayLength = Int32.MaxValue,
                        MaxBytesPerRead = Int32.MaxValue,
                        MaxNameTableCharCount = Int32.MaxValue
                    },
                    OpenTimeout = TimeSpan.FromSeconds(30),
                    ReceiveTimeout = TimeSpan.FromMinutes(5),
                    SendTimeout = TimeSpan.FromMinutes(5)
                };
                // The reliable-session idle timeout is set on the TCP and HTTP bindings only; the
                // named-pipe binding keeps its defaults for that setting.
                // Mono's NetTcpBinding has no reliable session.
                if (_netTcpBinding.ReliableSession != null)
                {
                    // The session may sit idle for an hour, far longer than the five-minute limit
                    // on a single send or receive.
                    _netTcpBinding.ReliableSession.InactivityTimeout = TimeSpan.FromHours(1);
                }
            }

            return _netTcpBinding;
        }
        /// <summary>
        /// One binding each for the http and https schemes in ScannerFactory; the https one uses
        /// transport security, which an https address requires.
        /// </summary>
        public static NetHttpBinding GetHttpBinding(bool transportSecurity = false)
        {
            // Picks the cached binding for the requested scheme; a null result means it is built
            // below and stored in the matching field.
            NetHttpBinding binding = transportSecurity ? _netHttpsBinding : _netHttpBinding;
            if (binding == null)
            {
                // Transport mode applies the transport security that an https address needs; None
                // serves plain http.
                binding = new NetHttpBinding(transportSecurity ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None)
                {
                    MaxBufferSize = Int32.MaxValue,
                    MaxReceivedMessageSize = Int32.MaxValue,
                    OpenTimeout = TimeSpan.FromSeconds(30),
                    ReceiveTimeout = TimeSpan.FromMinutes(5),
                    SendTimeout = TimeSpan.FromMinutes(5),
                    ReaderQuotas = new XmlDictionaryReaderQuotas()
                    {
                        MaxDepth = Int32.MaxValue,
                        MaxStringContentLength = Int32.MaxValue,
                        MaxArrayLength = Int32.MaxValue,
                        MaxBytesPerRead = Int32.MaxValue,
                        MaxNameTableCharCount = Int32.MaxValue
                    }
                };
                // Uses the same one-hour idle timeout as the TCP binding.
                binding.ReliableSession.InactivityTimeout = TimeSpan.FromHours(1);
                if (transportSecurity)
                    _netHttpsBinding = binding;
                else
                    _netHttpBinding = binding;
            }

            return binding;
        }
        public static NetNamedPipeBinding GetNamedPipeBinding()
        {
            if (_netNamedPipeBinding == null)
            { 
                // Applies the same size limits, reader quotas and timeouts as the other bindings.
                _netNamedPipeBinding = new NetNamedPipeBinding()
                {
                    MaxBufferSize = Int32.MaxValue,
                    MaxReceivedMessageSize = Int32.MaxValue,
                    OpenTimeout = TimeSpan.FromSeconds(30),
                    ReceiveTimeout = TimeSpan.FromMinutes(5),
                    SendTimeout = TimeSpan.FromMinutes(5),
                    ReaderQuotas = new XmlDictionaryReaderQuotas()
                    {
                        MaxDepth = Int32.MaxValue,
                        MaxStringContentLength = Int32.MaxValue,
                        MaxArrayLength = Int32.MaxValue,
                        MaxBytesPerRead = Int32.MaxValue,
                        MaxNameTableCharCount = Int32.MaxValue
                    }
                };
            }

            return _netNamedPipeBinding;
        }
    }
}
