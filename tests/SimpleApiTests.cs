using System;
using System.Net;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Ixrivex.SDK;
using Refit;
using Xunit;

namespace Tests
{
    public class SimpleApiTests : IDisposable
    {
        private readonly TestApi service = new TestApi("alice");
        private readonly SimpleApi api = new SimpleApi();

        public void Dispose()
        {
            service.Dispose();
        }

        private void Bind()
        {
            api.Bind(service.Url, TestApi.AccessId).Wait();
        }

        [Fact]
        public void BindThenGetBoundApplication()
        {
            Uri endpoint = api.Bind(service.Url, TestApi.AccessId).Wait();

            // Bind gives the application's endpoint: the service URL with /v2/application/ and the
            // access id appended.
            Assert.Equal(service.Url + "/v2/application/" + TestApi.AccessId, endpoint.AbsoluteUri);
            var app = api.GetBoundApplication().Wait();
            Assert.Equal(TestApi.AccessId, app.AccessId);
            Assert.Equal(TestApi.DisplayName, app.DisplayName);
        }

        [Fact]
        public void CheckResponseReadsPendingThenEachAnswer()
        {
            Bind();
            // 30 is the TTL in seconds; the second request below leaves it out.
            string approved = api.CreateAuthRequest("alice", "Sign in", "Approve?", "", 30).Wait();

            var pending = api.CheckResponse(approved).Wait();
            Assert.False(pending.ApprovalGranted);
            Assert.False(pending.ApprovalRejected);
            Assert.True(pending.Pending);

            // Answer plays the user's phone, and the next check reads that answer.
            service.Answer(approved, "ApproveRequest");
            var granted = api.CheckResponse(approved).Wait();
            Assert.True(granted.ApprovalGranted);
            Assert.False(granted.ApprovalRejected);
            Assert.NotEmpty(granted.ResponsePayloadBase64);

            string denied = api.CreateAuthRequest("alice", "Sign in", "Approve?", "").Wait();
            service.Answer(denied, "DenyRequest");
            var rejected = api.CheckResponse(denied).Wait();
            Assert.True(rejected.ApprovalRejected);
            Assert.False(rejected.ApprovalGranted);
        }

        [Fact]
        public void PollReturnsTheAnswer()
        {
            Bind();
            string uuid = api.CreateAuthRequest("alice", "Sign in", "Approve?", "").Wait();
            // ToTask subscribes now, so polling is already running when the answer arrives; the 10
            // s Wait bounds the test if it never ends.
            var poll = api.Poll(uuid).ToTask();

            service.Answer(uuid, "ApproveRequest");

            Assert.True(poll.Wait(TimeSpan.FromSeconds(10)));
            Assert.True(poll.Result.ApprovalGranted);
        }

        [Fact]
        public void PerformFullVerificationReturnsTheAnswer()
        {
            Bind();
            var verification = api.PerformFullVerification("alice", "Sign in", "Approve?", "").ToTask();

            service.Answer(service.WaitForRequestOf("alice"), "DenyRequest");

            Assert.True(verification.Wait(TimeSpan.FromSeconds(10)));
            Assert.True(verification.Result.ApprovalRejected);
        }

        [Fact]
        public void PerformFullVerificationEndsWithExpiredForAnUnansweredRequest()
        {
            Bind();
            // With a 1 s TTL and no answer, the verification must finish on its own within the 10
            // s bound.
            var verification = api.PerformFullVerification("alice", "Sign in", "Approve?", "", 1).ToTask();

            Assert.True(verification.Wait(TimeSpan.FromSeconds(10)));
            Assert.True(verification.Result.Expired);
            Assert.False(verification.Result.ApprovalGranted);
            Assert.False(verification.Result.Pending);
        }

        [Fact]
        public void PerformHealthCheckReadsTheFlatObject()
        {
            Bind();

            var health = api.PerformHealthCheck().Wait();

            // The health call reads a flat JSON object into string keys and values.
            Assert.Equal("ok", health["status"]);
        }

        [Fact]
        public void CreateAuthRequestForAnUnknownUserGivesUserNotFound()
        {
            Bind();

            var ex = Assert.Throws<UserNotFoundException>(() => api.CreateAuthRequest("mallory", "Sign in", "Approve?", "").Wait());
            // The Refit ApiException from the failed call stays as the inner exception.
            Assert.IsType<ApiException>(ex.InnerException);
        }

        [Fact]
        public async Task WrapApiExceptionRewritesOnlyItsStatus()
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1/");
            // ApiException.Create reads the response content asynchronously, so it is awaited; the
            // two exceptions carry statuses 500 and 403.
            var serverError = await ApiException.Create(request, HttpMethod.Post, new HttpResponseMessage(HttpStatusCode.InternalServerError), new RefitSettings());
            var forbidden = await ApiException.Create(request, HttpMethod.Post, new HttpResponseMessage(HttpStatusCode.Forbidden), new RefitSettings());

            var wrapped = Assert.Throws<ServerErrorException>(() =>
                Observable.Throw<string>(serverError).WrapApiException<string, ServerErrorException>(500, "Server error.").Wait());
            Assert.Same(serverError, wrapped.InnerException);
            // A status other than the one given, here 403, passes through as the very same
            // ApiException instance.
            Assert.Same(forbidden, Assert.Throws<ApiException>(() =>
                Observable.Throw<string>(forbidden).WrapApiException<string, ServerErrorException>(500, "Server error.").Wait()));
        }

        [Fact]
        public void CallsBeforeBindFail()
        {
            // Assert.Throws matches the exact type, so CreateAuthRequest must throw a plain
            // InvalidOperationException before Bind, while PerformHealthCheck throws
            // ApiNotBoundException.
            var notBound = Assert.Throws<InvalidOperationException>(() => api.CreateAuthRequest("alice", "Sign in", "Approve?", "").Wait());
            Assert.StartsWith("Not bound", notBound.Message);
            Assert.Throws<ApiNotBoundException>(() => api.PerformHealthCheck().Wait());
        }
    }
}
