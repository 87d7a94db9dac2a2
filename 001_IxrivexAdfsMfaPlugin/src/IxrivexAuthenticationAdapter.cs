using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Reactive.Linq;
using System.Security.Claims;
using System.Threading;
using Microsoft.IdentityServer.Web.Authentication.External;
using Microsoft.Win32;
using Ixrivex.SDK;
using Refit;

namespace IxrivexAdfsMfaPlugin
{
    /// <summary>
    /// Adapter to Ixrivex API
    /// </summary>
    class IxrivexAuthenticationAdapter : IAuthenticationAdapter
    {
        // plugin config
        private static string ServiceURL = String.Empty;
        /// <summary>
        /// These settings are static and shared by every request on the adapter.
        /// OnAuthenticationPipelineLoad replaces them, and the defaults stay only where the
        /// registry holds no usable value.
        /// </summary>
        private static string ServiceID = String.Empty;
        private static int MessageTtlSeconds = 300;
        private static string MessageActionTitle = "AD FS login request";
        private static string MessageDescription = "Proceed with login for user {0}?";

        private static string BaseRegistryKey = @"Software\Ixrivex\AdfsMfa";

        protected static string LogSource = "Application";

        protected static string LogApplication = "Ixrivex ADFS";

        protected static bool DebugEnable = false;

        protected static int ApiRequestTimeoutSecs = 5;

        public static int ApiBindTimeoutSecs = 10;

        /// <summary>
        /// Starts false until the pipeline load checks for the event log source. If the source is
        /// missing, all logging stays off.
        /// </summary>
        protected bool LogApplicationCreateFailed;

        // LogTag identifies the authentication attempt (the ADFS context id) and travels with a
        // request across its continuation passes via their shared thread. Every log line carries it.
        [ThreadStatic]
        private static string LogTag;

        // Cap for a single log entry (EventLog allows 31839 bytes)
        private const int MaxLogEntryLength = 30000;

        // Connection bound to the API
        // Volatile as plugin can be reinitialized
        private static volatile SimpleApi BoundApi;

        // Plugin config version
        // Volatile as plugin can be reinitialized
        private static volatile int ConfigVersion;

        // Context data keys - they ride along with the authentication request between its two ADFS passes
        private const string ContextUuid = "NtkAuthUuid";
        private const string ContextUser = "NtkUser";
        private const string ContextStarted = "NtkStartedUtcTicks";
        private const string ContextCheckErrors = "NtkCheckErrors";

        // Status failures tolerated before the auth request is given up as unavailable
        private const int MaxConsecutiveCheckErrors = 3;

        // Margin the task timeout enjoys over the server side deadline so that an auth request
        // answered in its last second is still caught
        private const int WaitMarginSeconds = 30;

        // Upper limit of status checks doing API calls at the same time. A slow API cannot hog so
        // many AD FS worker threads that failures then elsewhere are missed.
        private static readonly SemaphoreSlim CheckSlots = new SemaphoreSlim(MaxConcurrentChecks, MaxConcurrentChecks);

        /// <summary>
        /// The semaphore above is built from this value. A const is compiled in as a literal, so
        /// the field order does not matter here.
        /// </summary>
        private const int MaxConcurrentChecks = 8;

        // Connections kept to the API, the framework default of 2 per host is tight for a
        // sign-in burst
        private const int ApiConnectionLimit = 16;

        public IAuthenticationAdapterMetadata Metadata {
            get {
                // A new metadata object is returned on every read. It holds no state, so this is
                // only an allocation.
                return new AuthenticationAdapterMetadata();
            }
        }

        /// <summary>
        /// Logs a debug message when configured, tagged with the authentication attempt
        /// </summary>
        internal void Debug(string message) {
            if (DebugEnable && !LogApplicationCreateFailed) {
                EventLog.WriteEntry(LogApplication,
                    String.Format("[{0}] {1}", LogTag ?? "-", message),
                    EventLogEntryType.Information);
            }
        }

