/*
 * Declares the operations a client uses to read and update per-computer data held on a remote
 * server: looking up computers and groups, reading settings, distribution point, platform, disk,
 * boot store, driver and pre and post command data, and writing name, status, identity and log
 * entries. Most members take a ComputerData whose Id identifies the computer, so a caller first
 * obtains that record through GetComputerInformation or GetComputers.
 */
using System;
using System.Collections.Generic;
using Quadania.Client.Data;
using Quadania.Common.DataContract;

namespace Quadania.Sos.Repository
{
    public interface IServerRepository
    {
        string GetFirstEndpoint();

        #region ComputerData

        /// <summary>
        /// Returns null when no computer matches the UUID and MAC address pair.
        /// </summary>
        ComputerData GetComputerInformation(Guid uuid, string macAddress );
        #endregion

        #region Group data
        List<GroupData> GetGroups(string passphrase);
        #endregion

        #region Computers
        List<ComputerData> GetComputers( Guid organizationId, Guid groupId);
        #endregion

        #region Computer Settings
        /// <summary>
        /// Returns whether the lookup succeeded; on success the implementation writes the values
        /// into the passed computer instead of returning them.
        /// </summary>
        bool GetSettings(ComputerData computer);
        #endregion

        #region DistributionPoint
        #region Distributionpoint
        DistributionPointData GetDistributionPoint(ComputerData computer, IpConfiguration ipConfiguration);
        #endregion

        #region Platform
        PlatformTypeData GetPlatform(ComputerData computer);
        string GetPlatformSettings(ComputerData computer);

        #endregion

        #region Diskpart
        string GetDiskpart(ComputerData computer, bool isUefi);
        #endregion

        #region Boot store
        string GetBootStoreCommand(ComputerData computer, bool isUefi);
        #endregion
        #endregion

        #region Online drivers
        string GetOnlineDrivers(ComputerData computer);

        string GetOfflineDrivers(ComputerData computer);
        #endregion

        #region Set
        bool SetComputerName(ComputerData computer);
        bool SetStatus(ComputerData computer, int status);
        void LogToDB(ComputerData computer, int severity, string message);
        bool SetComputerToId(ComputerData computer);
        string GetPreCommand(ComputerData computer);

        string GetPostCommand(ComputerData computer);
        #endregion

        HardwareDriverData GetHardwareDrivers(Guid id);   
    }
}
