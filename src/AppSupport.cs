/*
 * Builds a one-line license summary and hands it, with version, language and a translator, to the
 * shared support-mail helper.
 */
using Fenvavia.Licensing;
using System;
using System.Collections.Generic;

namespace Timeroverlay
{
    // DEITSCH: Support-E-Mail vorbereiten: Version, Lizenzstatus, Sprache und Details.
    // ENGLISH: Prepares a support e-mail: version, license state, language and details.
    static class AppSupport
    {
        public static void Open(LicenseManager license, IEnumerable<string> details)
        {
            string version = typeof(LicenseManager).Assembly.GetName().Version.ToString(3);
            // Free users get whole seconds, so Used 125.9 gives "free version, 125 of 600 s used".
            // Master users get the label and the raw expiry text.
            string licenseState = license.Master != null ? "master \"" + license.Master.Label + "\" until " + license.Master.Expires
                : license.IsLicensed ? "personal (" + FenvaviaLicense.NormEmail(license.Email) + ")"
                : "free version, " + (int)license.Used + " of " + (int)LicenseConfig.TrialSeconds + " s used";
            FenvaviaSupport.OpenMail(LicenseConfig.Product, LicenseConfig.ProductId, version, licenseState,
                L10n.Current, s => L10n.T(s), details);
        }
    }
}