        // Method to handle the start of Authentication and initial page handling.
        // Serves the sign-in page and creates the auth request. Never completes authentication -
        // the second pass does that once the user actually answered - so there is no waiting
        // inside the ADFS worker thread.
        public IAdapterPresentation BeginAuthentication(Claim identityClaim, HttpListenerRequest request, IAuthenticationContext context)
        {
            // LogTag is thread static, so it is set at the start of every entry point. Otherwise a
            // pooled thread would log under the previous request's tag.
            LogTag = context.ContextId;
            this.Debug(String.Format("Starting authentication to {0}, access ID: {1} with locale {2}", ServiceURL, ServiceID, context.Lcid));
            AdapterPresentation authForm = this.getAuthFormWithLocale(context.Lcid);
            // Clears any leftover request id from an earlier pass first. On an early error return,
            // the continuation pass then finds no pending request instead of polling a stale one.
            context.Data.Remove(ContextUuid);
            this.Debug(String.Format("Stated authentication with locale {0}", context.Lcid));

            if (string.IsNullOrEmpty(ServiceURL)) {
                this.RegisterError(authForm, "Missing ServiceURL configuration", 96, 7678);
                return authForm;
            }

            if (string.IsNullOrEmpty(identityClaim.Value)) {
                this.RegisterError(authForm, "Missing identityClaim value from AD FS", 95, 1111);
                return authForm;
            }

            var user = identityClaim.Value;
            string uuid = string.Empty;

            this.Debug(String.Format("Got identity claim {0}", user));
            try {
                SimpleApi api = this.BindApiOrThrow();
                this.Debug(String.Format(
                    "Sending auth request [{0}], body [{1}], TTL: {2} to {3} (timeout {4})",
                    MessageActionTitle, String.Format(MessageDescription, user), MessageTtlSeconds, user,
                    ApiRequestTimeoutSecs));
                // Blocks the AD FS worker for at most ApiRequestTimeoutSecs. If the timeout fires,
                // an exception is thrown and handled below as error 1114.
                uuid = api.CreateAuthRequest(
                    user, MessageActionTitle,
                    String.Format(MessageDescription, user), "", MessageTtlSeconds)
                    .Timeout(TimeSpan.FromSeconds(ApiRequestTimeoutSecs))
                    .GetAwaiter().GetResult();
                this.Debug(String.Format("Auth request sent successfully, UUID {0}", uuid));
            }
            catch (Exception ex) {
                this.RegisterError(authForm, "Unable to create new auth request for user " + user + ", " + ex.Message,
                    94, 1114, ex);
                return authForm;
            }

            if (String.IsNullOrEmpty(uuid)) {
                this.RegisterError(authForm, "Invalid response for new auth request for user " + user, 93, 1122);
                return authForm;
            }

            // The id is stored only after a non-empty one was received. The continuation pass uses
            // its presence as the sign that a request is pending.
            context.Data[ContextUuid] = uuid;
            context.Data[ContextUser] = user;
            authForm.SetStatus("MsgAuthRequestCreated");
            // The start time and error counter are reset for each new request. Otherwise the
            // deadline and the failure budget would carry over from an earlier attempt.
            context.Data[ContextStarted] = DateTime.UtcNow.Ticks.ToString();
            context.Data[ContextCheckErrors] = "0";
            this.Debug("Auth request created, waiting for approval");

            return authForm;
        }

        // NOTE: Plugin uses the same instance of loaded assembly (AuthenticationAdapter) for all requests

        /// <summary>
        /// Form with the given locale set on this very instance. MFA plugin instances are shared across
        /// authenticaiton requests, so a form from another request must never be reused - each
        /// continuation asks for its own form with its own locale.
        /// </summary>
        private AdapterPresentation getAuthFormWithLocale(int lcid) {
            var form = new AdapterPresentation();
            form.SetCulture(lcid);
            return form;
        }

        // Availablility checker. Always true, all users apply for this!
        public bool IsAvailableForUser(Claim identityClaim, IAuthenticationContext context)
        {
            return true;
        }

