// Stand-in for the ICAP virus-scan server's host: publishes IcapScanService with WCF on 127.0.0.1
// over net.tcp (the binding ScannerFactory picks for a net.tcp:// URL) at the port of the setting
// IcapPort. Started in-process with IcapServer.Start, or as a program: mono IcapServer.exe [port].
using System;
using System.Configuration;
using System.Globalization;
using System.ServiceModel;
using System.Xml;
using ace.DocumentList.Engine.ICAP;

namespace ace.Stubs.Icap
{
    public sealed class IcapServer : IDisposable
    {
        private readonly ServiceHost _host;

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
            _host = new ServiceHost(new IcapScanService());
            _host.AddServiceEndpoint(typeof(IICAPService), binding, Url);
            _host.Open();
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
            _host.Close();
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
