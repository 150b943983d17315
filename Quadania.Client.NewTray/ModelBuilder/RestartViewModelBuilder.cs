/*
 * Builds the restart reminder dialog model with a fixed list of four remind-in options and the
 * first option preselected. Option values are in seconds, unlike the postpone builder's minutes:
 * the Minutes15 text carries 900 here where the postpone options carry 15.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Quadania.Client.NewTray.Helpers;
using Quadania.Client.NewTray.Interfaces.Helpers;
using Quadania.Client.NewTray.Interfaces.ModelBuilder;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Models;
using Quadania.Client.NewTray.Resources;
using Quadania.Client.NewTray.ViewModel;

namespace Quadania.Client.NewTray.ModelBuilder
{
    public class RestartViewModelBuilder : IRestartViewModelBuilder
    {
        private readonly ISettingsHelper _settingsHelper;

        public RestartViewModelBuilder(ISettingsHelper settingsHelper)
        {
            _settingsHelper = settingsHelper;
        }

        public IRestartViewModel Build(string applicationName)
        {
            var remindMeOptions = GetRemindMeOptions();

            return new RestartViewModel()
            {
                ApplicationName = applicationName,
                WindowTitle = $"{_settingsHelper.GetApplicationTitle()} - powered by quadaNia",
                RemindInOptions = remindMeOptions,
                SelectedValue = remindMeOptions[0],
            };
        }

        private List<ValueItem> GetRemindMeOptions()
        {
            // Each value is the label's duration in seconds, e.g. 3600 for one hour and 14400 for
            // four hours.
            return new List<ValueItem>()
            {
                new ValueItem(){ Text = LocalizedText.Minutes15, Value = 900 },
                new ValueItem(){ Text = LocalizedText.Minutes30, Value = 1800 },
                new ValueItem(){ Text = LocalizedText.Hour1, Value = 3600 },
                new ValueItem(){ Text = LocalizedText.Hour4, Value = 14400 },
            };
        }

        [Conditional("DEBUG")]
        private void AddDebugValue(List<ValueItem> list)
        {
            // Adds a 15-second option; the method is compiled away from calls outside DEBUG
            // builds.
            list.Add(new ValueItem(){ Text = "15 sek", Value = 15 });
        }
    }
}
