/*
 * Read-only access to client settings: feature and tab switches, texts and commands for two extra
 * buttons, identity ids, culture, endpoints and support mail options.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Quadania.Client.Data;

namespace Quadania.Client.NewTray.Interfaces.Helpers
{
    public interface ISettingsHelper
    {
        bool AttachScreenshotToSupportMail();
        /// <summary>
        /// MessageWindowFactory reads this once, in its constructor. With 1 or 2, urgent notices
        /// get a red top on white, and 2 also blinks the top grey and red every 500 ms. Any other
        /// value gives yellow with black.
        /// </summary>
        int ColorScheme();
        Guid ComputerId();
        string GetApplicationTitle();
        string GetButton1Command();
        string GetButton1Text();
        string GetButton2Command();
        string GetButton2Text();
        CultureInfo GetCulture();
        List<EndpointInformation> GetEndpoints();
        string GetSupportEmailAdress();
        bool HandlingAssignedApplications();
        Guid OrganizationId();
        bool ShowApplicationTab();
        bool ShowMyquadaNia();
        bool ShowOperationSystemTab();
        bool ShowPopup();
        bool ShowRequestApplication();
        bool ShowUserTab();
    }
}
