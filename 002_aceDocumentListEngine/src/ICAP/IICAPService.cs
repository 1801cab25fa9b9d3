/*
 * WCF contract with one operation that takes a file name and its bytes and returns an int.
 */
using System.ServiceModel;

namespace ace.DocumentList.Engine.ICAP
{
    [ServiceContract(Namespace = "http://vendor.example", Name = "IICAPService")]
    public interface IICAPService
    {
        [OperationContract]
        int ScanFile(string filename, byte[] content);
    }
}
