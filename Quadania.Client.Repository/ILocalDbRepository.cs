/*
 * Declares the operations the client needs from its local store. They cover recording client
 * running time and application inventory passes with start, end and reported markers. They also
 * save, update and mark applications as deleted or reported, and track application usage per
 * process. Matching read methods return what has not yet been reported.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Quadania.Client.Data;

namespace Quadania.Client.Repository
{
    public interface ILocalDbRepository
    {
        void InitDb();

        void SetClientTime();
        void SetClientTime(DateTime datetime);

        void SetClientUsageEnd();
        DateTime GetLatestInventoryEnd();

        void SetApplicationInventoryStart();
        ApplicationInformation GetApplicationByName(string name);
        List<ApplicationInformation> GetAllApplications();

        void MarkApplicationAsDeleted(ApplicationInformation application);
        void SaveApplications(List<ApplicationInformation> applications);
        void UpdateApplications(List<ApplicationInformation> applications);
        void SetApplicationInventoryEnd();

        bool HasApplicationInventoryEnded();
        bool IsApplicationInventoryReported();
        bool ShouldApplicationInventoryBeReported();

        List<ApplicationInformation> GetNewApplications();
        List<ApplicationInformation> GetNewApplications(bool onlyUsed);
        void MarkApplicationsAsReported(List<ApplicationInformation> applications);

        List<ApplicationInformation> GetRemovedApplications();
        void DeleteRemovedApplications();

        void SetApplicationInventoryReported();
        void SetApplicationInventoryReported(DateTime dateTime);

        ApplicationInformation GetApplication(int id);

        List<ApplicationInformation> GetUsedApplicationsNotReported();
        List<ApplicationInformation> GetUsedApplicationInformation();

        /// <summary>
        /// Usage is closed either for every open entry at one given end time, or for a single
        /// process by its id.
        /// </summary>
        void SetAllApplicationUsageEnd(DateTime endTime);
        void SetApplicationUsageStart(ApplicationUsage au);
        /// <summary>
        /// Usage start receives a whole ApplicationUsage record, while usage end is keyed only by
        /// process id.
        /// </summary>
        void SetApplicationUsageEnd(int pid);

        List<ClientUsage> GetClientUsage();
        void DeleteEndedClientUsages();

        List<ApplicationUsage> GetApplicationUsage();
        void DeleteApplicationUsage(List<ApplicationUsage> usageList);
        void RemoveLocalDatabase();
    }

}
