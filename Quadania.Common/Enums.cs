/*
 * Enumerations for setting formats, sorting, running-process handling and user sources.
 */
namespace Quadania.Common
{
    public enum SettingFormat
    {
        /// <summary>
        /// Starts at 1, so JSON is 2, Text is 3, and the default value 0 names no member.
        /// </summary>
        XML = 1,
        JSON,
        Text
    }

    public enum SortOrder
    {
        Ascending,
        Descending
    }

    public enum SortDirection
    {
        Ascending,
        Descending
    }

    public enum RunningProcessesModes
    {
        WaitOnProcesses,
        KillProcesses,
        AskUserToCloseProcesses,
        // The names the manager uses for the same modes.
        Ignore = WaitOnProcesses,
        Close = KillProcesses,
        WaitForUser = AskUserToCloseProcesses
    }

    namespace Enums
    {
        public enum UserSource
        {
            AD,
            AzureAD,
            DuoStation,
            quadaNia,
            Import
        }
    }
}
