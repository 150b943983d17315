/*
 * Declares every call the client makes to the management server. These cover registration and
 * settings, work polling, logging, and application install reports and requests. They also cover
 * inventory and reliability uploads, messages, distribution points and usage metering.
 * WcfServerRepository implements it by forwarding each call as a remote operation by name, but for
 * a number of members it throws NotImplementedException instead. Code holding only this interface
 * cannot tell which members throw, so a call path has to be checked against the implementation in
 * use.
 */
using System;
using System.Collections.Generic;
using Quadania.Common.DataContract;

namespace Quadania.Client.Repository
{
    public interface IServerRepository
    {
        /// <summary>
        /// In WcfServerRepository, true stops every write of the LastEndpoint property and the move
        /// of that endpoint to the front of the try order; its constructor starts with false.
        /// </summary>
        bool ReadOnly { get; set; }

        Guid GetComputerId(Guid organizationId, Guid uuid, string macAddress, string computerName);
        /// <summary>
        /// WcfServerRepository sends this to the remote operation named GetSettings2.
        /// </summary>
        ClientSettingsData GetSettings(Guid computerId, string computerName, string clientVersion);
        void SetStatus(Guid computerId, int status);
        /// <summary>
        /// WcfServerRepository throws NotImplementedException for this and for both other UltraVNC
        /// members.
        /// </summary>
        UltraVncSession GetUltraVncSession(Guid computerId, string username);
        WorkData GetWork(ClientStatusData clientStatus);
        void SetUltraVncEnabled(Guid computerId, bool isEnabled);
        UltraVncSettings GetUltraVncSettings(Guid computerId);
        /// <summary>
        /// In WcfServerRepository both Log overloads catch a failed remote call and write it to the
        /// local logger. This overload sends Guid.Empty as the application id and a null username.
        /// </summary>
        void Log(int level, string message, Guid computerId);
        /// <summary>
        /// Throws NotImplementedException in WcfServerRepository. The same holds for
        /// ApplicationReportUser, ValidateApplicationImage, GetApplicationPostponeOptions,
        /// GetApplicationCountDownValue and GetInventoryQueriesWithNamespace.
        /// </summary>
        UserApplicationStatus GetApplicationStatusForUser(Guid computerId, Guid applicationId, string sid);
        void Log(int level, string message, Guid computerId, Guid applicationId, string username = null);
        /// <summary>
        /// action and exitCode travel as raw integers; WcfServerRepository returns the remote
        /// boolean through an unboxing cast.
        /// </summary>
        bool ApplicationReport(Guid computerId, Guid applicationId, int action, int exitCode);
        bool ApplicationReportUser(Guid computerId, Guid applicationId, int action, int exitCode, string sid, string username);
        bool ValidateApplicationImage(Guid applicationId, Guid computerId, string packageChecksum);
        List<int> GetApplicationPostponeOptions(Guid applicationId);
        List<InventoryQueryData> GetInventoryQueries(Guid computerId);
        int GetApplicationCountDownValue(Guid applicationId);
        List<InventoryQueryWithNamespaceData> GetInventoryQueriesWithNamespace(Guid computerId);
        bool ReportHardwareInventory(Guid computerId, List<InventoryHardwareData> inventoryResult);
        bool ReportSoftwareInventory(Guid computerId, List<InventorySoftwareData> inventoryResult);
        bool ReportUpdateInventory(Guid computerId, List<InventoryUpdateData> inventoryResult);
        bool ReportUpdateMissing(Guid computerId, List<InventoryUpdateData> inventoryResult);
        void InstantTaskReport(Guid computerId, Guid taskId, bool success, string message);
        List<DistributionPointData> ListAvailableDistibutionPoints(Guid computerId);
        /// <summary>
        /// WcfServerRepository maps this to the remote operation
        /// GetDistributionPointOneDriveAccessToken.
        /// </summary>
        string GetAccessTokenForOnedriveDistributionPoint(Guid distributionPointId);
        List<MessageData> GetMessages(Guid computerId, bool onlyUrgent);
        PlatformData GetPlatform(Guid computerId);
        string GetComputerSettings(Guid computerId);
        void ResetComputerApplications(Guid computerId);
        bool EmailNotificationEnabled(Guid organizationId);
        List<ClientApplicationData> ListComputerApplications(Guid computerId, string sid = "");
        void SetReinstallApplications(Guid computerId, List<Guid> applicationIds);
        /// <summary>
        /// The assignment travels as a single byte in both directions.
        /// </summary>
        byte GetComputerAssignment(Guid computerId);
        void SetComputerAssignment(Guid computerId, byte assignment);
        void SetNotificationAddress(Guid computerId, string emailAddress);
        NotificationData GetNotification(Guid computerId);
        List<ClientApplicationData> ListClientSelectableApplications(Guid computerId);
        void SetSelectedApplications(Guid computerId, List<Guid> applicationIds);
        void CreateRestartTask(Guid computerId, bool toSOS);
        void ReportComputerUsage(Guid computerId, DateTime startTime, DateTime shutdownTime);
        void ReportNewApplications(Guid computerId, List<MeteringApplicationData> applications);
        void ReportRemovedApplications(Guid computerId, List<MeteringApplicationData> applications);
        void ReportApplicationUsage(Guid comuterId, List<MeteringApplicationUsageData> applicationUsage);
        void SetExtraInformation(Guid computerId, string teamViewerId);
        void ResetComputerApplicationError(Guid computerId, Guid applicationId);
        List<ClientApplicationData> ListClientRequestableApplications(Guid computerId);
        Guid AddClientRequest(Guid computerId, List<Guid> applicationIds, string userName);
        List<RequestData> ListClientRequests(Guid computerId, string userName);
        bool ProcessRequest(Guid requestId, Guid applicationId, bool approved, string userName);
        void SetUninstallApplication(Guid computerId, Guid applicationId);
        /// <summary>
        /// IsOnline, SetInstallationTime and GetWolSettings throw NotImplementedException in
        /// WcfServerRepository.
        /// </summary>
        bool IsOnline();
        void SetInstallationTime(Guid computerId, Guid applicationId, DateTime installTime);
        ClientWOLSettingsData GetWolSettings(string computerIdToWake);
        /// <summary>
        /// All four reliability reports below throw NotImplementedException in WcfServerRepository.
        /// </summary>
        bool ReportReliabilityMetricsInventory(Guid computerId, List<InventoryReliabilityMetricData> inventoryResult);
        bool ReportReliabilityDetailsInventory(Guid computerId, List<InventoryReliabilityDetailData> inventoryResult);
        bool ReportInitialReliabilityMetricsInventory(Guid computerId, List<InventoryReliabilityMetricData> inventoryResult);
        bool ReportInitialReliabilityDetailsInventory(Guid computerId, List<InventoryReliabilityDetailData> reliabilityDetails);
    }
}
