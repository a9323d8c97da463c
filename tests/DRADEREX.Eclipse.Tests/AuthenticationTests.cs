/*
 * Checks that the api answers only a request carrying the Supervisor key, and that either of two
 * settings lets a request with no key through.
 */
using System.Net;

namespace DRADEREX.Eclipse.Tests;

public class AuthenticationTests
{
    [Fact]
    public async Task Api_answers_only_with_the_supervisor_key()
    {
        using var factory = new SupervisorFactory();

        var none = await factory.CreateClient().GetAsync("api/logs/sources");
        var wrong = await factory.CreateClientWithKey("wrong").GetAsync("api/logs/sources");
        // A key made of whitespace is refused just like a missing key.
        var empty = await factory.CreateClientWithKey(" ").GetAsync("api/logs/sources");
        var right = await factory.CreateClientWithKey().GetAsync("api/logs/sources");

        Assert.Equal(HttpStatusCode.Unauthorized, none.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, empty.StatusCode);
        Assert.Equal(HttpStatusCode.OK, right.StatusCode);
    }

    /// <summary>
    /// Each row sets only one setting, so each setting on its own must open GET requests.
    /// </summary>
    [Theory]
    [InlineData("Supervisor:Authentication:Enabled", "false")]
    [InlineData("Supervisor:Authentication:AllowGetWithoutAuth", "true")]
    public async Task Settings_open_the_api_without_a_key(string setting, string value)
    {
        using var factory = new SupervisorFactory(new() { [setting] = value });

        var response = await factory.CreateClient().GetAsync("api/logs/sources");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }
}
