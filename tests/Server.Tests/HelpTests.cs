/*
 * Checks that a signed-in client can take the first suggested help question and get an answer
 * drawn from the user manual.
 */
namespace Server.Tests;

[Collection("server")]
public sealed class HelpTests(ServerFixture fixture)
{
    private Server Server => fixture.Server;

    [Fact]
    public async Task The_help_assistant_answers_its_own_question_from_the_shipped_user_manual()
    {
        var client = await Server.SignedInAsync();
        var question = (string)(await client.GetJsonAsync("/api/v1/help"))["suggestions"]![0]!;
        Assert.Equal("How do I print an invoice?", question);

        // The suggested question is posted back unchanged, so the answer must quote the manual's
        // section on printing an invoice.
        var answer = (string)(await (await client.PostAsJsonAsync("/api/v1/help/ask", new { question })).JsonAsync())["answer"]!;
        Assert.StartsWith("From User Manual: ", answer);
        Assert.Contains("To print an invoice", answer);
    }
}
