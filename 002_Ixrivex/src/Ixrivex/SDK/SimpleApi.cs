using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Refit;



namespace Ixrivex.SDK {
	/// <summary>
	/// Raised by CreateAuthRequest when the service answers 404, with the original ApiException
	/// kept as the inner exception.
	/// </summary>
	public class UserNotFoundException : Exception
	{
		public UserNotFoundException(string message, Exception inner) : base (message, inner)
		{
		}
	}

	/// <summary>
	/// Raised by PerformHealthCheck when Bind() has not completed, because the health check needs
	/// the host endpoint saved by binding.
	/// </summary>
	public class ApiNotBoundException : Exception
	{
		public ApiNotBoundException(string message) : base(message)
		{
		}
	}

	public class ServerErrorException : Exception
	{
		public ServerErrorException(string message, Exception inner) : base (message, inner)
		{
		}
	}

	public static class ApiObservableExtensions {
		/// <summary>
		/// Rewrites an ApiException with the given HTTP status into an E carrying the message and
		/// the original as inner. Any other status, and any other exception type, passes through
		/// unchanged. E must have a (string, Exception) constructor, or Activator.CreateInstance
		/// fails at run time.
		/// </summary>
		public static IObservable<T> WrapApiException<T, E>(this IObservable<T> o, int statusCode, string message)
			where E : Exception
		{
			return o.Catch<T, ApiException> (apiException => {
				if ((int)apiException.StatusCode != statusCode) {
					return Observable.Throw<T>(apiException);
				} else {
					return Observable.Throw<T>((Exception)Activator.CreateInstance(typeof(E), message, apiException));
				}
			});
		}
	}

	public class ApplicationInformation
	{
		public string AccessId { get; set; }
		public string DisplayName { get; set; }
	}

	/// <summary>
	/// BoundParams is the only shared state. Every bound call reads it when subscribed, not when
	/// the observable is built, so Bind() must complete before those calls are subscribed.
	/// </summary>
	public class SimpleApi
	{
		/// <summary>
		/// Access details of application bound to with Bind()
		/// </summary>
		/// <value>Null if Bind() was not performed</value>
		public BoundApiParams BoundParams { get; private set; }

		/// <summary>
		/// Perform full verification of a user.
		/// 
		/// First the authentication request is issued to the user defined in parameter "username", and the combination of "action" and "description" are
		/// displayed on the user's mobile phone. The authentication request will be valid for time period defined in messageTTLSeconds (if null, the Application's default setting will be used).
		/// If the request is answered, or fails, an ApprovalRequestResponse object is returned.
		/// </summary>
		/// <returns>The result of verification</returns>
		/// <param name="username">User's username</param>
		/// <param name="action">An action to be displayed to the user</param>
		/// <param name="description">A description of action to perform to the user</param>
		/// <param name="fingerPrint">Data of cryptographic statement.</param>
		/// <param name="messageTTLSeconds">Time to live of message in seconds</param>
		public IObservable<ApprovalRequestResponse> PerformFullVerification(
			string username,
			string action,
			string description,
			string fingerPrint,
			int? messageTTLSeconds = null
		)
		{
			// Construct API to use
			return CreateBoundApi ()
				.SelectMany(api => api.CreateAuthRequest(username, action, description, fingerPrint, ttl_seconds: messageTTLSeconds))
				// then poll until request is answered or expired
				.SelectMany(reqDescriptor => Poll(reqDescriptor, NewThreadScheduler.Default))
				// take the single response
				.SingleAsync();
		}

		/// <summary>
		/// Performs an API health check.
		/// </summary>
		/// <returns>The health check.</returns>
		public IObservable<Dictionary<string, string>> PerformHealthCheck()
		{
			if (BoundParams == null) {
				return Observable.Throw<Dictionary<string, string>>(new ApiNotBoundException("Service can not connect to API. Check network connectivity and API parameters."));
			}
			// The health endpoint sits on the host root, not under the version or application
			// path, so the unbound client is built from the host URI.
			return CreateUnboundApi(BoundParams.HostEndpoint.AbsoluteUri)
				.SelectMany (api => api.HealthCheck())
				.Select(jsonText => {
					// The body is parsed as a flat JSON object of string values; nested objects or
					// non-string values make deserialization fail.
					return Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonText);
				});

	    }

