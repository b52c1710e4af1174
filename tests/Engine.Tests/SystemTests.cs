/*
 * Checks the engine's HTTP API and hub from outside through the shared fixture, using its client,
 * its temp folder and media made with ffmpeg where a test needs some. Answers are checked by
 * value: exact JSON fields, file text after line endings are normalized, raw bytes, or the text of
 * a notice relayed between two hub connections.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Engine.Application.Model;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace Engine.Tests;

[Collection("engine")]
public class SystemTests(EngineFixture engine)
{
    [Fact]
    public async Task Media_info_describes_the_file_and_refuses_missing_or_silent_media()
    {
        var path = engine.Media("info.wav", "sine=duration=5");
        var info = await engine.MediaInfoAsync<JsonElement>(path);
        // A plain MD5 of all bytes is expected, which is what the quick MD5 gives for a file this
        // far below 3 MiB.
        Assert.Equal(Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(path))), info.GetProperty("hash").GetString());
        // 50 ms either side allows for the container rounding the 5 s tone.
        Assert.InRange(info.GetProperty("durationMs").GetDouble(), 4950, 5050);
        Assert.Equal(new FileInfo(path).Length, info.GetProperty("fileSize").GetInt64());
        Assert.Equal("info.wav", info.GetProperty("fileName").GetString());
        // Two calls on one file must give different task GUIDs, so each answer describes a new
        // task.
        Assert.NotEqual(info.GetProperty("taskGuid").GetString(), (await engine.MediaInfoAsync<JsonElement>(path)).GetProperty("taskGuid").GetString());

        // A missing file is answered with a failure envelope whose text names the path.
        var missing = await engine.MediaInfoAsync<JsonElement>("/nowhere/a.mp3");
        Assert.False(missing.GetProperty("succeeded").GetBoolean());
        Assert.Equal("File not found: /nowhere/a.mp3", missing.GetProperty("errors").GetString());

        // A video with no audio track must be refused with the English message.
        var silent = await engine.MediaInfoAsync<JsonElement>(engine.Media("silent.mp4", "testsrc=duration=3:size=64x48"));
        Assert.Equal("Cannot read the media info: the file has no audio or is shorter than 1 second", silent.GetProperty("errors").GetString());
    }

    [Fact]
    public async Task Quick_md5_matches_equal_files_and_tells_changed_ones_apart()
    {
        // Each call writes the bytes to a new file and asks the engine for its quick MD5; the raw
        // answer text is compared, not parsed.
        async Task<string> Md5(byte[] content)
        {
            var path = Path.Combine(engine.Dir, Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(path, content);
            var response = await engine.Client.PostAsync("api/system/quick-file-md5?path=" + Uri.EscapeDataString(path), null);
            return await response.Content.ReadAsStringAsync();
        }
        var small = new byte[1000];
        // 5 MiB is over the 3 MiB limit, so only the three samples and the length are hashed.
        var large = new byte[5 * 1024 * 1024];
        // [.. small] copies the array, so equal content in a separate file must give the same
        // hash.
        Assert.Equal(await Md5(small), await Md5([.. small]));
        var smallMd5 = await Md5(small);
        // 1000 bytes are hashed in full, so any changed byte changes the hash.
        small[500] = 1;
        Assert.NotEqual(smallMd5, await Md5(small));
        var largeMd5 = await Md5(large);
        Assert.Equal(largeMd5, await Md5([.. large]));
        // The last byte lies in the tail sample (4 MiB to 5 MiB), so changing it must change the
        // hash; a byte between the samples would not.
        large[^1] = 1;
        Assert.NotEqual(largeMd5, await Md5(large));
    }

    [Fact]
    public async Task Save_subtitle_writes_srt_and_lrc_under_the_asked_name()
    {
        // The two cues cover milliseconds (1.5 s) and minutes (65 s) in the written times.
        var task = new TaskModel
        {
            FileName = "media.mp4",
            SourceLanguage = "en",
            ToLanguage = "fr",
            IsSRT = true,
            IsLRC = true,
            IsOutputLanguage = true,
            InitSubtitles =
            [
                new() { OriginalText = "hello", Result = "bonjour", StartTime = TimeSpan.FromSeconds(1.5), EndTime = TimeSpan.FromSeconds(3) },
                new() { OriginalText = "world", Result = "monde", StartTime = TimeSpan.FromSeconds(65), EndTime = TimeSpan.FromSeconds(67.25) }
            ]
        };
        var dir = Directory.CreateDirectory(Path.Combine(engine.Dir, "saved")).FullName;
        async Task Save()
        {
            var response = await engine.Client.PostAsJsonAsync("api/system/save-subtitle", new SaveSubtitleRequest { Task = task, SavePath = dir, FileName = "chosen" });
            Assert.True(await response.Content.ReadFromJsonAsync<bool>());
        }

        await Save();
        // SRT numbers cues from 1 and writes hh:mm:ss,mmm; with these flags only the translated
        // text appears, so 67.25 s becomes 00:01:07,250 over monde.
        Assert.Equal("1\n00:00:01,500 --> 00:00:03,000\nbonjour\n\n2\n00:01:05,000 --> 00:01:07,250\nmonde\n\n",
            File.ReadAllText(Path.Combine(dir, "chosen.srt")).Replace("\r\n", "\n"));
        // LRC writes [mm:ss.xx]: 65 s gives [01:05.00] and 1.5 s gives [00:01.50]; the file begins
        // with an empty line.
        Assert.Equal("\n[00:01.50] bonjour\n[01:05.00] monde\n", File.ReadAllText(Path.Combine(dir, "chosen.lrc")).Replace("\r\n", "\n"));

        // Once bilingual output is on, the same save must also produce a .fr.srt with the
        // translation and .all files with both texts.
        task.IsBilingualSubtitles = true;
        await Save();
        Assert.Contains("bonjour", File.ReadAllText(Path.Combine(dir, "chosen.fr.srt")));
        Assert.Contains("00:00:01,500 --> 00:00:03,000\nhello\nbonjour\n", File.ReadAllText(Path.Combine(dir, "chosen.all.srt")).Replace("\r\n", "\n"));
        // In LRC both texts share one timestamp, joined by the two characters backslash and n
        // rather than a line break.
        Assert.Contains("[00:01.50] hello\\nbonjour", File.ReadAllText(Path.Combine(dir, "chosen.all.lrc")));
    }

    [Fact]
    public async Task Video_preview_answers_a_range_with_its_bytes()
    {
        var path = engine.Media("preview.mp4", "testsrc=duration=2:size=64x48");
        var request = new HttpRequestMessage(HttpMethod.Get, "api/system/get-video?localAddress=" + Uri.EscapeDataString(path));
        // Range 10-29 is inclusive, so 20 bytes, equal to the slice [10..30], must come back with
        // status 206.
        request.Headers.Range = new(10, 29);
        var response = await engine.Client.SendAsync(request);
        Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
        Assert.Equal(File.ReadAllBytes(path)[10..30], await response.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task Texts_follow_the_requests_language()
    {
        async Task<string> Get(string route, string language)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, route);
            request.Headers.AcceptLanguage.ParseAdd(language);
            return await (await engine.Client.SendAsync(request)).Content.ReadAsStringAsync();
        }
        // get-lang answers the request's language named in that language: English for en, 简体中文 for
        // zh-CN.
        Assert.Equal("English", await Get("api/system/get-lang", "en"));
        Assert.Equal("简体中文", await Get("api/system/get-lang", "zh-CN"));
        Assert.Equal("English", await Get("api/system/get-description", "en"));
    }

    [Fact]
    public async Task Work_and_test_answer_the_base_directory()
    {
        // Both routes must answer the app's base directory as plain text; test is reached by POST.
        Assert.Equal(AppContext.BaseDirectory, await engine.Client.GetStringAsync("api/system/get-work"));
        Assert.Equal(AppContext.BaseDirectory, await (await engine.Client.PostAsync("api/system/test", null)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Gpu_list_names_the_one_adapter()
    {
        var list = await engine.Client.GetFromJsonAsync<List<string>>("api/system/get-gpu-list");
        // Exactly one non-blank adapter name must come back.
        Assert.False(string.IsNullOrWhiteSpace(Assert.Single(list)));
    }

    [Fact]
    public async Task A_notice_sent_by_one_client_reaches_the_others()
    {
        // A second hub connection sends the notice and is disposed at the end of the test; the
        // fixture's own client must receive it.
        await using var sender = await engine.ConnectAsync();
        await sender.InvokeAsync("NoticeAsync", new { Event = "Log", Data = "from another client" });
        // The notice's data arrives as a JSON string, so its kind is checked before its value is
        // read.
        var notice = await engine.WaitNoticeAsync("Log", n => n.ValueKind == JsonValueKind.String && n.GetString() == "from another client", 10);
        Assert.Equal("from another client", notice.GetString());
    }
}
