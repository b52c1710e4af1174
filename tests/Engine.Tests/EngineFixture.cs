/*
 * Tests get the running engine through this fixture, whose config points ServerBaseUrl at the
 * server started beside it, plus helpers to call the API and to read hub notices. InitializeAsync
 * builds the model with a Python script, starts both hosts on free ports and connects one hub
 * client whose Notice messages all go into a locked list. Tests make media with ffmpeg and start
 * tasks through StartAsync, which empties that list first. They then poll it with WaitNoticeAsync
 * or read it with Notices and LastInfo.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Engine.Application.Model;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace Engine.Tests;

/// <summary>
/// One engine for the whole run (TaskCore is static), on Kestrel, with the stand-in server beside it,
/// a hub client that keeps every notice, a tiny whisper model and media made with ffmpeg.
/// </summary>
public class EngineFixture : IAsyncLifetime
{
    private readonly WebApplicationFactory<Program> _factory = new();
    private WebApplication _server;
    private readonly List<JsonElement> _notices = [];
    public HttpClient Client { get; private set; }
    public HubConnection Hub { get; private set; }
    public string Dir { get; } = Directory.CreateTempSubdirectory("engine-tests").FullName;
    public string ModelDir => Path.Combine(Dir, "models");
    public string ServerUrl { get; private set; }

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(ModelDir);
        // A non-zero exit of the script fails the fixture's start through Run's assert, so no test
        // runs without the model.
        Run("python3", Path.Combine(AppContext.BaseDirectory, "tiny-whisper-model.py"), Path.Combine(ModelDir, "ggml-tiny.bin"));
        // Port 0 lets the OS choose a free port; the real address is read back from Urls after the
        // server starts.
        _server = SubtitleServer.Server.Create(["--urls", "http://127.0.0.1:0"]);
        await _server.StartAsync();
        ServerUrl = _server.Urls.First() + "/";
        // Kestrel gives a real socket, which the SignalR client below needs because it connects by
        // URL rather than through an in-memory handler.
        _factory.UseKestrel(0);
        _factory.StartServer();
        Client = _factory.CreateClient();
        Hub = await ConnectAsync();
        // The handler is registered after the connection starts, so earlier notices are not kept;
        // the lock is needed because SignalR calls the handler on other threads than the tests'
        // reads.
        Hub.On<JsonElement>("Notice", n => { lock (_notices) _notices.Add(n); });
    }

    public async Task<HubConnection> ConnectAsync()
    {
        // Each call opens a new connection to the engine's hub; the caller owns and disposes it.
        var hub = new HubConnectionBuilder().WithUrl(new Uri(Client.BaseAddress, "engine/message")).Build();
        await hub.StartAsync();
        return hub;
    }

    public async Task DisposeAsync()
    {
        // The hub client closes first, while the engine it talks to is still up; the temp folder
        // is removed last, recursively.
        await Hub.DisposeAsync();
        await _factory.DisposeAsync();
        await _server.DisposeAsync();
        Directory.Delete(Dir, true);
    }

    public static void Run(string file, params string[] args)
    {
        // Standard error is read to the end before WaitForExit so a full pipe cannot block the
        // child; the text becomes the assert's message on a non-zero exit.
        using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardError = true });
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
    }

    /// <summary>
    /// A media file made by ffmpeg from a lavfi source, e.g. "sine=duration=5".
    /// </summary>
    public string Media(string name, string source)
    {
        var path = Path.Combine(Dir, name);
        // -y overwrites an existing file, so reusing a name remakes the media; the extension of
        // the name picks the container.
        Run("ffmpeg", "-v", "error", "-y", "-f", "lavfi", "-i", source, path);
        return path;
    }

    public List<JsonElement> Notices(string kind)
    {
        // Notices are filtered by their event property and only their data part is returned; a
        // notice lacking either property throws.
        lock (_notices) return _notices.Where(n => n.GetProperty("event").GetString() == kind).Select(n => n.GetProperty("data")).ToList();
    }

    public async Task<JsonElement> WaitNoticeAsync(string kind, Func<JsonElement, bool> match, int seconds = 120)
    {
        // Polls every 100 ms and returns the first match in arrival order, which may have arrived
        // before the wait began; after the given seconds it throws TimeoutException.
        for (var sw = Stopwatch.StartNew(); sw.Elapsed.TotalSeconds < seconds; await Task.Delay(100))
        {
            var found = Notices(kind).Where(match).ToList();
            if (found.Count > 0) return found[0];
        }
        throw new TimeoutException($"no {kind} notice came");
    }

    public static bool CoreState(JsonElement data, int oldState, int newState)
    {
        // Both states must match, so a change from 1 to 0 fails a check for 2 to 0.
        return data.GetProperty("oldState").GetInt32() == oldState && data.GetProperty("newState").GetInt32() == newState;
    }

    /// <summary>
    /// get-media-info of a file, its errors in English.
    /// </summary>
    public async Task<T> MediaInfoAsync<T>(string path)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "api/task/get-media-info")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["filePath"] = path })
        };
        request.Headers.AcceptLanguage.ParseAdd("en");
        var response = await Client.SendAsync(request);
        // A failure envelope is read as T too, so callers ask for JsonElement to inspect succeeded
        // and errors.
        return await response.Content.ReadFromJsonAsync<T>();
    }

    public async Task<TaskModel> NewTaskAsync(string path, string from, string to)
    {
        var info = await MediaInfoAsync<TaskModel>(path);
        info.FilePath = path;
        info.SourceLanguage = from;
        info.ToLanguage = to;
        info.ExtractAiModel = "tiny";
        return info;
    }

    public ConfigModel Config(bool isGpu = false) => new()
    {
        ModelDir = ModelDir,
        TempPath = Path.Combine(Dir, "temp"),
        ServerBaseUrl = ServerUrl,
        Language = "en",
        ThreadCount = 2,
        IsGpu = isGpu,
        GpuName = "cpu"
    };

    /// <summary>
    /// Forgets the notices so far and starts the tasks; answers the core's state.
    /// </summary>
    public async Task<int> StartAsync(ConfigModel config, params TaskModel[] tasks)
    {
        // Clearing first keeps notices from an earlier test from matching this run's waits.
        lock (_notices) _notices.Clear();
        var response = await Client.PostAsJsonAsync("api/task/start", new TaskCoreStartRequest { List = [.. tasks], Config = config });
        return await response.Content.ReadFromJsonAsync<int>();
    }

    /// <summary>
    /// Starts the tasks and waits until the core has gone back to idle (停止中 to 未运行).
    /// </summary>
    public async Task RunAsync(ConfigModel config, params TaskModel[] tasks)
    {
        // A start that does not answer 1 fails the test at once instead of waiting out the
        // timeout.
        Assert.Equal(1, await StartAsync(config, tasks));
        await WaitNoticeAsync("TaskCoreState", n => CoreState(n, 2, 0), 300);
    }

    /// <summary>
    /// The task as its last TaskInfo notice left it.
    /// </summary>
    public TaskModel LastInfo(TaskModel task)
    {
        // Each notice is read with the web JSON options (camelCase names, case-insensitive); Last
        // throws when the task has sent no TaskInfo.
        return Notices("TaskInfo").Select(n => n.Deserialize<TaskModel>(JsonSerializerOptions.Web)).Last(t => t.TaskGuid == task.TaskGuid);
    }
}

/// <summary>
/// Test classes marked with the engine collection share this one fixture instance and, being one
/// collection, do not run in parallel with each other.
/// </summary>
[CollectionDefinition("engine")]
public class EngineCollection : ICollectionFixture<EngineFixture>
{
}
