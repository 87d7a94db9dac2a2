/*
 * Renders the adapter's form in English or Latvian and checks the HTML. A status keeps display:
 * block and value="yes", and an error code hides both the status and the spinner. A final status
 * gives display: none and value="no", and an unknown message key comes back as the key itself.
 */
using IxrivexAdfsMfaPlugin;
using Xunit;

namespace Tests
{
    public class AdapterPresentationTests
    {
        private static AdapterPresentation Form(int lcid)
        {
            var form = new AdapterPresentation();
            form.SetCulture(lcid);
            return form;
        }

        [Fact]
        public void WaitingPageShowsSpinnerAndStatusAndKeepsWaiting()
        {
            var form = Form(1033);
            form.SetStatus("MsgAuthRequestCreated");

            string html = form.GetFormHtml(1033);

            Assert.Contains("display: block", html);
            Assert.Contains("value=\"yes\"", html);
            Assert.Contains(form.GetMessage("MsgAuthRequestCreated"), html);
            // The placeholders stay in the form; the host's Render fills them with AdminName and
            // the context id.
            Assert.Contains("%AuthMethod%", html);
            Assert.Contains("%Context%", html);
        }

        [Fact]
        public void ErrorPageShowsTheCodeAndDropsStatusAndSpinner()
        {
            var form = Form(1033);
            form.SetStatus("MsgAuthRequestCreated");
            form.SetError(1114);
            // A status set after the error must not show either, so an error keeps the page
            // whatever status follows.
            form.SetStatus("MsgAuthReqDenied");

            string html = form.GetFormHtml(1033);

            // The error line is the MsgErrorWrapLine1 text with the code put in for {0}.
            Assert.Contains(string.Format(form.GetMessage("MsgErrorWrapLine1"), 1114), html);
            Assert.Contains("1114", html);
            Assert.DoesNotContain(form.GetMessage("MsgAuthRequestCreated"), html);
            Assert.DoesNotContain(form.GetMessage("MsgAuthReqDenied"), html);
            Assert.Contains("display: none", html);
            Assert.Contains("value=\"no\"", html);
        }

        [Fact]
        public void FinalStatusStopsWaiting()
        {
            var form = Form(1033);
            form.SetFinalStatus("MsgAuthReqDenied");

            string html = form.GetFormHtml(1033);

            Assert.Contains("The sign-in request was denied.", html);
            Assert.Contains("display: none", html);
            Assert.Contains("value=\"no\"", html);
        }

        [Theory]
        [InlineData(1062)]
        [InlineData(38)]
        public void LatvianTexts(int lcid)
        {
            var form = Form(lcid);

            Assert.Equal("Ixrivex pieteikšanās", form.GetPageTitle(lcid));
            Assert.Equal("Ixrivex sign-in", Form(1033).GetPageTitle(1033));
        }

        [Fact]
        public void KeyWithNoTextShowsTheKey()
        {
            Assert.Equal("MsgNoSuchText", Form(1062).GetMessage("MsgNoSuchText"));
        }

        [Fact]
        public void PreRenderHtmlCarriesStyleAndScript()
        {
            string html = Form(1033).GetFormPreRenderHtml(1033);

            // The rule must follow the style tag after exactly one newline character, so other
            // line endings fail this check.
            Assert.Contains("<style>\n.ixrivexSpinner", html);
            Assert.Contains("document.getElementById(\"loginForm\").submit()", html);
        }
    }
}
