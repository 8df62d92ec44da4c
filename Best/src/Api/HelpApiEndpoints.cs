/*
 * Exposes two endpoints under /help that pass questions to a keyed chat client and return its
 * answer. GET returns a title, a description naming the brand, the client's answer to an empty
 * question and the configured suggested questions. POST cleans and limits the question first, and
 * both pass the caller's user.
 */
using System.Collections.Generic;
using System.Linq;
using Best.Api.Contracts;
using Best.Core.Branding;
using Best.Core.Help;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Api;

public static class HelpApiEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        var group = api.MapGroup("/help").WithTags("Help");

        group.MapGet("/", async (HttpContext http, HelpAssistantOptions options, AppBranding branding) =>
        {
            var client = Client(http);
            // An empty question is sent, so this response carries whatever the client answers
            // without user input.
            var answer = await client.AnswerAsync(string.Empty, http.User);
            return Results.Ok(new HelpInfoDto("Help assistant", "Answers from the " + branding.Name + " documents only - nothing leaves this computer.", answer, options.SuggestedQuestions.ToList()));
        })
        .WithName("HelpInfo");


        group.MapPost("/ask", async (HelpQuestionRequest request, HttpContext http) =>
        {
            // A null question becomes empty after this, so it gets the validation problem instead
            // of an exception.
            var question = (request.Question ?? string.Empty).Trim();
            if (question.Length == 0)
                return Results.ValidationProblem(new Dictionary<string, string[]> { ["question"] = new[] { "Type a question first." } });
            // Long questions are cut rather than rejected, so a 620-character question is sent as
            // its first 500 characters.
            if (question.Length > 500)
                question = question.Substring(0, 500);

            var client = Client(http);
            var answer = await client.AnswerAsync(question, http.User);
            return Results.Ok(new HelpAnswerDto(answer));
        })
        .WithName("HelpAsk");
    }

    /// <summary>
    /// The cast throws if something other than LocalHelpChatClient is registered under this key.
    /// </summary>
    private static LocalHelpChatClient Client(HttpContext http)
        => (LocalHelpChatClient)http.RequestServices.GetRequiredKeyedService<IChatClient>("best-help");
}
