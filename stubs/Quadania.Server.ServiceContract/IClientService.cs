// Stand-in for the vendor's WCF contract assembly (Quadania.Server.ServiceContract): the operations that
// WcfServerRepository calls by name. Nothing binds WcfServerRepository; this lets it build.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Quadania.Common.DataContract;

namespace Quadania.Server.ServiceContract
{
    [ServiceContract]
    public interface IClientService
    {
        [OperationContract]
        Guid GetComputerId(Guid organizationId, Guid uuid, string macAddress, string computerName);

        [OperationContract]
        WorkData GetWork(ClientStatusData clientStatus);

        [OperationContract]
        ClientSettingsData GetSettings2(Guid computerId, string computerName, string clientVersion);

        [OperationContract]
        void SetStatus(Guid computerId, int status);

        [OperationContract]
        void Log(int level, string message, Guid computerId, Guid applicationId, string username);

        [OperationContract]
        bool ApplicationReport(Guid computerId, Guid applicationId, int action, int exitCode);

        [OperationContract]
        List<InventoryQueryData> GetInventoryQueries(Guid computerId);

        [OperationContract]
        bool ReportHardwareInventory(Guid computerId, List<InventoryHardwareData> inventoryResult);

        [OperationContract]
        bool ReportSoftwareInventory(Guid computerId, List<InventorySoftwareData> inventoryResult);

        [OperationContract]
        bool ReportUpdateInventory(Guid computerId, List<InventoryUpdateData> inventoryResult);

        [OperationContract]
        bool ReportUpdateMissing(Guid computerId, List<InventoryUpdateData> inventoryResult);

        [OperationContract]
        void InstantTaskReport(Guid computerId, Guid taskId, bool success, string message);

        [OperationContract]
        List<DistributionPointData> ListAvailableDistibutionPoints(Guid computerId);

        [OperationContract]
        string GetDistributionPointOneDriveAccessToken(Guid distributionPointId);

        [OperationContract]
        List<MessageData> GetMessages(Guid computerId, bool onlyUrgent);

        [OperationContract]
        PlatformData GetPlatform(Guid computerId);

        [OperationContract]
        string GetComputerSettings(Guid computerId);

        [OperationContract]
        void ResetComputerApplications(Guid computerId);

        [OperationContract]
        bool EmailNotificationEnabled(Guid organizationId);

        [OperationContract]
        List<ClientApplicationData> ListComputerApplications(Guid computerId);

        [OperationContract]
        void SetReinstallApplications(Guid computerId, List<Guid> applicationIds);

        [OperationContract]
        void SetUninstallApplication(Guid computerId, Guid applicationId);

        [OperationContract]
        byte GetComputerAssignment(Guid computerId);

        [OperationContract]
        void SetComputerAssignment(Guid computerId, byte assignment);

        [OperationContract]
        void SetNotificationAddress(Guid computerId, string emailAddress);

        [OperationContract]
        NotificationData GetNotification(Guid computerId);

        [OperationContract]
        List<ClientApplicationData> ListClientSelectableApplications(Guid computerId);

        [OperationContract]
        void SetSelectedApplications(Guid computerId, List<Guid> applicationIds);

        [OperationContract]
        void CreateRestartTask(Guid computerId, bool toSOS);

        [OperationContract]
        void ReportComputerUsage(Guid computerId, DateTime startTime, DateTime shutdownTime);

        [OperationContract]
        void ReportNewApplications(Guid computerId, List<MeteringApplicationData> applications);

        [OperationContract]
        void ReportRemovedApplications(Guid computerId, List<MeteringApplicationData> applications);

        [OperationContract]
        void ReportApplicationUsage(Guid comuterId, List<MeteringApplicationUsageData> applicationUsage);

        [OperationContract]
        void SetExtraInformation(Guid computerId, string teamViewerId);

        [OperationContract]
        void ResetComputerApplicationError(Guid computerId, Guid applicationId);

        [OperationContract]
        List<ClientApplicationData> ListClientRequestableApplications(Guid computerId);

        [OperationContract]
        Guid AddClientRequest(Guid computerId, List<Guid> applicationIds, string userName);

        [OperationContract]
        List<RequestData> ListClientRequests(Guid computerId, string userName);

        [OperationContract]
        bool ProcessRequest(Guid requestId, Guid applicationId, bool approved, string userName);
    }
}
