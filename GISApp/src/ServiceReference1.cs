// Stands for the generated WCF service reference "ServiceReference1" of the FMP service: the four calls App makes (SOAP, tempuri.org).
using System.ServiceModel;

namespace ServiceReference1
{
    [ServiceContract]
    public interface IService
    {
        [OperationContract]
        string getFMPConfig(string user, string password, string version);

        [OperationContract]
        string getFMPLayers(string user, string password, string version);

        [OperationContract]
        string getFMP(string user, string password, string version);

        [OperationContract]
        string postFMP(string user, string password, string version, string xml);
    }
}
