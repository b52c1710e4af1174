// Stand-in for the GPU whisper library (namespace Whisper) that Taskmgr/GPUEngine.cs calls. There is no
// GPU here: a model runs through Whisper.net on the CPU with the parameters set (language, threads,
// offset_ms, duration_ms), and the one adapter listed is the processor.
using System.Runtime.InteropServices;
using Whisper.net;

namespace Whisper;

public enum eGpuModelFlags { None }

public enum eModelImplementation { GPU }

public enum eResultFlags { None, Tokens }

[Flags]
public enum eFullParamsFlags
{
    PrintRealtime = 1,
    PrintProgress = 2,
    PrintTimestamps = 4,
    PrintSpecial = 8,
    Translate = 16,
    SpeedupAudio = 32,
    NoContext = 64,
    SingleSegment = 128
}

public readonly record struct eLanguage(string code);

public record struct sTimeInterval(TimeSpan begin, TimeSpan end);

public record struct sSegment(string text, sTimeInterval time);

public record TranscribeResult(sSegment[] segments);

public struct Parameters
{
    public eFullParamsFlags flags;
    public int cpuThreads;
    public eLanguage language;
    public int offset_ms;
    public int duration_ms;
    public float thold_pt;
    public int max_len;

    public void setFlag(eFullParamsFlags flag, bool value)
    {
        flags = value ? flags | flag : flags & ~flag;
    }
}

public abstract class Callbacks
{
    protected internal virtual bool onEncoderBegin(Context sender) => true;

    protected internal virtual void onNewSegment(Context sender, int countNew)
    {
    }
}

public static class Library
{
    public static iModel loadModel(string path, eGpuModelFlags flags, string adapter, eModelImplementation impl)
    {
        // Flags, adapter and implementation are ignored in this stub, unlike the library, which
        // loads the model on the named graphics adapter.
        return new iModel(WhisperFactory.FromPath(path));
    }

    public static eLanguage? languageFromCode(string code)
    {
        return WhisperFactory.GetSupportedLanguages().Contains(code) ? new eLanguage(code) : null;
    }

    public static iMediaFoundation initMediaFoundation() => new();

    public static string[] listGraphicAdapters()
    {
        var cpu = File.Exists("/proc/cpuinfo") ? File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"))?.Split(':', 2)[1].Trim() : null;
        return [$"{cpu ?? RuntimeInformation.ProcessArchitecture.ToString()} ({Environment.ProcessorCount} threads)"];
    }
}

public static class LibraryV3
{
    public static iModel loadModel(string path, eGpuModelFlags flags, string adapter, eModelImplementation impl)
    {
        return Library.loadModel(path, flags, adapter, impl);
    }
}

public sealed class iModel(WhisperFactory factory) : IDisposable
{
    public Context createContext() => new(factory);

    public void Dispose() => factory.Dispose();
}

public sealed class iMediaFoundation : IDisposable
{
    /// <summary>
    /// The file's bytes are kept as they are and later read as WAV, unlike the library, which
    /// decodes media through Media Foundation.
    /// </summary>
    public iAudioBuffer loadAudioFile(string path) => new(File.ReadAllBytes(path));

    public void Dispose()
    {
    }
}

/// <summary>
/// A WAV file as read from disk.
/// </summary>
public sealed class iAudioBuffer(byte[] wave) : IDisposable
{
    internal byte[] Wave { get; } = wave;

    public void Dispose()
    {
    }
}

public sealed class Context(WhisperFactory factory)
{
    public Parameters parameters;
    private readonly List<sSegment> _segments = [];

    public void runFull(iAudioBuffer audio, Callbacks callbacks)
    {
        _segments.Clear();
        // Only language, threads, offset and duration reach the processor here; flags, thold_pt
        // and max_len are ignored, though the library applies them.
        var builder = factory.CreateBuilder()
            .WithLanguage(parameters.language.code)
            .WithThreads(parameters.cpuThreads)
            .WithOffset(TimeSpan.FromMilliseconds(parameters.offset_ms))
            .WithEncoderBeginHandler(_ => callbacks.onEncoderBegin(this))
            .WithSegmentEventHandler(segment =>
            {
                _segments.Add(new sSegment(segment.Text, new sTimeInterval(segment.Start, segment.End)));
                callbacks.onNewSegment(this, 1);
            });
        if (parameters.duration_ms > 0)
        {
            builder.WithDuration(TimeSpan.FromMilliseconds(parameters.duration_ms));
        }
        using var processor = builder.Build();
        processor.Process(new MemoryStream(audio.Wave));
    }

    public TranscribeResult results(eResultFlags flags) => new([.. _segments]);
}
