using System;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using AdfsHost;
using Microsoft.IdentityServer.Web.Authentication.External;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The registry and the event log in a temporary folder (Mono reads the registry path once),
    /// the API stand-in and one adapter created from its type name, as the host does.
    /// </summary>
    public sealed class AdapterFixture : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "ixrivex-tests-" + Guid.NewGuid());
        public readonly TestApi Api = new TestApi("alice");
        public readonly IAuthenticationAdapter Adapter;

        public AdapterFixture()
        {
            // The Application log folder and its Ixrivex ADFS source folder exist before the
            // adapter runs, and EventLogText later reads the entry files straight from the
            // Application folder.
            Directory.CreateDirectory(Path.Combine(Dir, "eventlog", "Application", "Ixrivex ADFS"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Dir, "eventlog"));
            Adapter = Program.CreateAdapter();
        }

        public void Dispose()
        {
            Api.Dispose();
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// The adapter's settings are static, so these tests stay in one class and run one at a time.
    /// </summary>
    public class AuthenticationAdapterTests : IClassFixture<AdapterFixture>
    {
        private readonly AdapterFixture fixture;
        private readonly IAuthenticationAdapter adapter;

        public AuthenticationAdapterTests(AdapterFixture fixture)
        {
            this.fixture = fixture;
            adapter = fixture.Adapter;
        }

        private void Load(string serviceUrl, int ttlSeconds = 60, string more = "")
        {
            // Values are inserted unescaped, so they must hold no XML markup characters; more is
            // raw XML for extra value elements.
            string key = Path.Combine(fixture.Dir, "registry", "LocalMachine", "software", "ixrivex", "adfsmfa");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values><value name=\"ServiceURL\" type=\"string\">" + serviceUrl + "</value>" +
                "<value name=\"ServiceID\" type=\"string\">" + TestApi.AccessId + "</value>" +
                "<value name=\"MessageTtlSeconds\" type=\"int\">" + ttlSeconds + "</value>" + more + "</values>");
            // Reloading the pipeline makes the adapter take up the values just written; otherwise
            // a test would run with whatever the previous test loaded.
            adapter.OnAuthenticationPipelineLoad(new MethodConfigData());
        }

        private string Begin(AuthenticationContext context, string upn)
        {
            var claim = new Claim(adapter.Metadata.IdentityClaims[0], upn);
            return Html(adapter.BeginAuthentication(claim, null, context));
        }

        private string TryEnd(AuthenticationContext context, out Claim[] claims)
        {
            var page = adapter.TryEndAuthentication(context, new ProofData(), null, out claims);
            // A null page means the adapter finished the sign-in and filled the claims.
            return page == null ? null : Html(page);
        }

        private string TryEnd(AuthenticationContext context)
        {
            Claim[] claims;
            return TryEnd(context, out claims);
        }

        private static string Html(IAdapterPresentation page)
        {
            return ((IAdapterPresentationForm)page).GetFormHtml(1033);
        }

        private static string Uuid(AuthenticationContext context)
        {
            // The adapter keeps the API request's uuid in the context's Data under NtkAuthUuid
            // between BeginAuthentication and TryEndAuthentication.
            return (string)context.Data["NtkAuthUuid"];
        }

        private string EventLogText()
        {
            return string.Concat(Directory.GetFiles(Path.Combine(fixture.Dir, "eventlog", "Application")).Select(File.ReadAllText));
        }

        [Fact]
        public void ConfiguredTitleDescriptionAndTtlReachTheRequest()
        {
            Load(fixture.Api.Url, 45,
                "<value name=\"MessageActionTitle\" type=\"string\">Test sign-in</value>" +
                "<value name=\"MessageDescription\" type=\"string\">Allow {0} in?</value>");
            var context = new AuthenticationContext(1033);

            Begin(context, "alice");

            var request = fixture.Api.GetRequest(Uuid(context));
            Assert.Equal("Test sign-in", (string)request["action"]);
            // {0} in the configured description becomes the UPN, so "Allow {0} in?" with alice
            // gives "Allow alice in?".
            Assert.Equal("Allow alice in?", (string)request["description"]);
            Assert.Equal(45, (int)request["ttl_seconds"]);
        }

        [Fact]
        public void ApprovedSignInGivesTheMultipleAuthnClaim()
        {
            Load(fixture.Api.Url);
            var context = new AuthenticationContext(1033);
            Assert.Contains("value=\"yes\"", Begin(context, "alice"));

            fixture.Api.Answer(Uuid(context), "ApproveRequest");
            Claim[] claims;
            Assert.Null(TryEnd(context, out claims));

            Assert.Equal(adapter.Metadata.AuthenticationMethods[0], Assert.Single(claims).Value);
            // After success the request is no longer pending for this context, so a second TryEnd
            // finds none.
            Assert.Contains("There is no pending sign-in request.", TryEnd(context));
        }

        [Fact]
        public void PendingThenDeniedPages()
        {
            Load(fixture.Api.Url);
            var context = new AuthenticationContext(1033);
            Begin(context, "alice");

            string waiting = TryEnd(context);
            Assert.Contains("A sign-in request was sent to your phone.", waiting);
            Assert.Contains("value=\"yes\"", waiting);

            fixture.Api.Answer(Uuid(context), "DenyRequest");
            string denied = TryEnd(context);
            Assert.Contains("The sign-in request was denied.", denied);
            Assert.Contains("value=\"no\"", denied);
        }

        [Fact]
        public void ExpiredRequestEndsTheWait()
        {
            Load(fixture.Api.Url, 1);
            var context = new AuthenticationContext(1033);
            Begin(context, "alice");
            Thread.Sleep(1500);

            Assert.Contains("The sign-in request has expired.", TryEnd(context));
        }

        [Fact]
        public void WaitEndsAfterTtlAndMargin()
        {
            Load(fixture.Api.Url);
            var context = new AuthenticationContext(1033);
            Begin(context, "alice");
            context.Data["NtkStartedUtcTicks"] = DateTime.UtcNow.AddSeconds(-91).Ticks.ToString();

            Assert.Contains("The sign-in request has expired.", TryEnd(context));
        }

        [Fact]
        public void OnErrorShowsPage1124EvenWithoutAnException()
        {
            var context = new AuthenticationContext(1033);

            Assert.Contains("1124", Html(adapter.OnError(null, new ExternalAuthenticationException("failed", context))));
            // A null exception must still give the 1124 page rather than throw.
            Assert.Contains("1124", Html(adapter.OnError(null, null)));
        }

        [Fact]
        public void EmptyUpnGivesPage1111AndAnEventLogEntry()
        {
            Load(fixture.Api.Url);

            Assert.Contains("1111", Begin(new AuthenticationContext(1033), ""));
            Assert.Contains("Error code 1111", EventLogText());
        }

        [Fact]
        public void EmptyServiceUrlIsLoggedAndGivesPage7678()
        {
            Load("");

            // The empty URL is reported at load, as 9377 in the event log, and a later sign-in
            // shows 7678.
            Assert.Contains("Error code 9377", EventLogText());
            Assert.Contains("7678", Begin(new AuthenticationContext(1033), "alice"));
        }

        [Fact]
        public void UnknownUserGivesPage1114()
        {
            Load(fixture.Api.Url);

            Assert.Contains("1114", Begin(new AuthenticationContext(1033), "mallory"));
        }

        [Fact]
        public void NoPendingRequestGivesWrongState()
        {
            Load(fixture.Api.Url);

            Assert.Contains("There is no pending sign-in request.", TryEnd(new AuthenticationContext(1033)));
        }

        [Fact]
        public void UnknownRequestGivesPage5642AtOnce()
        {
            Load(fixture.Api.Url);
            var context = new AuthenticationContext(1033);
            Begin(context, "alice");
            context.Data["NtkAuthUuid"] = Guid.NewGuid().ToString();

            Assert.Contains("5642", TryEnd(context));
        }

        [Fact]
        public void RegistrationNamesEveryLanguage()
        {
            var metadata = adapter.Metadata;

            // CultureInfo("lv").LCID is 38, so the expected order is English, then Latvian.
            Assert.Equal(new[] { 1033, new System.Globalization.CultureInfo("lv").LCID }, metadata.AvailableLcids);
            Assert.All(metadata.AvailableLcids, lcid => {
                Assert.NotEmpty(metadata.FriendlyNames[lcid]);
                Assert.NotEmpty(metadata.Descriptions[lcid]);
            });
            Assert.Equal("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn", Assert.Single(metadata.IdentityClaims));
        }

        [Fact]
        public void ThirdFailedCheckInARowGivesPage5642()
        {
            var down = new TestApi("alice");
            Load(down.Url);
            var context = new AuthenticationContext(1033);
            Begin(context, "alice");
            down.Dispose();

            Assert.Contains("value=\"yes\"", TryEnd(context));
            Assert.Contains("value=\"yes\"", TryEnd(context));
            Assert.Contains("5642", TryEnd(context));
        }
    }
}
