using System;

namespace Quadania.Common
{
    /// <summary>
    /// Where an application image lies on a distribution point drive; the same layout as the HTTP
    /// distribution point (Downloader): shared images under "shared\{application}", others under
    /// the organization.
    /// </summary>
    public static class DistributionPointPathHelper
    {
        /// <summary>
        /// drive is a bare letter, e.g. "Z" gives "Z:\{organizationId}\{packageId}.wim".
        /// </summary>
        public static string GetImageFilePath(string drive, Guid applicationId, Guid organizationId, Guid sharedSourceApplicationId, Guid packageId, bool isShared)
        {
            if (isShared)
            {
                return string.Format(@"{0}:\shared\{1}\{2}.wim", drive, applicationId, packageId);
            }
            if (!sharedSourceApplicationId.Equals(Guid.Empty))
            {
                return string.Format(@"{0}:\shared\{1}\{2}.wim", drive, sharedSourceApplicationId, packageId);
            }
            return string.Format(@"{0}:\{1}\{2}.wim", drive, organizationId, packageId);
        }
    }
}
