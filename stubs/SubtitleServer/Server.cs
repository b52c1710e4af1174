// Stand-in for the remote account and translation server that src/ServerHttp.cs calls at
// ConfigModel.ServerBaseUrl; both routes answer RESTfulResult JSON.
// task-need-run@4 is the account's paid-time check: the account has no paid time, and only a test's
// own in-process call (IsPaid) changes that. translation-list "translates" each line by a plain rule.
using Furion.UnifyResult;
using Q.Subtitle.Common.Model;

namespace SubtitleServer;

public static class Server
{
    internal static bool IsPaid { get; set; }

    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.Create(args);
        app.MapPost("api/user/task-need-run@4", (TaskNeedRunRequest request) => Ok(new TaskNeedRun
        {
            IsNeedRun = IsPaid,
            Info = IsPaid ? null : "The account has no paid time left"
        }));
        app.MapPost("api/translation-v2/translation-list", (TranslationListRequest request) => Ok(new TranslationListResult
        {
            IsSuccess = true,
            IsGpt = request.IsGpt,
            ResultList = request.TextList.Select(text => Translate(text, request.To)).ToList()
        }));
        return app;
    }

    /// <summary>
    /// The line upper-cased, behind its target language: "hello" to fr gives "[fr] HELLO".
    /// </summary>
    internal static string Translate(string text, string to) => $"[{to}] {text.Trim().ToUpperInvariant()}";

    private static RESTfulResult<T> Ok<T>(T data) => new() { StatusCode = 200, Succeeded = true, Data = data };
}
