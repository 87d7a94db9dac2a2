using System;
using System.Net.Http;
using Refit;
using System.Reactive.Linq;

namespace Ixrivex.SDK
{
	/// <summary>
	/// Set only by BindToApplication. ApplicationEndpoint already holds the host, the version and
	/// the access id.
	/// </summary>
	public class BoundApiParams
	{
		public Uri HostEndpoint { get; set; }
		public string AccessId { get; set; }

		public string VersionPathPart { get; set; }
		public Uri ApplicationEndpoint { get; set; }

		public const int IXRIVEX_MESSAGE_TTL_SECONDS = 60;
	}

	class ApprovalRequest
	{
		public string Uuid { get; set; }
		public string response_type { get; set; }
		public string response_payload_base64 { get; set; }
		public string response_payload_type { get; set; }
		public string username { get; set; }
		public string full_name { get; set; }
		public string main_phone_number { get; set; }
		public string email { get; set; }
		public string type { get; set; }
		public string description { get; set; }
		public string action { get; set; }
		public bool expired { get; set; }

		public override string ToString() {
			return $"[ApprovalRequest: Uuid={Uuid}, ResponseType={response_type}, ResponsePayloadBase64={response_payload_base64}, ResponsePayloadType={response_payload_type}]";
		}
	}

	class Application
	{
		public string access_id { get; set; }
		public string logo_uri { get; set; }
		public string display_name { get; set; }

		public override string ToString() {
			return $"[Application: access_id={access_id}, LogoUri={logo_uri}, DisplayName={display_name}]";
		}
	}

	public class ApprovalRequestResponse
	{
		public bool ApprovalGranted { get; internal set; }

		public bool ApprovalRejected { get; internal set; }

		public bool Expired { get; internal set; }

		/// <summary>
		/// Pending only tests the payload and expiry. An answered request with no payload that has
		/// not expired still counts as pending.
		/// </summary>
		public bool Pending { get {
				return string.IsNullOrWhiteSpace(ResponsePayloadBase64) && !Expired;
			}
		}

		public string FullName { get; internal set; }

		public string MainPhoneNumber { get; internal set; }

		public string Email { get; internal set; }

		public string ResponsePayloadBase64 { get; internal set; }
		public string ResponsePayloadType { get; internal set; }

		/// <summary>
		/// The flags default to false, so a response built before any answer reports as neither
		/// granted, rejected nor expired.
		/// </summary>
		public ApprovalRequestResponse() {
			Expired = false;
			ApprovalGranted = false;
			ApprovalRejected = false;
		}

		public override string ToString() {
			return $"[ApprovalRequestResponse: ApprovalGranted={ApprovalGranted}, ApprovalRejected={ApprovalRejected}, Expired={Expired}, ResponsePayloadBase64={ResponsePayloadBase64}, ResponsePayloadType={ResponsePayloadType}]";
		}
	}

	/// <summary>
	/// Ixrivex API V2 which is bound to a specific application
	/// </summary>
	interface IBoundIxrivexApiV2
	{
		/// <summary>
		/// Get the application details to which the API is bound to
		/// </summary>
		/// <returns></returns>
		[Get("/")]
		IObservable<Application> GetApplication();

		/// <summary>
		/// Get request details
		/// </summary>
		/// <returns>The auth request.</returns>
		/// <param name="uuid">UUID.</param>
		[Get("/auth_request/{uuid}?include_response=1")]
		IObservable<ApprovalRequest> GetAuthRequest(string uuid);

		/// <summary>
		/// Create an authentication request
		/// </summary>
		/// <returns>The auth request.</returns>
		/// <param name="username">Username.</param>
		/// <param name="action">Action.</param>
		/// <param name="description">Description.</param>
		/// <param name="fingerprint">Cryptographic payload</param>
		[Post("/application_user/{username}/auth_request")]
		IObservable<ApprovalRequest> CreateAuthRequest(string username, string action, string description, string fingerprint, int? ttl_seconds = null);
	}

	/// <summary>
	/// Unbound API. Can be used to get an access object
	/// </summary>
	interface IUnboundIxrivexApiV2
	{
		/// <summary>
		/// Retrieves information for an application with given access identifier
		/// </summary>
		/// <returns>The auth request.</returns>
		/// <param name="accessId">Access id of application.</param>
		[Get("/application/{accessId}")]
		IObservable<Application> GetApplication(string accessId);

		/// <summary>
		/// The body is returned as a raw string and parsed by the caller.
		/// </summary>
		[Get("/health")]
		IObservable<string> HealthCheck();
    }
}