        // Load of plugin configuration.
        public void OnAuthenticationPipelineLoad(IAuthenticationMethodConfigData configData)
        {
            // Assumes there is no log until the source is confirmed. Any exception from
            // SourceExists, such as missing rights, leaves logging off.
            this.LogApplicationCreateFailed = true;
            LogTag = null;

            try
            {
                // Logging is only enabled when the event log source is registered
                if (EventLog.SourceExists(LogApplication))
                {
                    this.LogApplicationCreateFailed = false;
                }
            }
            catch (Exception)
            {
            }

            RegistryKey regKey = null;
            try
            {
                // Open key for reading, can return null!
                regKey = Registry.LocalMachine.OpenSubKey(BaseRegistryKey);

                // Check if config is existant
                if (regKey == null)
                {
                    this.RegisterError(null, "Missing plugin configuration", 93, 9375);
                    return;
                } 

                // load ServiceURL
                ServiceURL = (string)regKey.GetValue("ServiceURL");
    
                if (string.IsNullOrEmpty(ServiceURL))
                {
                    this.RegisterError(null, "Missing plugin ServiceURL configuration", 91, 9377);
                    return;
                }

                // load ServiceID
                ServiceID = (string)regKey.GetValue("ServiceID");

                if (string.IsNullOrEmpty(ServiceID))
                {
                    this.RegisterError(null, "Missing plugin ServiceID configuration", 92, 9377);
                    return;
                }

                // load MessageTtlSeconds
                try
                {
                    var mttl = regKey.GetValue("MessageTtlSeconds");
                    if (mttl != null)
                    {
                        // The value is cast straight to int, so it must be a DWORD. Any other
                        // registry type throws, is logged and keeps the default. Zero or negative
                        // values are ignored.
                        int ttlVal = (int)mttl;
                        if (ttlVal > 0)
                        {
                            MessageTtlSeconds = ttlVal;
                        }
                    }
                } 
                catch (Exception ex)
                {
                    Debug("Failed to load config MessageTtlSeconds, " + ex.Message);
                }

                // load DebugEnable
                try 
                {
                    var debug = regKey.GetValue("DebugEnable");
                    // DebugEnable is only ever switched on here. Removing the value does not
                    // switch it off again until the process restarts.
                    if (debug != null && (int)debug > 0)
                    {
                        DebugEnable = true;
                    }
                }
                catch (Exception ex)
                {
                    Debug("Failed to load config DebugEnable, " + ex.Message);
                }

                // load MessageActionTitle
                try 
                {
                    var aTitle = regKey.GetValue("MessageActionTitle");
                    if (aTitle != null)
                    {
                        MessageActionTitle = (string)aTitle;
                    }
                }
                catch (Exception ex)
                {
                    Debug("Failed to load config MessageActionTitle, " + ex.Message);
                }

                // load MessageDescription
                try 
                {
                    var mDesc = (string)regKey.GetValue("MessageDescription");           
                    if (mDesc != null) {
                        IxrivexAuthenticationAdapter.MessageDescription = mDesc;
                    }
                }
                catch (Exception ex)
                {
                    Debug("Failed to load config MessageDescription, " + ex.Message);
                }

                // load ApiBindTimeoutSecs
                try 
                {
                    var bTimeoutRaw = regKey.GetValue("ApiBindTimeoutSecs");
                    // Only timeouts above 3 seconds are accepted. Smaller values keep the current
                    // setting.
                    if (bTimeoutRaw != null && (int)bTimeoutRaw > 3)
                    {
                        IxrivexAuthenticationAdapter.ApiBindTimeoutSecs = (int)bTimeoutRaw;
                    }
                }
                catch (Exception ex)
                {
                    Debug("Failed to load config ApiBindTimeoutSecs, " + ex.Message);
                }

                // load ApiRequestTimeoutSecs
                try 
                {
                    var rTimeoutRaw = regKey.GetValue("ApiRequestTimeoutSecs");
                    if (rTimeoutRaw != null && (int)rTimeoutRaw > 3)
                    {
                        ApiRequestTimeoutSecs = (int)rTimeoutRaw;
                    }
                }
                catch (Exception ex)
                {
                    Debug("Failed to load config ApiRequestTimeoutSecs, " + ex.Message);
                }

            }
            catch (Exception ex)
            {
                this.RegisterError(null, "Missing plugin configuration", 33, 9376, ex);
                return;
            }
            finally 
            {
                if (regKey != null)
                {
                    regKey.Close();
                    regKey.Dispose();
                }

                // Force new connection with new config
                ConfigVersion++;
                // Drops the cached connection so the next request binds again with the new URL and
                // ID.
                BoundApi = null;
            }

            Debug(String.Format("Configuration load complete, default outbound connection limit of the process is {0}",
                ServicePointManager.DefaultConnectionLimit));
        }

