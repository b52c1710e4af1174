/*
 * End-to-end tests of the voice-separation plugin: each puts an executable named voice.exe under
 * plugin/voice of a model folder, runs or starts a task on the shared engine, and judges the
 * outcome from hub notices, files on disk and the task's final state. The real voice.exe from the
 * test output is used once; the others are short shell scripts that print fake progress lines on
 * standard error and record their arguments or process id beside themselves. Each test first sets
 * the server's paid flag so the paid-time check lets the task run.
 */
using Engine.Application.Model;
using SubtitleServer;
using Xunit;

namespace Engine.Tests;

[Collection("engine")]
public class PluginTests(EngineFixture engine)
{
    private ConfigModel PluginConfig(string modelDir, string voiceExe)
    {
        // The copy overwrites, so a folder can be reused; the model is linked, not copied, and
        // only when missing, so every folder uses the one model built by the fixture.
        var plugin = Directory.CreateDirectory(Path.Combine(modelDir, "plugin", "voice")).FullName;
        File.Copy(voiceExe, Path.Combine(plugin, "voice.exe"), true);
        var model = Path.Combine(modelDir, "ggml-tiny.bin");
        if (!File.Exists(model)) File.CreateSymbolicLink(model, Path.Combine(engine.ModelDir, "ggml-tiny.bin"));
        var config = engine.Config();
        config.ModelDir = modelDir;
        return config;
    }

    /// <summary>
    /// A config whose plugin is the given shell script, in a model folder of its own.
    /// </summary>
    private ConfigModel ScriptConfig(string name, string script)
    {
        var dir = Directory.CreateDirectory(Path.Combine(engine.Dir, name)).FullName;
        var voiceExe = Path.Combine(dir, name + ".sh");
        File.WriteAllText(voiceExe, "#!/bin/sh\n" + script);
        // The script must carry the user execute bit to be started as a program.
        File.SetUnixFileMode(voiceExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return PluginConfig(dir, voiceExe);
    }

    [Fact]
    public async Task The_plugin_separates_each_ten_minute_part_then_the_task_goes_on()
    {
        Server.IsPaid = true;
        // 610 s of tone is just over ten minutes, so the plugin's input is split into two parts,
        // which the asserts below look for.
        var task = await engine.NewTaskAsync(engine.Media("plugin.mp3", "sine=frequency=250:duration=610"), "en", "en");
        task.VoiceExtractType = VoiceExtractType.小模型;
        // Subtitles up to 605 s: the plugin still takes the whole media, whisper only the rest.
        task.InitSubtitles = [new() { OriginalText = "before", EndTime = TimeSpan.FromSeconds(605) }];
        // The real plugin from the test output goes into the fixture's own model folder.
        var config = PluginConfig(engine.ModelDir, Path.Combine(AppContext.BaseDirectory, "voice.exe"));
        await engine.RunAsync(config, task);

        var infos = engine.Notices("TaskInfo").Select(n => n.GetProperty("info").GetString()).ToList();
        Assert.Contains("Splitting the audio, part 2", infos);
        Assert.Contains(infos, i => i?.StartsWith("Separating the voice: 50%") == true);
        Assert.Contains(infos, i => i?.StartsWith("Separating the voice: 100%") == true);
        // The task's temp folder, named by its hash, must still exist after the run and hold
        // nothing.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(config.TempPath, task.Hash)));
        // The voice file must span the whole 610 s, not only the part after the initial subtitles.
        Assert.InRange(FFMpegCore.FFProbe.Analyse(task.GetVoicePath()).Duration.TotalSeconds, 609, 611);
        Assert.NotEmpty(engine.Notices("AddSubtitle"));
        Assert.Equal(TaskState.已完成, engine.LastInfo(task).State);
    }

    [Fact]
    public async Task A_plugin_run_that_never_reaches_100_percent_fails_the_task()
    {
        Server.IsPaid = true;
        // $0 is the copied voice.exe path, so the arguments land in voice.exe.args; one 50%
        // progress line goes to standard error, then the script exits without reaching 100%.
        var config = ScriptConfig("halfway", "echo \"$@\" > \"$0.args\"\necho ' 50%|#####     | 1.0/2.0 [00:01<00:01, 1.00seconds/s]' >&2\n");
        var task = await engine.NewTaskAsync(engine.Media("halfway.mp3", "sine=duration=3"), "en", "en");
        task.VoiceExtractType = VoiceExtractType.大模型;
        await engine.RunAsync(config, task);

        // Choosing the large model must reach the tool as these arguments.
        Assert.Contains("-n htdemucs --repo", File.ReadAllText(Path.Combine(config.ModelDir, "plugin", "voice", "voice.exe.args")));
        var last = engine.LastInfo(task);
        Assert.Equal(TaskState.失败, last.State);
        Assert.StartsWith("Voice separation failed. Error Id:", last.Info);
    }

    [Fact]
    public async Task Stop_while_the_plugin_runs_ends_the_tool_and_keeps_the_task_to_run_again()
    {
        Server.IsPaid = true;
        // The script records its process id, then prints 1% every 0.2 s forever, so only the
        // engine's stop can end it.
        var config = ScriptConfig("endless", "echo $$ > \"$0.pid\"\nwhile true; do echo ' 1%|          | 0.1/9.0 [00:01<01:30, 0.10seconds/s]' >&2; sleep 0.2; done\n");
        var task = await engine.NewTaskAsync(engine.Media("endless.mp3", "sine=duration=3"), "en", "en");
        task.VoiceExtractType = VoiceExtractType.小模型;
        Assert.Equal(1, await engine.StartAsync(config, task));
        await engine.WaitNoticeAsync("TaskInfo", n => n.GetProperty("info").GetString()?.StartsWith("Separating the voice: 1%") == true);

        // Stop is sent without awaiting, so the core's 2 to 0 notice can be waited for while the
        // request is still open; its answer is checked afterwards.
        var stop = engine.Client.PostAsync("api/task/stop", null);
        await engine.WaitNoticeAsync("TaskCoreState", n => EngineFixture.CoreState(n, 2, 0), 10);
        (await stop).EnsureSuccessStatusCode();
        // A stopped task stays 运行中, not 失败, so it can be run again.
        Assert.Equal(TaskState.运行中, engine.LastInfo(task).State);
        // The script's process must be gone: no /proc entry may remain for the recorded pid.
        Assert.False(Directory.Exists("/proc/" + File.ReadAllText(Path.Combine(config.ModelDir, "plugin", "voice", "voice.exe.pid")).Trim()));
    }
}
