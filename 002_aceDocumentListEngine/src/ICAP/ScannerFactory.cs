/*
 * Chooses an IICAPServiceClient for an ICAP configuration. The scheme of the server URL selects a
 * creator from a case-insensitive table covering http, https, net.pipe and net.tcp, and each
 * creator opens an ICAPServiceClient with the matching binding. When the configuration is missing,
 * ICAP is disabled, no URL is set or the scheme is not in the table, a DummyScanner returns 300
 * for every file. When the creator throws, the caller gets a DummyScanner that returns 109 for
 * every file instead.
 */
using System;
using System.Collections.Generic;

using ace.DocumentList.Engine.Models;
using System.ServiceModel;

namespace ace.DocumentList.Engine.ICAP
{
    /// <summary>
    /// ICAP 서비스들에 대한 프록시들을 생성해내기 위한 팩토리
    /// </summary>
    public static class ScannerFactory
    {
        private static readonly object _syncObj = new object();
        /// <summary>
        /// Filled only in the static constructor and only read afterwards; keys compare
        /// case-insensitively, so "HTTPS" finds the https creator.
        /// </summary>
        private static Dictionary<String, Func<Uri, IICAPServiceClient>> _serviceCreators;

        static ScannerFactory()
        {
            _serviceCreators = new Dictionary<String, Func<Uri, IICAPServiceClient>>(StringComparer.OrdinalIgnoreCase);
            _serviceCreators["http"] = CreateICAPServiceHttp;
            _serviceCreators["https"] = CreateICAPServiceHttps;
            _serviceCreators["net.pipe"] = CreateICAPServiceNetPipe;
            _serviceCreators["net.tcp"] = CreateICAPServiceNetTCP;
        }

        public static IICAPServiceClient GetScanner(ICAPConfiguration cfg)
        {
            IICAPServiceClient retVal = null;
            if ((cfg == null) || !cfg.Enabled || (cfg.ServerUrl == null))
            {
                // ICAP 지원하지 않으므로, 항상 clean한 것으로 판단하는 dummyScanner를 생성
                retVal = new DummyScanner(300);
            }
            else
            {
                // server URL Scheme에 따라서 적절한 ICAP Service proxy 생성
                var scheme = cfg.ServerUrl.Scheme;
                Func<Uri,IICAPServiceClient> creator = null;
                // An unknown scheme such as ftp leaves creator null.
                _serviceCreators.TryGetValue(scheme, out creator);
                if (creator == null)
                {
                    //무시할 수 있도록 모든 파일이 clean하다고 판단하도록 한다.
                    retVal = new DummyScanner(300);
                }
                else
                {
                    // Any exception thrown while building or opening the client is swallowed here;
                    // the caller receives no error, only the fixed result below.
                    try
                    {
                        retVal = creator(cfg.ServerUrl);
                    }
                    catch
                    {
                        // ICAP 서버에 연결할 수 없으므로, 바이러스에 감염되어 있다고 판정하도록 한다.
                        retVal = new DummyScanner(109);
                    }
                }
            }

            return retVal;
        }
        private static IICAPServiceClient CreateICAPServiceHttp(Uri serviceUri)
        {
            return ICAPServiceClient.Create(ICAPBinding.GetHttpBinding(), serviceUri);
        }
        private static IICAPServiceClient CreateICAPServiceHttps(Uri serviceUri)
        {
            return ICAPServiceClient.Create(ICAPBinding.GetHttpBinding(true), serviceUri);
        }
        private static IICAPServiceClient CreateICAPServiceNetPipe(Uri serviceUri)
        {
            return ICAPServiceClient.Create(ICAPBinding.GetNamedPipeBinding(), serviceUri);
        }
        private static IICAPServiceClient CreateICAPServiceNetTCP(Uri serviceUri)
        {
            return ICAPServiceClient.Create(ICAPBinding.GetTCPBinding(), serviceUri);
        }

        /// <summary>
        /// Ignores the file name and content and returns the result fixed at construction; it holds
        /// no resources, so Dispose does nothing.
        /// </summary>
        private class DummyScanner : IICAPServiceClient
        {
            private int _result;

            public DummyScanner(int result)
            {
                this._result = result;
            }

            public int ScanFile(string fileName, byte[] fileContent)
            {
                return this._result;
            }

            public void Dispose()
            {
            }
        }
    }
}
