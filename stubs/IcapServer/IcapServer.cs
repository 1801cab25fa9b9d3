// Stand-in for the ICAP virus-scan server's host: answers IcapScanService's ScanFile (the IICAPService
// contract) with WCF on 127.0.0.1 over net.tcp (the binding ScannerFactory picks for a net.tcp://
// URL) at the port of the setting IcapPort. Started in-process with IcapServer.Start, or as a
// program: mono IcapServer.exe [port].
// It accepts and answers the channels itself, one after the other, instead of through a ServiceHost:
// under Mono's ServiceHost a client now and then stays unanswered and its Open waits forever.
using System;
using System.Configuration;
using System.Globalization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Transactions;
using System.Xml;
using System.Xml.Linq;

namespace ace.Stubs.Icap
{
    public sealed class IcapServer : IDisposable
    {
        /// <summary>The contract's namespace (IICAPService's ServiceContract).</summary>
        private static readonly XNamespace Contract = "http://vendor.example";

        private readonly IcapScanService _service = new IcapScanService();
        private readonly IChannelListener<IDuplexSessionChannel> _listener;
        private volatile bool _stopping;

        private IcapServer(int port)
        {
            Url = new Uri(string.Format(CultureInfo.InvariantCulture, "net.tcp://127.0.0.1:{0}/icap", port));
            var binding = new NetTcpBinding
            {
                MaxReceivedMessageSize = int.MaxValue,
                ReaderQuotas = new XmlDictionaryReaderQuotas
                {
                    MaxDepth = int.MaxValue,
                    MaxStringContentLength = int.MaxValue,
                    MaxArrayLength = int.MaxValue,
                    MaxBytesPerRead = int.MaxValue,
                    MaxNameTableCharCount = int.MaxValue
                }
            };
            _listener = binding.BuildChannelListener<IDuplexSessionChannel>(Url);
            KeepAmbientTransaction(_listener.Open);
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>The URL to configure as the ICAP server (ace_documentconfig's ICAP URL).</summary>
        public Uri Url { get; private set; }

        /// <summary>Starts the server at the port of the appSettings entry IcapPort.</summary>
        public static IcapServer Start()
        {
            return Start(int.Parse(ConfigurationManager.AppSettings["IcapPort"], CultureInfo.InvariantCulture));
        }

        public static IcapServer Start(int port)
        {
            return new IcapServer(port);
        }

        public void Dispose()
        {
            _stopping = true;
            KeepAmbientTransaction(_listener.Close);
        }

        /// <summary>
        /// Accepts the clients' channels and answers one at a time: Mono's listener reads the
        /// remote address of every channel it handed out and not yet saw closed when it accepts the
        /// next, and loses that client if one of them is closing meanwhile.
        /// </summary>
        private void Accept()
        {
            while (!_stopping)
            {
                IDuplexSessionChannel channel = null;
                try
                {
                    channel = _listener.AcceptChannel(TimeSpan.FromSeconds(1));
                }
                catch (Exception)
                {
                    // A client that gave up before it was accepted; or the listener is closing.
                    Thread.Sleep(100);
                }
                if (channel != null)
                {
                    Serve(channel);
                }
            }
        }

        /// <summary>Answers each ScanFile request of the session until the client closes it.</summary>
        private void Serve(IDuplexSessionChannel channel)
        {
            try
            {
                channel.Open();
                Message request;
                while (channel.TryReceive(TimeSpan.FromMinutes(5), out request) && request != null)
                {
                    using (request)
                    {
                        channel.Send(Answer(request));
                    }
                }
                channel.Close();
            }
            catch (Exception)
            {
                channel.Abort();
            }
        }

        /// <summary>The ScanFile response (ScanFileResult) to a ScanFile request (filename, content).</summary>
        private Message Answer(Message request)
        {
            XmlDictionaryReader reader = request.GetReaderAtBodyContents();
            reader.MoveToContent();
            var body = (XElement)XNode.ReadFrom(reader);
            XElement content = body.Element(Contract + "content");
            bool empty = content == null || (string)content.Attribute(XNamespace.Get("http://www.w3.org/2001/XMLSchema-instance") + "nil") == "true";
            int result = _service.ScanFile((string)body.Element(Contract + "filename"), empty ? null : Convert.FromBase64String(content.Value));

            var response = new XElement(Contract + "ScanFileResponse", new XElement(Contract + "ScanFileResult", result));
            Message reply = Message.CreateMessage(request.Version, Contract.NamespaceName + "/IICAPService/ScanFileResponse", response.CreateReader());
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        /// <summary>
        /// Mono's WCF leaves a transaction of its own as the ambient transaction of the thread that
        /// opens or closes a listener (a later database connection there would enlist in it), so
        /// the caller's ambient transaction is put back, as ICAPServiceClient.CreateInstance does.
        /// </summary>
        private static void KeepAmbientTransaction(Action action)
        {
            Transaction ambient = Transaction.Current;
            try
            {
                action();
            }
            finally
            {
                Transaction.Current = ambient;
            }
        }

        public static void Main(string[] args)
        {
            using (var server = args.Length > 0 ? Start(int.Parse(args[0], CultureInfo.InvariantCulture)) : Start())
            {
                Console.WriteLine("ICAP stand-in listening at " + server.Url + "; press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
