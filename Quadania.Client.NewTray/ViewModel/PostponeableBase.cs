using System.Collections.Generic;
using System.Windows.Input;
using Quadania.Client.NewTray.Models;

namespace Quadania.Client.NewTray.ViewModel
{
    /// <summary>
    /// What every countdown prompt shows: the countdown text and progress, the postpone choices
    /// and the postpone command.
    /// </summary>
    public class PostponeableBase : BindableBase
    {
        private string _countDownText;
        private bool _isCountingDown;
        private ICommand _postponeCommand;
        private List<ValueItem> _postponeOptions;
        private int _progress;
        private int _progressMaxValue;
        /// <summary>
        /// SelectedValue is not checked against PostponeOptions, so replacing the options leaves
        /// the old selection in place.
        /// </summary>
        private ValueItem _selectedValue;
        private string _windowTitle;

        public string CountDownText
        {
            get => _countDownText;
            set => SetProperty(ref _countDownText, value);
        }

        public bool IsCountingDown
        {
            get => _isCountingDown;
            set => SetProperty(ref _isCountingDown, value);
        }

        /// <summary>
        /// The setter raises a change, so the command can be assigned after the view has bound.
        /// </summary>
        public ICommand PostponeCommand
        {
            get => _postponeCommand;
            set => SetProperty(ref _postponeCommand, value);
        }

        public List<ValueItem> PostponeOptions
        {
            get => _postponeOptions;
            set => SetProperty(ref _postponeOptions, value);
        }

        public int Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }

        /// <summary>
        /// Progress is not clamped to this maximum, and both values start at zero.
        /// </summary>
        public int ProgressMaxValue
        {
            get => _progressMaxValue;
            set => SetProperty(ref _progressMaxValue, value);
        }

        public ValueItem SelectedValue
        {
            get => _selectedValue;
            set => SetProperty(ref _selectedValue, value);
        }

        public string WindowTitle
        {
            get => _windowTitle;
            set => SetProperty(ref _windowTitle, value);
        }

        /// <summary>
        /// Clears the progress and text of a countdown that was stopped.
        /// </summary>
        public void ResetCountDown()
        {
            // This leaves IsCountingDown, ProgressMaxValue and the selection unchanged, so a
            // caller that stops the countdown must clear IsCountingDown separately.
            Progress = 0;
            CountDownText = string.Empty;
        }
    }
}
