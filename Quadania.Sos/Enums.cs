using Quadania.Common.DataContract;

namespace Quadania.Sos
{
    /// <summary>
    /// What the server wants done with the computer (ComputerData.Assignment), in the server's
    /// ComputerAssignmentEnumData values. NoAction is 0, so a failed lookup does nothing.
    /// </summary>
    public enum Assignment
    {
        NoAction = ComputerAssignmentEnumData.Normal,
        OS = ComputerAssignmentEnumData.Reinstall,
        SOSAndOS = ComputerAssignmentEnumData.ReinstallFromScratch,
        CatchImage = ComputerAssignmentEnumData.CaptureImage,
        FromHDD = ComputerAssignmentEnumData.Disabled,
        AutopilotSetup = ComputerAssignmentEnumData.AutopilotSetup
    }

    /// <summary>
    /// PlatformTypeData.PlatformType, in the server's PlatformTypeEnumData values.
    /// </summary>
    public enum PlatformTypes
    {
        Unattended = PlatformTypeEnumData.Unattended,
        Image = PlatformTypeEnumData.Image
    }

    /// <summary>
    /// PlatformTypeData.ConfigType of a platform set up by a command, after the server's
    /// ConfigTypeEnumData values (Text, Xml, JSON).
    /// </summary>
    public enum PlatformConfigType
    {
        ExecuteCommand = ConfigTypeEnumData.JSON + 1
    }

    /// <summary>
    /// Status of a computer that has been identified in the SOS (sos_ComputerStatus_Update_200).
    /// </summary>
    public enum ComputerStatus
    {
        Registered = 1
    }

    /// <summary>
    /// Status reported by the SOS run (sos_ComputerStatus_Update_200), following Registered in
    /// the order of the run.
    /// </summary>
    public enum SOSComputerStatus
    {
        PartitionSOS = ComputerStatus.Registered + 1,
        ApplySupportOperatingSystem,
        ApplySupportoperatingSystemDone,
        PreApplyOperatingSystem,
        ApplyOperatingSystem,
        PostOperatingSystem,
        CatchOperating
    }
}