		/// <summary>
		/// Poll for request
		/// </summary>
		/// <returns>The poll.</returns>
		/// <param name="uuid">UUID of request to poll for</param>
		public IObservable<ApprovalRequestResponse> Poll(string uuid)
		{
			// Only the Uuid is needed for polling, so the other fields of the request stay null.
			return Poll (new ApprovalRequest() {
				Uuid = uuid
			}, NewThreadScheduler.Default);
		}

		/// <summary>
		/// Create an authentication request
		/// </summary>
		/// <returns>An authentication request id. This id can be later used to poll for answers to the request</returns>
		/// <param name="username">User to whom the authentication request is sent</param>
		/// <param name="action">An action to be performed. Short text very, less than 100 chars</param>
		/// <param name="description">A description of action to be performed. Up to 1000 chars.</param>
		/// <param name="fingerprint">Used for mutual auth. Payload data of signed document</param>
		/// <param name="messageTTLSeconds">Time to live of message in seconds</param>
		public IObservable<string> CreateAuthRequest(string username, string action, string description, string fingerprint, int? messageTTLSeconds = null)
		{
			// Only 404 and 500 are translated; other statuses reach the caller as the raw
			// ApiException.
			return CreateBoundApi ()
				.SelectMany(api => api.CreateAuthRequest(username, action, description, fingerprint, ttl_seconds: messageTTLSeconds))
				.Select(reqDescriptor => reqDescriptor.Uuid)
				.SingleAsync()
				.WrapApiException<string, UserNotFoundException>(404, "User " + username + " not found.")
				.WrapApiException<string, ServerErrorException>(500, "Server error.");
		}

		/// <summary>
		/// Single status read without waiting. A request with no answer yet gives both
		/// ApprovalGranted and ApprovalRejected false.
		/// </summary>
		public IObservable<ApprovalRequestResponse> CheckResponse(string uuid)
		{
			return CreateBoundApi ()
				.SelectMany (api => api.GetAuthRequest (uuid))
				.Select (authRequest => {
					// Only the response types "DenyRequest" and "ApproveRequest" set a flag. A
					// null or any other value leaves both false.
					return new ApprovalRequestResponse() {
						ApprovalRejected = (authRequest.response_type != null) ? authRequest.response_type == "DenyRequest" : false,
						ApprovalGranted = (authRequest.response_type != null) ? authRequest.response_type == "ApproveRequest" : false,
						Expired = authRequest.expired,
						ResponsePayloadBase64 = authRequest.response_payload_base64,
						ResponsePayloadType = authRequest.response_payload_type
					};
				})
				.SingleAsync ();
		}

		/// <summary>
		/// Each subscription starts its own loop on the scheduler and reads the request every 2
		/// seconds until an answer arrives, the request expires or the subscription is disposed.
		/// </summary>
		private IObservable<ApprovalRequestResponse> Poll(ApprovalRequest req, IScheduler scheduler)
		{
			return Observable.Defer(() => {
				return Observable.Create<ApprovalRequestResponse>(o => {
					return scheduler.ScheduleAsync(async (ctrl, ct) => {
						// As long as cancellation is not requested,
						while (!ct.IsCancellationRequested) {
							try {
								// A new bound client is made on every pass, so a Bind() to a
								// different application during polling takes effect on the next
								// read.
								var approvalRequestObservable = CreateBoundApi ()
									.SelectMany (api => api.GetAuthRequest (req.Uuid));

								var reqStatus = await approvalRequestObservable.ToTask();

								// A null response_type on a request that has not expired means the
								// user has not answered yet, so the loop sleeps and reads again.
								if ((reqStatus.response_type != null) || reqStatus.expired) {
									o.OnNext (new ApprovalRequestResponse () {
										ApprovalRejected = (reqStatus.response_type != null) ? reqStatus.response_type == "DenyRequest" : false,
										ApprovalGranted = (reqStatus.response_type != null) ? reqStatus.response_type == "ApproveRequest" : false,
										Expired = reqStatus.expired,
										ResponsePayloadBase64 = reqStatus.response_payload_base64,
										ResponsePayloadType = reqStatus.response_payload_type
									});
									// The loop does not stop here; it keeps reading until the
									// subscription is disposed. Rx drops any later values or
									// errors after completion, so the caller still sees one
									// result.
									o.OnCompleted();
								}
							} catch (Exception e) {
								// Any failure, including network errors, ends the sequence for the
								// subscriber, yet the loop keeps reading until disposal.
								o.OnError (e);
							}
							// The cancellation token stops the sleep when the subscription is
							// disposed; otherwise there are 2 seconds between reads.
							await ctrl.Sleep(TimeSpan.FromSeconds(2), ct);
						}
					});
				});
			});
		}

