/*
 * Declares client-side storage for key/value properties and settings, scheduled tasks, shown
 * messages and the list of server endpoints.
 */
using System;
using System.Collections.Generic;
using Quadania.Common.DataContract;
using Quadania.Client.Data;

namespace Quadania.Client.Repository
{
    public interface ILocalRepository
    {
        /// <summary>
        /// WcfServerRepository reads its LastEndpoint key through this method and writes it back
        /// through Save(string, string).
        /// </summary>
        string GetProperty(string key);

        string GetSetting(string key);
        string GetSetting(string key, bool isPolicyEnabled);
        int GetSetting(string key, int defaultValue);
        void Save(string key, string value);
        void Save(string key, int value);
        void SaveSetting(string key, string value);
        void SaveSetting(string key, int value);
        void DeleteSetting(string key);

        void SaveTask(TaskData task);
        List<TaskData> GetTasks();
        void DeleteTask(Guid taskId);
        void SetTaskNextRun(Guid taskId, DateTime nextRun);
        void SetTaskLastRun(Guid taskId, DateTime lastRun);

        void SaveMessage(MessageData message);
        List<MessageData> GetShownMessages();
        /// <summary>
        /// WcfServerRepository's constructor throws when this returns null or an empty list.
        /// </summary>
        List<EndpointInformation> GetEndpoints();
        string GetTeamViewId();
    }
}
