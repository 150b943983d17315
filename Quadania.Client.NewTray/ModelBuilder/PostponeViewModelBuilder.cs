/*
 * Builds the postpone dialog model for an application: postpone choices come from the server per
 * application, falling back to four fixed choices when the server call fails or returns nothing,
 * and the countdown length comes from the server in minutes. Options are kept in minutes and
 * labelled by FormatValueAsText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quadania.Client.NewTray.Helpers;
using Quadania.Client.NewTray.Interfaces.Helpers;
using Quadania.Client.NewTray.Interfaces.ModelBuilder;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Models;
using Quadania.Client.NewTray.Resources;
using Quadania.Client.NewTray.ViewModel;
using Quadania.Client.Repository;
using Quadania.Common;

namespace Quadania.Client.NewTray.ModelBuilder
{
    public class PostponeViewModelBuilder : IPostponeViewModelBuilder
    {
        private readonly ISettingsHelper _settingsHelper;
        private readonly IServerRepository _serverRepository;

        public PostponeViewModelBuilder(ISettingsHelper settingsHelper, IServerRepository serverRepository)
        {
            _settingsHelper = settingsHelper;
            _serverRepository = serverRepository;
        }

        public IPostponeViewModel Build(string applicationName, System.Windows.Input.ICommand postponeCommand, System.Windows.Input.ICommand installCommand, int action, Guid applicationId)
        {
            var remindMeOptions = GetRemindMeOptions(applicationId);

            // ProgressMaxValue below is in seconds, e.g. a countdown of 5 minutes gives 300.
            var countDownMinutes = _serverRepository.GetApplicationCountDownValue(applicationId);

            return new PostponeViewModel(action, applicationName)
            {
                WindowTitle = $"{_settingsHelper.GetApplicationTitle()} - powered by quadaNia",
                PostponeOptions = remindMeOptions,
                SelectedValue = remindMeOptions[0],
                PostponeCommand = postponeCommand,
                InstallCommand = installCommand,
                ProgressMaxValue = countDownMinutes * 60,
            };
        }

        private List<ValueItem> GetRemindMeOptions(Guid applicationId)
        {
            List<int> result = null;
            // Exceptions from the server call are ignored so the fallback options below are used.
            try { result = _serverRepository.GetApplicationPostponeOptions(applicationId); } catch (Exception) { }

            if ((result?.Count ?? 0) == 0)
            {
                return new List<ValueItem>()
                {
                    new ValueItem(){ Text = LocalizedText.Minutes15, Value = 15 },
                    new ValueItem(){ Text = LocalizedText.Minutes30, Value = 30 },
                    new ValueItem(){ Text = LocalizedText.Hour1, Value = 60 },
                    new ValueItem(){ Text = LocalizedText.Hour4, Value = 240 },
                };
            }

            return result.Select(z => new ValueItem()
            {
                Text = FormatValueAsText(z),
                Value = z
            }).ToList();

        }

        /// <summary>
        /// Under 60 minutes gives e.g. "45 Minutes" with the unit capitalized; otherwise hours and
        /// remaining minutes, e.g. 90 gives hours 1 and minutes 90 − 60 = 30, and 120 gives "2 … 0
        /// …".
        /// </summary>
        private string FormatValueAsText(int numberOfMinutes)
        {
            if (numberOfMinutes < 60)
            {
                return $"{numberOfMinutes} {FirstLetterToUpper(LocalizedText.Minutes)}";
            }

            var hours = Math.Floor((double)numberOfMinutes / 60);
            var minutes = numberOfMinutes - (hours * 60);
            return $"{hours} {LocalizedText.Hour} {minutes} {LocalizedText.Minutes}";
        }

        /// <summary>
        /// A single-character string is upper-cased whole; null is returned as null.
        /// </summary>
        private string FirstLetterToUpper(string str)
        {
            if (str == null) return null;

            if (str.Length > 1)
                return char.ToUpper(str[0]) + str.Substring(1);

            return str.ToUpper();
        }
    }
}
