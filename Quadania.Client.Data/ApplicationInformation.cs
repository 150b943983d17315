using System;
using Quadania.Common;

namespace Quadania.Client.Data
{
    /// <summary>
    /// Inventory record for one executable file; strings start empty and dates start at
    /// Globals.EmptyDate so none is null after construction.
    /// </summary>
    public class ApplicationInformation
    {
        public int Id { get; set; }
        public string FullPath { get; set; }
        public string Filename { get; set; }
        public int Size { get; set; }
        public string CompanyName { get; set; }
        public string ProductName { get; set; }
        public string FileDescription { get; set; }
        public string FileVersion { get; set; }
        public string Language { get; set; }
        public DateTime Added { get; set; }
        public DateTime Deleted { get; set; }
        public DateTime Reported { get; set; }
        public bool IsInventoried { get; set; }

        public ApplicationInformation()
        {
            this.FullPath = "";
            this.Filename = "";
            this.CompanyName = "";
            this.ProductName = "";
            this.FileDescription = "";
            this.FileVersion = "";
            this.Language = "";
            this.Added = Globals.EmptyDate;
            this.Deleted = Globals.EmptyDate;
            this.Reported = Globals.EmptyDate;
            // New entries count as inventoried unless a caller clears the flag.
            this.IsInventoried = true;
        }

        /// <summary>
        /// Equality compares the fields GetHashCode mixes in, so equal objects hash alike.
        /// </summary>
        public override bool Equals(object obj)
        {
            ApplicationInformation app = obj as ApplicationInformation;

            return app != null && this.FullPath == app.FullPath && this.FileVersion == app.FileVersion
                && this.CompanyName == app.CompanyName && this.FileDescription == app.FileDescription && this.Filename == app.Filename
                && this.Language == app.Language && this.ProductName == app.ProductName && this.Size == app.Size;
        }

        /// <summary>
        /// Leaves out FullPath, so the same file at different locations yields the same value.
        /// </summary>
        public int GetGlobalHashCode()
        {
            return string.Format("{0}-{1}-{2}-{3}-{4}-{5}-{6}", this.CompanyName, this.FileDescription, this.Filename, this.FileVersion, this.Language, this.ProductName, this.Size).GetHashCode();
        }

        public override int GetHashCode()
        {
            return string.Format("{0}-{1}-{2}-{3}-{4}-{5}-{6}-{7}", this.CompanyName, this.FileDescription, this.Filename, this.FileVersion, this.Language, this.ProductName, this.Size, this.FullPath).GetHashCode();
        }

        /// <summary>
        /// Id and IsInventoried are not copied; the target keeps its own.
        /// </summary>
        public static void Copy(ApplicationInformation source, ApplicationInformation target)
        {
            target.FullPath = source.FullPath;
            target.Filename = source.Filename;
            target.Size = source.Size;
            target.CompanyName = source.CompanyName;
            target.ProductName = source.ProductName;
            target.FileDescription = source.FileDescription;
            target.FileVersion = source.FileVersion;
            target.Language = source.Language;
            target.Added = source.Added;
            target.Deleted = source.Deleted;
            target.Reported = source.Reported;
        }
    }
}
