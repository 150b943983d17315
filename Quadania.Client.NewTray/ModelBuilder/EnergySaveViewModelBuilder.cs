/*
 * Builds the energy-save dialog view model from the caller's postpone and shutdown commands and a
 * fixed list of postpone durations in seconds, with the first duration preselected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Quadania.Client.NewTray.Interfaces.Helpers;
using Quadania.Client.NewTray.Interfaces.ModelBuilder;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Models;
using Quadania.Client.NewTray.Resources;
using Quadania.Client.NewTray.ViewModel;


namespace Quadania.Client.NewTray.ModelBuilder
{
    public class EnergySaveViewModelBuilder : IEnergySaveViewModelBuilder
    {
        private readonly ISettingsHelper _settingsHelper;

        public EnergySaveViewModelBuilder(ISettingsHelper settingsHelper)
        {
            _settingsHelper = settingsHelper;
        }

        /// <summary>
        /// ProgressMaxValue is 10 * 60 = 600. The window title is the configured application title
        /// with a fixed suffix.
        /// </summary>
        public IEnergySaveViewModel Build(ICommand postponeCommand, ICommand shutDownCommand)
        {
            var options = GetPostponeOptions();

            return new EnergySaveViewModel
            {
                PostponeOptions = options,
                SelectedValue = options.First(),
                ProgressMaxValue = 10 * 60,
                PostponeCommand = postponeCommand,
                ShutdownCommand = shutDownCommand,
                WindowTitle = _settingsHelper.GetApplicationTitle() + " - powered by quadaNia"
            };
        }

        /// <summary>
        /// The Conditional attribute removes calls to this method unless DEBUG is defined.
        /// Inserting at index 0 would make 15 seconds the first, and so preselected, option.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void AddDebugValue(List<ValueItem> options)
        {
            options.Insert(0, new ValueItem { Value = 15, Text = "15 seconds" });
        }

        /// <summary>
        /// The values are 900, 1800, 3600 and 14400 seconds, in that order, so Build preselects 15
        /// minutes.
        /// </summary>
        private List<ValueItem> GetPostponeOptions()
        {
            return new List<ValueItem>
            {
                new ValueItem {Value = (int) new TimeSpan(0, 15, 0).TotalSeconds, Text = LocalizedText.Minutes15},
                new ValueItem {Value = (int) new TimeSpan(0, 30, 0).TotalSeconds, Text = LocalizedText.Minutes30},
                new ValueItem {Value = (int) new TimeSpan(1, 0, 0).TotalSeconds, Text = LocalizedText.Hour1},
                new ValueItem {Value = (int) new TimeSpan(4, 0, 0).TotalSeconds, Text = LocalizedText.Hour4}
            };
        }

    }
}