        public void OnAuthenticationPipelineUnload()
        {
        }

        public IAdapterPresentation OnError(HttpListenerRequest request, ExternalAuthenticationException ex)
        {
            // AD FS can pass a null exception here, so both the tag and the message check it.
            LogTag = ex != null && ex.Context != null ? ex.Context.ContextId : null;

            var presentationForm = new AdapterPresentation();
            this.RegisterError(presentationForm, "MFA auth exception: " + (ex != null ? ex.Message : "none"), 99, 1124, ex);

            return presentationForm;
        }

        /// <summary>
        /// Writes error into eventlog (with exception) and sets the error on the form if it exists
        /// </summary>
        /// <param name="authForm">Instance of current authentication form (adapter)</param>
        /// <param name="ErrorMessage">Detailed error description (for eventlog)</param>
        /// <param name="SysErrorId">EventLog Error ID</param>
        /// <param name="FormErrorId">Error ID shown to user</param>
        /// <param name="Exception">Managed exception object</param>
        internal void RegisterError(AdapterPresentation authForm, string ErrorMessage, int SysErrorId, int FormErrorId, Exception Exception = null)
        {
            // Write event log
            string fullMessage = String.Format("Error code {0} [{1}]: {2}", FormErrorId, LogTag ?? "-", ErrorMessage);
            if (Exception != null) {
                fullMessage = fullMessage + Environment.NewLine + Exception.ToString();
            }
            // Keeps the entry under the event log's size cap, which exceptions with long stack
            // traces could pass. For example, a 40000-character message is cut to 30000 characters
            // followed by " ...".
            if (fullMessage.Length > MaxLogEntryLength) {
                fullMessage = fullMessage.Substring(0, MaxLogEntryLength) + " ...";
            }
            this.WriteLog(fullMessage, EventLogEntryType.Error, SysErrorId);

            // Update HTML
            try
            {
                if (authForm != null)
                {
                    authForm.SetError(FormErrorId);
                }
            }
            catch (Exception)
            {
                // No handling
            }
        }

        private void WriteLog(string message, EventLogEntryType type, int eventId)
        {
            try
            {
                if (!this.LogApplicationCreateFailed)
                {
                    EventLog.WriteEntry(LogApplication, message, type, eventId);
                }
            }
            catch (Exception)
            {
            }
        }

        // Shows the waiting page again
        private static AdapterPresentation KeepWaiting(AdapterPresentation authForm) {
            authForm.SetStatus("MsgAuthRequestCreated");
            return authForm;
        }

        // After a full lifetime of the auth request the server side has given up on answering it,
        // the user may still be sitting on his authenticator. The waiting page survives for that long.
        private static bool WaitDeadlinePassed(IAuthenticationContext context) {
            long started = ContextNumber(context, ContextStarted);
            if (started == 0) {
                // Continuation pass arrived without the request's stored state, grant one full lifetime
                context.Data[ContextStarted] = DateTime.UtcNow.Ticks.ToString();
                return false;
            }
            // With the default TTL of 300 seconds, the waiting page gives up 330 seconds after the
            // request was created. The margin catches approvals made in the last second.
            return TimeSpan.FromTicks(DateTime.UtcNow.Ticks - started).TotalSeconds >
                MessageTtlSeconds + WaitMarginSeconds;
        }

        // Read from the authentication context data
        private static string ContextText(IAuthenticationContext context, string name) {
            object value;
            if (context.Data.TryGetValue(name, out value) && value != null) {
                return value.ToString();
            }
            return string.Empty;
        }

        // Finishes the authentication - successful or not, the user gets the final page at once
        private static AdapterPresentation EndWaiting(IAuthenticationContext context, AdapterPresentation authForm, string statusMsg) {
            // Auth request UUID is one-shot, reusing it or the stored state would break any retry ADFS makes
            context.Data.Remove(ContextUuid);
            authForm.SetFinalStatus(statusMsg);
            return authForm;
        }

