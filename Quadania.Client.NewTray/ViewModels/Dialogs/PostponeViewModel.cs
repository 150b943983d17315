/*
 * Bindable state for the postpone-installation dialog, which PostponeInstallationWindow uses as
 * its DataContext. Scalar values live in backing fields and their setters go through the inherited
 * SetProperty helper; the commands and the option list are plain auto-properties filled in by
 * whoever builds the object. The class has no methods, so the countdown text, progress and
 * selection change only when callers assign them.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Quadania.Client.NewTray.Infrastructure;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Models;

namespace Quadania.Client.NewTray.ViewModels.Dialogs
{
    public class PostponeViewModel : BindableBase, IPostponeViewModel
    {
        #region Private fields

        private string _countDownText;
        private ValueItem _selectedValue;
        private string _applicationName;
        private string _postponeBody;
        private string _windowTitle;
        private bool _isCountingDown;
        private int _progress;
        private int _progressMaxValue;

        #endregion

        #region Public properties

        public string ApplicationName
        {
            get { return _applicationName; }
        }

        public string CountDownText
        {
            get { return _countDownText; }
            set { SetProperty(ref _countDownText, value); }
        }

        /// <summary>
        /// Plain auto-property: assigning it does not go through SetProperty, unlike the
        /// field-backed members.
        /// </summary>
        public ICommand InstallCommand { get; set; }

        public bool IsCountingDown
        {
            get { return _isCountingDown; }
            set { SetProperty(ref _isCountingDown, value); }
        }

        public string PostponeBody
        {
            get { return _postponeBody; }
            // Protected setter: only this class or a subclass can write the body, and the
            // interface exposes it read-only.
            protected set { SetProperty(ref _postponeBody, value); }
        }

        public ICommand PostponeCommand { get; set; }

        /// <summary>
        /// A List, not an observable collection, so items added after the view has bound are not
        /// reported; assign a complete list instead.
        /// </summary>
        public List<ValueItem> PostponeOptions { get; set; }

        /// <summary>
        /// Progress is not clamped to ProgressMaxValue here: assigning 12 while the maximum is 10
        /// stores 12 as it is.
        /// </summary>
        public int Progress
        {
            get { return _progress; }
            set { SetProperty(ref _progress, value); }
        }

        public int ProgressMaxValue
        {
            get { return _progressMaxValue; }
            set { SetProperty(ref _progressMaxValue, value); }
        }

        /// <summary>
        /// Nothing here checks that the chosen entry belongs to PostponeOptions.
        /// </summary>
        public ValueItem SelectedValue
        {
            get { return _selectedValue; }
            set { SetProperty(ref _selectedValue, value); }
        }

        public string WindowTitle
        {
            get { return _windowTitle; }
            set { SetProperty(ref _windowTitle, value); }
        }

        #endregion
    }
}
