/*
 * Reads named settings from the local repository and turns them into typed values, falling back to
 * defaults when a value is missing or unusable. The two identifiers differ: ComputerId and
 * OrganizationId throw when their setting is empty. The tab, popup and feature switches all go
 * through SettingIsDisabled, so each one is on unless its setting turns it off.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Ninject.Extensions.Logging;
using Quadania.Client.Data;
using Quadania.Client.NewTray.Exceptions;
using Quadania.Client.NewTray.Interfaces.Helpers;
using Quadania.Client.Repository;

namespace Quadania.Client.NewTray.Helpers
{
    public class SettingsHelper : ISettingsHelper
    {
        private readonly ILocalRepository _localRepository;
        private readonly ILogger _logger;

        public SettingsHelper(ILocalRepository localRepository, ILogger logger)
        {
            _localRepository = localRepository;
            _logger = logger;
        }


        public int ColorScheme()
        {
            // Zero is the default, and int.TryParse also leaves zero when the text is not a
            // number, so a bad value gives scheme 0.
            var colorScheme = 0;

            var setting = _localRepository.GetSetting("ColorScheme", true);

            if (!string.IsNullOrEmpty(setting))
            {
                int.TryParse(setting, out colorScheme);
            }

            return colorScheme;
        }

        public System.Guid ComputerId()
        {
            var guid = _localRepository.GetSetting("ComputerId", false);

            System.Guid computerId;

            // An empty setting throws ComputerIdException, which callers catch to report a missing
            // ID; non-empty text that is not a GUID makes the Guid constructor throw a
            // FormatException instead.
            if (!string.IsNullOrEmpty(guid))
            {
                computerId = new System.Guid(guid);
                _logger.Debug("ComputerId: {0}", computerId);
            }
            else
            {
                throw new ComputerIdException();
            }

            return computerId;
        }


        public string GetApplicationTitle()
        {
            var title = _localRepository.GetSetting("BrandingTitle", true);

            if (!string.IsNullOrEmpty(title))
            {
                return title;
            }

            // Default title used when no branding title is set.
            return "My quadaNia";
        }

        public List<EndpointInformation> GetEndpoints()
        {
            return _localRepository.GetEndpoints();
        }

        public bool HandlingAssignedApplications()
        {
            return !SettingIsDisabled("HandlingAssignedApplications");
        }

        public System.Guid OrganizationId()
        {
            var guid = _localRepository.GetSetting("OrganizationId", false);

            System.Guid organizationId;

            // Same rule as ComputerId, but a missing value throws a plain Exception.
            if (!string.IsNullOrEmpty(guid))
            {
                organizationId = new System.Guid(guid);
                _logger.Debug("ComputerId: {0}", organizationId);
            }
            else
            {
                throw new System.Exception("OrganiztionID not set");
            }

            return organizationId;
        }

        public CultureInfo GetCulture()
        {
            var cultureName = _localRepository.GetSetting("Culture", false);

            // With no culture setting, the current UI culture is used.
            if (string.IsNullOrEmpty(cultureName))
            {
                return CultureInfo.CurrentUICulture;
            }

            try
            {
                return CultureInfo.CreateSpecificCulture(cultureName);
            }
            catch
            {
                // An unknown culture name makes CreateSpecificCulture throw, and the current UI
                // culture is used instead.
                return CultureInfo.CurrentUICulture;
            }
        }

        public bool ShowApplicationTab()
        {
            return !SettingIsDisabled("ApplicationTab");
        }

        public bool ShowMyquadaNia()
        {
            return !SettingIsDisabled("MyquadaNia");
        }

        public bool ShowOperationSystemTab()
        {
            return !SettingIsDisabled("OperatingSystemTab");
        }

        public bool ShowPopup()
        {
            return !SettingIsDisabled("Popup");
        }

        public bool ShowRequestApplication()
        {
            return !SettingIsDisabled("RequestApplication");
        }

        public bool ShowUserTab()
        {
            return !SettingIsDisabled("UserTab");
        }

        [Conditional("DEBUG")]
        private void SetDebugCumputerId(ref string value)
        {
            value = "F3E7AEBA-0A45-44B6-A9E1-43230CACC70C";
        }

        [Conditional("DEBUG")]
        private void SetDebugEndpoint(ref List<EndpointInformation> endpoints)
        {
            endpoints = new List<EndpointInformation>
            {
                new EndpointInformation("RestTestEndpoint",
                    "http://appserver.example/AppServer/api/applicationserver/")
            };
        }

        [Conditional("DEBUG")]
        private void SetDebugOrganizationId(ref string value)
        {
            value = "1890802F-9E42-4435-BCDA-3F65CA2A172B";
        }

        private bool SettingIsDisabled(string setting)
        {
            var value = _localRepository.GetSetting(setting, true);

            // Only the word "disable", in any case, turns a feature off; null, empty or any other
            // text, even "disabled", leaves it on.
            return value != null && "disable".Equals(value, System.StringComparison.OrdinalIgnoreCase);
        }

        public string GetSupportEmailAdress()
        {
            // Returned as stored and without validation; the button text and command getters below
            // do the same.
            return _localRepository.GetSetting("MailTo", true);
        }

        public string GetButton1Text()
        {
            return _localRepository.GetSetting("Button1Text", true);
        }

        public string GetButton2Text()
        {
            return _localRepository.GetSetting("Button2Text", true);
        }

        public string GetButton1Command()
        {
            return _localRepository.GetSetting("Button1Command", true);
        }

        public string GetButton2Command()
        {
            return _localRepository.GetSetting("Button2Command", true);
        }

        public bool AttachScreenshotToSupportMail()
        {
            // Only "true", in any case, turns the screenshot on; a missing setting or any other
            // text gives false.
            return "true".Equals(_localRepository.GetSetting("TakeSupportScreenshot", true),
                System.StringComparison.InvariantCultureIgnoreCase);
        }

    }
}
