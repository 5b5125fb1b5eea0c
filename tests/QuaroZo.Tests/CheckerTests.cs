/*
 * Checks how MainWindow's private PostToCheckerAsync falls back across the update-check services.
 * A fake handler answers each request by the service it was sent to. Each test reads back both the
 * response and the base URL of the service that gave it.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace QuaroZo.Tests;

public class CheckerTests
{
    private const string FirstService = "https://checker-preseller.updates.example";
    private const string SecondService = "https://checker-license.updates.example";

    /// <summary>
    /// Routes each request by scheme, host and port, so one lambda can answer differently per
    /// service.
    /// </summary>
    private sealed class Services : HttpMessageHandler
    {
        /// <summary>
        /// By default every request throws, as if no service could be reached.
        /// </summary>
        public Func<string, HttpResponseMessage> Answer = _ => throw new HttpRequestException("unreachable");

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(Answer(request.RequestUri!.GetLeftPart(UriPartial.Authority)));
    }

    /// <summary>
    /// Calls the private method by reflection with a client over the fake handler, a fixed path and
    /// an empty JSON body.
    /// </summary>
    private static Task<(HttpResponseMessage Response, string BaseUrl)> Post(Services services)
        => (Task<(HttpResponseMessage, string)>)Reflect.Call(
            "PostToCheckerAsync", new HttpClient(services), "/api/update/check", "{}")!;

    [Fact]
    public async Task AFailingFirstServiceFallsBackToTheSecond()
    {
        // The first service answers 502 and the second answers 200, so the call should move on to
        // the second.
        var services = new Services
        {
            Answer = service => new HttpResponseMessage(service == FirstService ? HttpStatusCode.BadGateway : HttpStatusCode.OK)
        };

        var result = await Post(services);

        Assert.Equal(SecondService, result.BaseUrl);
        Assert.True(result.Response.IsSuccessStatusCode);
    }

    [Fact]
    public async Task EveryServiceThrowingIsReported()
    {
        // When every service throws, the call is expected to fail with InvalidOperationException
        // rather than return.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Post(new Services()));
    }

    [Fact]
    public async Task AKeptFailingAnswerComesWithTheServiceThatGaveIt()
    {
        // The first service answers 403 and the second throws, so the 403 is kept and returned
        // with the first service's URL.
        var services = new Services
        {
            Answer = service => service == FirstService
                ? new HttpResponseMessage(HttpStatusCode.Forbidden)
                : throw new HttpRequestException("unreachable")
        };

        var result = await Post(services);

        Assert.Equal(FirstService, result.BaseUrl);
        Assert.Equal(HttpStatusCode.Forbidden, result.Response.StatusCode);
    }
}