		/// <summary>
		/// Bind SDK to an application
		/// </summary>
		/// <returns>The HTTP endpoint of the application</returns>
		/// <param name="apiEndpoint">API HTTP endpoint</param>
		/// <param name="accessId">Application access id</param>
		public IObservable<Uri> Bind(string apiEndpoint, string accessId)
		{
			return CreateUnboundApi(string.Format("{0}/{1}", apiEndpoint.TrimEnd('/'), "v2"))
				.SelectMany(appApi => appApi.GetApplication(accessId))
				.Select (app => BindToApplication (apiEndpoint, app));
		}

		/// <summary>
		/// Side effect: replaces BoundParams, which changes the target of every later bound call.
		/// The host endpoint keeps the caller's string, including any trailing slash.
		/// </summary>
		private Uri BindToApplication(string apiEndpoint, Application apiParams)
		{
			BoundParams = new BoundApiParams() {
				AccessId = apiParams.access_id,
				HostEndpoint = new Uri(apiEndpoint),
				VersionPathPart = "v2",
				ApplicationEndpoint = new Uri(string.Format("{0}/{1}/application/{2}", apiEndpoint.TrimEnd('/'), "v2", apiParams.access_id))
			};

			return BoundParams.ApplicationEndpoint;
		}

		private IObservable<IUnboundIxrivexApiV2> CreateUnboundApi(string apiEndpoint)
		{
			// Defer makes a new Refit client for each subscription rather than one client shared
			// by all callers.
			return Observable.Defer (() => {
				return Observable.Create<IUnboundIxrivexApiV2>(o => {
					o.OnNext(RestService.For<IUnboundIxrivexApiV2>(apiEndpoint));
					o.OnCompleted();
					return System.Reactive.Disposables.Disposable.Empty;
				});
			});
		}

		private IObservable<IBoundIxrivexApiV2> CreateBoundApi()
		{
			return Observable.Defer (() => {
				return Observable.Create<IBoundIxrivexApiV2>(o => {
					// Errors are raised on subscription, so a failed bind or an empty access id
					// shows up in the caller's OnError, not as a thrown exception.
					if (BoundParams == null) {
						o.OnError(new System.InvalidOperationException("Not bound to an application"));
					} else if (string.IsNullOrWhiteSpace(BoundParams.AccessId)) {
						o.OnError(new System.InvalidOperationException("Bound to invalid application data"));
					} else {
						o.OnNext(RestService.For<IBoundIxrivexApiV2>(BoundParams.ApplicationEndpoint.AbsoluteUri));
						o.OnCompleted();
					}

					return System.Reactive.Disposables.Disposable.Empty;
				});
			});
		}

		public IObservable<ApplicationInformation> GetBoundApplication()
		{
			return CreateBoundApi ()
				.SelectMany(api => api.GetApplication())
				.SingleAsync()
				.Select(a => new ApplicationInformation() {
					AccessId = a.access_id,
					DisplayName = a.display_name
				});
		}
	}
}
