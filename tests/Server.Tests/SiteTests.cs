/*
 * Walks the browser sign-in flow. A visitor asking for a screen is redirected to the login page,
 * posts the form with its hidden values, and lands back on that screen. Home then shows the
 * welcome line and a link to the screen.
 */
using System.Text.RegularExpressions;

namespace Server.Tests;

[Collection("server")]
public sealed class SiteTests(ServerFixture fixture)
{
    [Fact]
    public async Task The_site_sends_a_visitor_to_sign_in_and_opens_home_and_a_screen_after_it()
    {
        var client = fixture.Server.Client();
        var login = await client.GetAsync("/contracting/customers");
        Assert.Contains("/account/login", login.RequestMessage!.RequestUri!.AbsoluteUri);
        var form = await login.Content.ReadAsStringAsync();
        string Hidden(string name) => Regex.Match(form, $"name=\"{name}\" value=\"([^\"]*)\"").Groups[1].Value;

        // Posting to the login URI as redirected keeps its query, which is how the sign-in returns
        // to the customers screen.
        var signedIn = await client.PostAsync(login.RequestMessage.RequestUri, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["_handler"] = Hidden("_handler"),
            ["__RequestVerificationToken"] = Hidden("__RequestVerificationToken"),
            ["Input.Email"] = Server.SuperAdmin,
            ["Input.Password"] = Server.Password,
        }));
        Assert.Equal(HttpStatusCode.OK, signedIn.StatusCode);
        Assert.EndsWith("/contracting/customers", signedIn.RequestMessage!.RequestUri!.AbsolutePath);

        var home = await client.GetStringAsync("/");
        Assert.Contains("Welcome, " + Server.SuperAdmin, home);
        Assert.Contains("href=\"/contracting/customers\"", home);
    }
}
