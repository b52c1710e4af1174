using Engine.Application.Model;
using Microsoft.AspNetCore.Builder;
using SubtitleServer;
using Xunit;

namespace Engine.Tests;

/// <summary>
/// The "engine" collection makes xUnit share one EngineFixture across these tests and run them one
/// at a time, which matters because several of them set the static Server.IsPaid flag.
/// </summary>
[Collection("engine")]
public class TaskTests(EngineFixture engine)
{
    /// <summary>
    /// Builds an input subtitle from times given in seconds. For example, Line(1.5, 3.2, "world")
    /// spans 00:00:01.500 to 00:00:03.200.
    /// </summary>
    private static SubtitleModel Line(double start, double end, string text) => new()
    {
        OriginalText = text,
        StartTime = TimeSpan.FromSeconds(start),
        EndTime = TimeSpan.FromSeconds(end)
    };

    [Fact]
    public async Task Extract_then_translate_writes_the_subtitle_files()
    {
        // Server.IsPaid is static and carries over between tests, so each test that depends on it
        // sets it first.
        Server.IsPaid = true;
        var task = await engine.NewTaskAsync(engine.Media("speech.mp3", "sine=frequency=300:duration=6"), "en", "fr");
        // Turning on every output kind lets the asserts below read the fr, en and all SRT files
        // and the en LRC file.
        task.IsSRT = task.IsLRC = task.IsOutputLanguage = task.IsOriginalLanguage = task.IsBilingualSubtitles = true;
        await engine.RunAsync(engine.Config(), task);

        var added = engine.Notices("AddSubtitle");
        Assert.NotEmpty(added);
        // Extraction is expected to leave a WAV under temp, named by the task hash.
        Assert.True(File.Exists(Path.Combine(engine.Dir, "temp", task.Hash + ".voice.wav")));
        Assert.Contains(engine.Notices("TaskInfo"), n => n.GetProperty("state").GetInt32() == (int)TaskState.等待翻译);
        Assert.Contains(engine.Notices("Subtitle"), n => n.GetProperty("result").GetString().StartsWith("[fr] "));
        Assert.Contains(engine.Notices("TranslationState"), n => n.GetProperty("completeCount").GetInt32() > 0);
        Assert.Equal(TaskState.已完成, engine.LastInfo(task).State);
        var srt = File.ReadAllText(Path.ChangeExtension(task.FilePath, "fr.srt"));
        // The expected text comes from the same Server.Translate helper, so this assert is not
        // tied to a literal translation.
        Assert.Contains(Server.Translate(added[0].GetProperty("originalText").GetString(), "fr"), srt);
        Assert.Contains(added[0].GetProperty("originalText").GetString().Trim(), File.ReadAllText(Path.ChangeExtension(task.FilePath, "en.srt")));
        Assert.Contains("-->", File.ReadAllText(Path.ChangeExtension(task.FilePath, "all.srt")));
        Assert.StartsWith("[00:00.", File.ReadAllText(Path.ChangeExtension(task.FilePath, "en.lrc")).TrimStart());
        // The endpoint is expected to still answer "Translating" after the run has finished.
        Assert.Equal("Translating", await engine.Client.GetStringAsync("api/task/get-translation-info"));
    }

    [Fact]
    public async Task Gpu_extraction_of_a_same_language_task_finishes_without_translation()
    {
        Server.IsPaid = true;
        // The source and target are both "en", so no Subtitle (translation) notices should appear.
        var task = await engine.NewTaskAsync(engine.Media("gpu.mp3", "sine=frequency=700:duration=5"), "en", "en");
        task.IsSRT = task.IsOutputLanguage = true;
        await engine.RunAsync(engine.Config(isGpu: true), task);

        var added = engine.Notices("AddSubtitle");
        Assert.NotEmpty(added);
        Assert.Empty(engine.Notices("Subtitle"));
        Assert.Equal(TaskState.已完成, engine.LastInfo(task).State);
        // With only IsOutputLanguage set, the file is written with a plain "srt" extension and no
        // language tag.
        Assert.Contains(added[0].GetProperty("result").GetString(), File.ReadAllText(Path.ChangeExtension(task.FilePath, "srt")));
    }

    [Fact]
    public async Task A_task_without_its_model_fails_in_the_configured_language()
    {
        var task = await engine.NewTaskAsync(engine.Media("nomodel.mp3", "sine=duration=3"), "en", "fr");
        // This names a model that does not exist. Setting config.Language to zh-CN makes the
        // failure text localized.
        task.ExtractAiModel = "missing";
        var config = engine.Config();
        config.Language = "zh-CN";
        await engine.RunAsync(config, task);

        var last = engine.LastInfo(task);
        Assert.Equal(TaskState.失败, last.State);
        // Only the prefix is checked, because the error id after it differs from run to run.
        Assert.StartsWith("未找到AI模型文件. Error Id:", last.Info);
    }

    [Fact]
    public async Task An_unpaid_account_fails_the_task_with_the_servers_answer()
    {
        Server.IsPaid = false;
        var task = await engine.NewTaskAsync(engine.Media("unpaid.mp3", "sine=duration=3"), "en", "fr");
        await engine.RunAsync(engine.Config(), task);

        var last = engine.LastInfo(task);
        Assert.Equal(TaskState.失败, last.State);
        Assert.StartsWith("The account has no paid time left. Error Id:", last.Info);
        // The task fails before extraction, so no subtitles are added.
        Assert.Empty(engine.Notices("AddSubtitle"));
    }

