/*
 * Drives the forgot-password and reset-password forms over HTTP on a private server, reads the
 * reset link from the mail file the server writes, and finally signs in with the new password.
 * Each form post first fetches the page and copies its hidden _handler and antiforgery token into
 * the fields. This way every post carries the values that its page issued.
 */
using System.Text.RegularExpressions;

namespace Server.Tests;

public sealed class PasswordResetTests
{
    [Fact]
    public async Task A_forgotten_password_is_reset_from_the_mailed_link_and_signs_in()
    {
        // A server of its own: the shared one's tests sign in with the seed password.
        await using var server = await Server.StartAsync();
        var client = server.Client();
        async Task<string> PostFormAsync(string url, Dictionary<string, string> fields)
        {
            var form = await client.GetStringAsync(url);
            // The regexes take the first matching hidden input of each name from the page just
            // fetched.
            fields["_handler"] = Regex.Match(form, "name=\"_handler\" value=\"([^\"]*)\"").Groups[1].Value;
            fields["__RequestVerificationToken"] = Regex.Match(form, "name=\"__RequestVerificationToken\" value=\"([^\"]*)\"").Groups[1].Value;
            return await (await client.PostAsync(url, new FormUrlEncodedContent(fields))).Content.ReadAsStringAsync();
        }

        const string email = "admin@company.example";
        async Task<string> AnswerAsync(string account) => Regex.Match(await PostFormAsync("/Account/ForgotPassword",
            new() { ["Input.Email"] = account }), "id=\"forgotPasswordMessage\">([^<]*)<").Groups[1].Value;
        var answer = await AnswerAsync(email);
        Assert.Contains("a link to set a new password has been sent", answer);
        // A known and an unknown address must get the same message, so the page does not tell
        // which accounts exist.
        Assert.Equal(answer, await AnswerAsync("nobody@company.example"));

        // Assert.Single needs exactly one mail file: the real account gets one message and the
        // unknown address gets none.
        var message = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(server.Databases, "../data/Best/Mail"))));
        Assert.Contains("To: " + email, message);
        // HtmlDecode turns entities in the href, such as &amp; between query values, back into
        // plain URL characters.
        var link = WebUtility.HtmlDecode(Regex.Match(message, "href='([^']*)'").Groups[1].Value);
        Assert.StartsWith(server.Address + "Account/ResetPassword?code=", link);

        // The mismatched confirmation is refused, and the same link still works for the matching
        // post that follows.
        Assert.Contains("The two new passwords differ.", await PostFormAsync(link, new()
        {
            ["Input.Email"] = email, ["Input.NewPassword"] = "Reset#2028", ["Input.ConfirmPassword"] = "Reset#2029",
        }));
        Assert.Contains("Your password is set.", await PostFormAsync(link, new()
        {
            ["Input.Email"] = email, ["Input.NewPassword"] = "Reset#2028", ["Input.ConfirmPassword"] = "Reset#2028",
        }));
        await server.SignedInAsync(email, "Reset#2028");
    }
}
