/*
 * Holds a task's name with its last and next run texts, with value equality over all three
 * strings.
 */
using System;

namespace Quadania.Client.NewTray.Models
{
    public class TaskData
    {
        public string LastRun { get; set; }
        public string Name { get; set; }
        public string NextRun { get; set; }

        public override bool Equals(object obj)
        {
            return obj is TaskData taskData &&
                   (string.Equals(LastRun, taskData.LastRun, StringComparison.InvariantCulture) &&
                    string.Equals(Name, taskData.Name, StringComparison.InvariantCulture) &&
                    string.Equals(NextRun, taskData.NextRun, StringComparison.InvariantCulture));
        }

        /// <summary>
        /// Concatenates NextRun, LastRun and Name, with null adding nothing, and hashes the result;
        /// splits such as "ab"+"c" and "a"+"bc" share a hash, and Equals tells them apart.
        /// </summary>
        public override int GetHashCode()
        {
            return (NextRun + LastRun + Name).GetHashCode();
        }
    }
}
