/*
 * The service starts with either backend: /health answers and /ws sends status frames.
 */
using System.Net;

namespace MachineService.Tests;

public class StartTests
{
    [Theory]
    [InlineData("sim")]
    [InlineData("centroid")]
    public async Task Backend_serves_health_and_status_frames(string backend)
    {
        await using var h = new Harness(backend);
        // /health answers 200 with no token and names the backend.
        var (code, health) = await h.Http(HttpMethod.Get, "/health", token: null);
        Assert.Equal(HttpStatusCode.OK, code);
        Assert.Equal(backend, (string?)health["backend"]);
        await using var ws = await h.Connect();
        // Next skips frames of other types until the first status frame arrives, which must name
        // the backend too.
        var status = await ws.Next("status");
        Assert.Equal(backend, (string?)status["data"]!["backend"]);
    }
}