        private static long ContextNumber(IAuthenticationContext context, string name) {
            object value;
            long number;
            // A missing, null or non-numeric value reads as 0. Callers treat 0 as no stored state.
            if (context.Data.TryGetValue(name, out value) && value != null && long.TryParse(value.ToString(), out number)) {
                return number;
            }
            return 0;
        }

        // True when retrying the status check cannot possibly help, the auth request is gone
        // (answered or destroyed by now) or there is no API connection to check it with
        private static bool IsPermanentCheckError(Exception e) {
            var api = e as ApiException;
            if (api != null) {
                // Conclusive HTTP answers about the auth request. Other statuses (401, 429, 5xx) may
                // still clear up in a moment
                return api.StatusCode == HttpStatusCode.NotFound || api.StatusCode == HttpStatusCode.Gone;
            }
            // The exact type is checked, and the message prefix is matched. These stand for bind
            // failures from the SDK that retrying within the same request cannot cure.
            return e.GetType() == typeof(InvalidOperationException) && e.Message != null &&
                (e.Message.StartsWith("Not bound") || e.Message.StartsWith("Bound to invalid"));
        }

        // The plugin talks to a single API host. Ensure the framework's connection limit for
        // that host is raised before the first outbound request occurs, so the concurrent calls it
        // makes are not artificially limited to two at a time. A raised limit merely allows the same
        // number of connections to be used, it never opens more than the workload needs.
        private void EnsureApiConnectionLimit() {
            try {
                // Each call looks up the service point for the configured URL. A missing or
                // malformed URL ends up in the catch and leaves the framework default in place.
                ServicePoint apiHost = ServicePointManager.FindServicePoint(new Uri(ServiceURL));
                if (apiHost.ConnectionLimit < ApiConnectionLimit) {
                    Debug(String.Format("Raising the connection limit for the API host from {0} to {1}",
                        apiHost.ConnectionLimit, ApiConnectionLimit));
                    apiHost.ConnectionLimit = ApiConnectionLimit;
                }
            }
            catch (Exception ex) {
                // No effect on the request itself, the framework default applies
                Debug("Could not set the connection limit for the API host: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the bound API, binding a new connection if needed. Binding is reasonably quick.
        /// </summary>
        protected SimpleApi BindApiOrThrow() {
            EnsureApiConnectionLimit();

            SimpleApi apiConnection = BoundApi;
            if (apiConnection != null) {
                return apiConnection;
            }

            // The version is captured before binding. Then a reload that happens during the
            // blocking bind can be detected afterwards.
            int boundVersion = ConfigVersion;
            apiConnection = new SimpleApi();
            Debug(String.Format("Binding to API at {0} (timeout {1})", ServiceURL, ApiBindTimeoutSecs));
            // Concurrent callers that find no cached connection may each bind their own. The last
            // one to finish is the one that gets cached.
            apiConnection.Bind(ServiceURL, ServiceID)
                        .Timeout(TimeSpan.FromSeconds(ApiBindTimeoutSecs))
                        .GetAwaiter().GetResult();
            this.Debug("Bound to API");
            // Do not cache a connection bound with a configuration that has been replaced meanwhile
            if (boundVersion == ConfigVersion) {
                BoundApi = apiConnection;
            }

            return apiConnection;
        }

        // Method to handle continuation of authentication. ADFS calls it repeatedly until this
        // returns null or throws ExternalAuthenticationException.
        public IAdapterPresentation TryEndAuthentication(IAuthenticationContext context, IProofData proofData, HttpListenerRequest request, out Claim[] claims)
        {
            LogTag = context.ContextId;
            this.Debug("Trying to complete authentication session");
            var authForm = this.getAuthFormWithLocale(context.Lcid);
            claims = new Claim[0];

            // A missing id means no request was created, or the request has already ended. The
            // page is then closed with a final status instead of polling again.
            string uuid = ContextText(context, ContextUuid);
            if (string.IsNullOrEmpty(uuid)) {
                this.WriteLog("Sign-in page submitted without a pending auth request in the authentication context",
                    EventLogEntryType.Warning, 99);
                authForm.SetFinalStatus("MsgAuthReqWrongState");
                return authForm;
            }

            this.Debug(String.Format("Auth request {0} of user {1}", uuid, ContextText(context, ContextUser)));

            // Give up on the auth request only once its server side deadline has really passed, that
            // takes the whole lifetime of the request. The waiting page keeps running, so with the
            // default lifetime this hard cap is only a safeguard against ADFS pass storms.
            if (WaitDeadlinePassed(context)) {
                this.Debug("Auth request still not answered after its lifetime, giving up");
                return EndWaiting(context, authForm, "MsgAuthReqExpired");
            }

            // Only a handful of status checks may do API calls at the same time. A check that cannot
            // start now simply shows the waiting page again.
            if (!CheckSlots.Wait(0)) {
                this.Debug("All status check slots are busy, keep waiting");
                return KeepWaiting(authForm);
            }
            ApprovalRequestResponse response;
            try {
                // Checking the status of the auth request is done by querying the API service
                SimpleApi api = this.BindApiOrThrow();
                this.Debug(String.Format("Validating auth request {0}", uuid));
                response = api.CheckResponse(uuid)
                                .Timeout(TimeSpan.FromSeconds(ApiRequestTimeoutSecs))
                                .GetAwaiter().GetResult();
                this.Debug("Auth request loaded successfully");
            }
            catch (Exception ex) {
                // Single failures happen, an API restart or a slow moment is not the auth request said
                // to have ended. Only a few consecutive failures do give up.
                long errors = ContextNumber(context, ContextCheckErrors) + 1;
                context.Data[ContextCheckErrors] = errors.ToString();
                if (errors < MaxConsecutiveCheckErrors && !IsPermanentCheckError(ex)) {
                    this.WriteLog(String.Format("Status check {0} of {1} failed for auth request {2}: {3}",
                        errors, MaxConsecutiveCheckErrors, uuid, ex.Message),
                        EventLogEntryType.Warning, 97);
                    return KeepWaiting(authForm);
                }
                // The id is removed before the error page so that no later pass polls a request
                // that has been given up.
                context.Data.Remove(ContextUuid);
                this.RegisterError(authForm, "Validation error during AuthRequest processing [" + uuid + "] for user " +
                    ContextText(context, ContextUser) + ": " + ex.Message,
                    97, 5642, ex);
                return authForm;
            }
            finally
            {
                // Released in finally on every path out of the try. A missed release would
                // permanently lower the number of checks that can run at once.
                CheckSlots.Release();
            }
            context.Data[ContextCheckErrors] = "0";

            if (response == null) {
                context.Data.Remove(ContextUuid);
                this.RegisterError(authForm, "Empty response for AuthRequest [" + uuid + "] for user " +
                    ContextText(context, ContextUser), 97, 5642);
                return authForm;
            }

            // Auth request has expired - do not wait for error
            if (response.Expired) {
                this.Debug("Auth request is expired");
                return EndWaiting(context, authForm, "MsgAuthReqExpired");
            }

            // User rejected auth request, reasons does not matter - mark as denied
            if (response.ApprovalRejected) {
                this.Debug("Auth request rejected by user");
                return EndWaiting(context, authForm, "MsgAuthReqDenied");
            }

            // Expired and rejected are handled above, so anything that is neither granted nor
            // pending here is an unknown state. It ends the wait rather than polling forever.
            if (!response.ApprovalGranted && !response.Pending) {
                this.WriteLog("Auth request " + uuid + " has a response of an unknown type", EventLogEntryType.Warning, 97);
                return EndWaiting(context, authForm, "MsgAuthReqWrongState");
            }

            if (!response.ApprovalGranted)
            {
                this.Debug("Auth request still pending");
                return KeepWaiting(authForm);
            } 

            // Success - give claim with multiple authentication method reference
            claims = new Claim[] {
                new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/authenticationmethod",
                "http://schemas.microsoft.com/claims/multipleauthn")
            };
            context.Data.Remove(ContextUuid);
            this.Debug("Issued multipleauthn claim, authentication complete");

            // Asynchronous MFA Method - we return null because we aren't returning any further pages to the user.
            return null;
        }
    }
}
