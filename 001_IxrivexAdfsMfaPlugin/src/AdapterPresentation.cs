/*
 * Builds the localized HTML sign-in page from string resources in the assembly. Message keys are
 * looked up in the culture set by SetCulture, then in en-US, and finally fall back to the key text
 * itself. SetStatus, SetFinalStatus and SetError record the page state, and GetFormHtml fills the
 * template's placeholders from it. After SetError runs, the instance stays failed: later statuses
 * are ignored and only the error is rendered.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using Microsoft.IdentityServer.Web.Authentication.External;

namespace IxrivexAdfsMfaPlugin
{
    /// <summary>
    /// Simple HTML form presentation implementation
    /// </summary>
    class AdapterPresentation : IAdapterPresentation, IAdapterPresentationForm
    {
        private static ResourceManager resMgr = new ResourceManager("IxrivexAdfsMfaPlugin.Resources", typeof(AdapterPresentation).Assembly);

        private string errorMessage;
        private string statusMessage;
        private bool isPermanentFailure;
        private bool isFinalStatus;
        private CultureInfo cultureSetting;
        private CultureInfo defaultCulture = new CultureInfo(1033); // "en-us"

        public AdapterPresentation()
        {
            this.errorMessage = string.Empty;
            this.statusMessage = string.Empty;
            this.isPermanentFailure = false;
            this.isFinalStatus = false;
        }

        public string GetMessage(string Msgkey)
        {
            string message = string.Empty;
            try
            {
                // A missing key returns null rather than throwing, so the catch only covers failed
                // lookups. In either case the check below substitutes the key, so an unknown
                // "MsgX" is shown as "MsgX".
                message = resMgr.GetString(Msgkey, this.cultureSetting); // Try locale text
            }
            catch
            {
                message = resMgr.GetString(Msgkey, this.defaultCulture); // Fall back to English
            }
            if (string.IsNullOrEmpty(message))
            {
                message = Msgkey;
            }
            return message;
        }

        public void SetStatus(string statusMsg)
        {
            if (!this.isPermanentFailure) // never overwrite user-facing error
            {
                this.statusMessage = this.GetMessage(statusMsg);
            }
        }

        public void SetError(int errCode)
        {
            // errCode fills the {0} placeholder of the first line. The result is placed into the
            // page as HTML, which is why the breaks are tags.
            this.errorMessage = string.Format(GetMessage("MsgErrorWrapLine1"), errCode) + " <br /> " + GetMessage("MsgErrorWrapLine2") + "<br />";
            // From here on SetStatus no longer changes the status, and GetFormHtml shows this
            // error instead of any status.
            this.isPermanentFailure = true;
        }

        public void SetFinalStatus(string statusMsg)
        {
            // On a failed instance the status stays unchanged, but the final flag is still set,
            // which also hides the spinner.
            this.SetStatus(statusMsg);
            this.isFinalStatus = true;
        }

        /// <summary>
        /// Gets form (HTML)
        /// </summary>
        public string GetFormHtml(int lcid)
        {
            string formTemplate;
            string strData;
            // Replace design template with parameters
            formTemplate = resMgr.GetString("FormTemplate", this.defaultCulture);

            // Progress display is hidden if final or failed. No more loading icons.
            bool enableSpinner = (!this.isPermanentFailure && !this.isFinalStatus);

            // The spinner and the waiting flag are shown only while the page is neither final nor
            // failed. The error and the status never appear together.
            strData = formTemplate.Replace("%ProgressDisplay%", enableSpinner ? "block" : "none");
            strData = strData.Replace("%AuthWaiting%", enableSpinner ? "yes" : "no");
            strData = strData.Replace("%ErrorMessage%", this.isPermanentFailure ? this.errorMessage : "");
            strData = strData.Replace("%StatusMessage%", this.isPermanentFailure ? "" : this.statusMessage);

            // Output completed page 
            return strData;
        }

        /// <summary>
        /// Gets form (HTML) that should be prerendered in page header - CSS style and JavaScript
        /// </summary>
        public string GetFormPreRenderHtml(int lcid)
        {
            // The lcid argument is unused, so styles and scripts always come from the en-US
            // resources.
            string strData = "\n\n";

            // Add styles
            string styleData = resMgr.GetString("CssStyles", this.defaultCulture);
            strData += "<style>\n" + styleData + "\n</style>\n";

            // Add javascripts
            string jsData = resMgr.GetString("JavaScripts", this.defaultCulture);
            strData += "<script type=\"text/javascript\" language=\"JavaScript\">\n" + jsData + "\n</script>\n";

            return strData;
        }

        /// <summary>
        /// Set culture info from LCID
        /// </summary>
        public void SetCulture(int lcid)
        {
            // Values below 1024 are shifted up, so 9 becomes 1033. Other values pass through
            // unchanged, and an LCID that CultureInfo does not know makes the constructor throw.
            if (lcid < 1024)
            {
                lcid = 1024 + lcid;
            }
            this.cultureSetting = new CultureInfo(lcid);
        }

        /// <summary>
        /// Context-specific page title
        /// </summary>
        public string GetPageTitle(int lcid)
        {
            // The title uses the culture stored by SetCulture, not this lcid argument.
            return this.GetMessage("MsgPageTitle");
        }
    }
}
