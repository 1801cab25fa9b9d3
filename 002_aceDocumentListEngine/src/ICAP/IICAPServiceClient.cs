using System;

namespace ace.DocumentList.Engine.ICAP
{
    /// <summary>
    /// A scanner handed out by ScannerFactory: the ICAP service contract plus Dispose, so callers
    /// can close the channel with a using block.
    /// </summary>
    public interface IICAPServiceClient : IICAPService, IDisposable
    {
    }
}