    [Fact]
    public async Task Subtitles_that_cover_the_media_skip_extraction_and_the_run_check()
    {
        // Even with an unpaid account the task completes, because the given subtitles are used and
        // extraction is skipped.
        Server.IsPaid = false;
        var task = await engine.NewTaskAsync(engine.Media("done.mp3", "sine=duration=4"), "en", "fr");
        task.InitSubtitles = [Line(0, 1.5, "hello"), Line(1.5, 3.2, "world")];
        task.IsSRT = task.IsOutputLanguage = true;
        await engine.RunAsync(engine.Config(), task);

        Assert.Empty(engine.Notices("AddSubtitle"));
        Assert.Equal(TaskState.已完成, engine.LastInfo(task).State);
        // Each block is an index, a time range with comma milliseconds, and the translated line.
        // Line endings are normalized so the comparison holds on any OS.
        Assert.Equal("1\n00:00:00,000 --> 00:00:01,500\n[fr] HELLO\n\n2\n00:00:01,500 --> 00:00:03,200\n[fr] WORLD\n\n",
            File.ReadAllText(Path.ChangeExtension(task.FilePath, "srt")).Replace("\r\n", "\n"));
    }

    [Fact]
    public async Task Partial_subtitles_resume_from_their_latest_end()
    {
        Server.IsPaid = true;
        var task = await engine.NewTaskAsync(engine.Media("partial.mp3", "sine=frequency=400:duration=10"), "en", "en");
        // The list is deliberately out of order. The resume point is the latest end, 5 s from
        // "later", not the 2 s of the last item, so every added subtitle must start at 5 s or
        // after.
        task.InitSubtitles = [Line(4, 5, "later"), Line(0, 2, "earlier")];
        await engine.RunAsync(engine.Config(), task);

        var added = engine.Notices("AddSubtitle");
        Assert.NotEmpty(added);
        Assert.All(added, n => Assert.True(TimeSpan.Parse(n.GetProperty("startTime").GetString()) >= TimeSpan.FromSeconds(5)));
        Assert.Equal(TaskState.已完成, engine.LastInfo(task).State);
    }

    [Fact]
    public async Task Stop_cancels_the_run_and_a_later_start_runs_again()
    {
        Server.IsPaid = true;
        // The 400-second media keeps extraction running long enough for the stop to land mid-run.
        var task = await engine.NewTaskAsync(engine.Media("long.mp3", "sine=frequency=500:duration=400"), "en", "en");
        Assert.Equal(1, await engine.StartAsync(engine.Config(), task));
        // This waits for the first subtitle, so the stop hits while extraction is in progress.
        await engine.WaitNoticeAsync("AddSubtitle", _ => true);

        (await engine.Client.PostAsync("api/task/stop", null)).EnsureSuccessStatusCode();
        // A TaskCoreState notice matching (1, 2) must already exist when the stop call returns.
        // One matching (2, 0) must then arrive within the wait limit.
        Assert.Contains(engine.Notices("TaskCoreState"), n => EngineFixture.CoreState(n, 1, 2));
        await engine.WaitNoticeAsync("TaskCoreState", n => EngineFixture.CoreState(n, 2, 0), 5);
        // The task's last reported state stays 运行中 after the stop.
        Assert.Equal(TaskState.运行中, engine.LastInfo(task).State);

        var next = await engine.NewTaskAsync(engine.Media("after.mp3", "sine=duration=3"), "en", "en");
        // A new run after the stop still completes.
        await engine.RunAsync(engine.Config(), next);
        Assert.Equal(TaskState.已完成, engine.LastInfo(next).State);
    }

    [Fact]
    public async Task A_translation_answer_short_of_lines_fails_only_the_lines_it_lacks()
    {
        // Port 0 lets the OS pick a free port for this stand-alone translation server.
        await using var server = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        // Every request gets one result, whatever number of lines was sent.
        server.MapPost("api/translation-v2/translation-list", () => new { StatusCode = 200, Succeeded = true, Data = new { IsSuccess = true, ResultList = new[] { "[fr] ONE" } } });
        await server.StartAsync();
        var task = await engine.NewTaskAsync(engine.Media("short.mp3", "sine=duration=4"), "en", "fr");
        task.InitSubtitles = [Line(0, 1.5, "one"), Line(1.5, 3.2, "two")];
        var config = engine.Config();
        // The trailing slash lets relative API paths append to the base URL.
        config.ServerBaseUrl = server.Urls.First() + "/";
        await engine.RunAsync(config, task);

        Assert.Contains(engine.Notices("Subtitle"), n => n.GetProperty("result").GetString() == "[fr] ONE");
        // The second line, which has no answer, is marked 翻译出错. The task still ends as 已完成 and
        // reports the missing count.
        Assert.Contains(engine.Notices("Subtitle"), n => n.GetProperty("state").GetInt32() == (int)SubtitleState.翻译出错);
        var last = engine.LastInfo(task);
        Assert.Equal(TaskState.已完成, last.State);
        Assert.Equal("1 lines could not be translated", last.Info);
    }
}
