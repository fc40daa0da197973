/*
 * Declares the WCF service contract for the host's device information, host table and interface
 * addresses. The WebGet operations answer HTTP GET requests. The WebInvoke operations use POST,
 * which is WebInvoke's default method when none is given.
 */
using System;
using System.ServiceModel;

namespace K2ConfigWCFService
{
    #region Service Contract
    [ServiceContract]
    public interface IK2ConfigService
    {
        [OperationContract, System.ServiceModel.Web.WebGet]
        System.Xml.Linq.XElement GetDeviceInfo();
        [OperationContract, System.ServiceModel.Web.WebGet]
        string[] GetHostTable();
        [System.ServiceModel.Web.WebInvoke]
        [OperationContract]
        Uri GetInterfaceIP(string searchPattern);
        [OperationContract, System.ServiceModel.Web.WebGet]
        string GetMessage();

        [System.ServiceModel.Web.WebInvoke]
        [OperationContract]
        bool SetHostTable(string[] newHostEntries);
        /// <summary>
        /// Wrapped body style lets the five parameters travel in one request body, each as its own
        /// named element. A bare body can carry only a single parameter.
        /// </summary>
        [System.ServiceModel.Web.WebInvoke(Method = "POST", BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        [OperationContract]
        UInt32 SetInterfaceIP(UInt32 interfaceIndex, string newIPAddress, string newSubnetMask, string newGateway, bool isDHCP);
        [System.ServiceModel.Web.WebInvoke]
        [OperationContract]
        UInt32 SetDeviceInfo(System.Xml.Linq.XElement infoDoc);
    }

    #endregion Service Contract
}
