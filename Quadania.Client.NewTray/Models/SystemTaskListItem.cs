/*
 * Describes one operating-system task entry; only Enabled can be set from outside the assembly.
 */
using Quadania.Client.NewTray.Enums;

namespace Quadania.Client.NewTray.Models
{
    public class SystemTaskListItem
    {
        public bool Enabled { get; set; }
        public string HelpText { get; internal set; }
        public string Name { get; internal set; }
        public OperationSystemTask Value { get; internal set; }
    }
}
