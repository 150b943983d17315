// Stand-in for the vendor's WCF contract of the SOS service (Quadania.Server.ServiceContract): the operations that
// the SOS tool's ServerRepository calls by name. Every answer is DataSet XML text. Nothing binds ServerRepository;
// this lets it build.
using System;
using System.ServiceModel;

namespace Quadania.Server.ServiceContract
{
    [ServiceContract]
    public interface ISosService
    {
        [OperationContract]
        string sos_ComputerName_Select_300(string uuid, string macAddress);

        [OperationContract]
        string GetOrganizationId(string passphrase);

        [OperationContract]
        string GetGroupsByOrganization(string organizationId);

        [OperationContract]
        string GetComputersByOrganization(string groupId, string organizationId);

        [OperationContract]
        string sos_Fileserver_Select_330(string computerId, string ipAddress, string subnetMask);

        [OperationContract]
        string sos_Platform_Select_200(string computerId);

        [OperationContract]
        string sos_PlatformType_Select_200(string computerId);

        [OperationContract]
        string sos_Settings_Select_200(string computerId);

        [OperationContract]
        string sos_DiskConfig_Select_200(string computerId, bool isUefi);

        [OperationContract]
        string sos_BootStore_Select_200(string computerId, bool isUefi);

        [OperationContract]
        string sos_ComputerAssignment_Select_200(string computerId);

        [OperationContract]
        string sos_OnlineDrivers_Select_200(string computerId);

        [OperationContract]
        string sos_OfflineDrivers_Select_200(string computerId);

        [OperationContract]
        string sos_ComputerName_Update_200(string computerId, string computerName);

        [OperationContract]
        string sos_ComputerStatus_Update_200(string computerId, int status);

        [OperationContract]
        string sos_LogToDB_200(string computerId, int severity, string message);

        [OperationContract]
        string sos_UUIDAndMacAddress_Update_200(string computerId, string macAddress, string uuid);

        [OperationContract]
        string GetPreCommand(Guid computerId);

        [OperationContract]
        string GetPostCommand(Guid computerId);
    }
}
