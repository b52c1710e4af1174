/*
 * Transcribes audio files on the GPU through the Whisper library and hands each recognized segment
 * to a caller's handler. The constructor loads the model, one context and the first file.
 * ChangeFile swaps in another file, language, handler and cancel token while keeping the loaded
 * model, and Start transcribes a time window. Transcribe is the callback that checks cancellation
 * and forwards new segments.
 */
using System;
using System.Threading;
using Whisper;

namespace Engine.Application.Taskmgr;

public class GPUEngine : IDisposable
{
    private Transcribe _transcribeCallback;
    private iModel _model;
    private Context _context;
    private iMediaFoundation _imf;

    iAudioBuffer _audioBuffer;

    public GPUEngine(string language, int cpuThreads, string file, string modelPath, Action<sSegment> onSegment, CancellationToken cancelToken, string gpuName)
    {
        if (modelPath.Contains("v3"))
        {
            _model = LibraryV3.loadModel(modelPath, eGpuModelFlags.None, gpuName, eModelImplementation.GPU);
        }
        else
        {
            _model = Library.loadModel(modelPath, eGpuModelFlags.None, gpuName, eModelImplementation.GPU);
        }
        _transcribeCallback = new Transcribe(onSegment, cancelToken);
        _context = _model.createContext();
        // Defaults are applied first, so the cpuThreads value set right after overrides the
        // default of 4.
        SetDefaultParameters(ref _context.parameters);
        _context.parameters.cpuThreads = cpuThreads;
        _context.parameters.language = Library.languageFromCode(language).Value;
        _imf = Library.initMediaFoundation();
        _audioBuffer = _imf.loadAudioFile(file);
    }

    public void ChangeFile(string language, string file, Action<sSegment> onSegment, CancellationToken cancelToken)
    {
        // The previous audio buffer is disposed before the next is loaded, and a fresh Transcribe
        // binds the new handler and token for the next Start.
        _audioBuffer?.Dispose();
        _audioBuffer = _imf.loadAudioFile(file);
        _context.parameters.language = Library.languageFromCode(language).Value;
        _transcribeCallback = new Transcribe(onSegment, cancelToken);
    }
    public void Start(TimeSpan start,TimeSpan duration)
    {
        // Both window values are in milliseconds; for example, a start of 00:01:30 and a duration
        // of 00:00:45 give offset_ms 90000 and duration_ms 45000.
        _context.parameters.offset_ms=(int)start.TotalMilliseconds;
        _context.parameters.duration_ms=(int)duration.TotalMilliseconds;
        _context.runFull(_audioBuffer, _transcribeCallback);
    }

    public void SetDefaultParameters(ref Parameters p)
    {
        p.setFlag(eFullParamsFlags.PrintRealtime, true);
        p.setFlag(eFullParamsFlags.PrintProgress, false);
        p.setFlag(eFullParamsFlags.PrintTimestamps, false);
        p.setFlag(eFullParamsFlags.PrintSpecial, false);
        p.setFlag(eFullParamsFlags.Translate, false);
        p.setFlag(eFullParamsFlags.SpeedupAudio, false);
        p.setFlag(eFullParamsFlags.NoContext, true);
        p.cpuThreads = 4;
        p.setFlag(eFullParamsFlags.SingleSegment, false);
        p.thold_pt = 0.01f;
        p.max_len = 512;
    }
    public void Dispose()
    {
        // Released in the reverse of creation order: audio buffer, then media foundation, then
        // model.
        _audioBuffer?.Dispose();
        _imf?.Dispose();
        _model?.Dispose();
    }
}

internal sealed class Transcribe : Callbacks
{
    private Action<sSegment> OnSegment;
    private CancellationToken CancelToken;
    public Transcribe(Action<sSegment> onSegment, CancellationToken cancelToken)
    {
        OnSegment = onSegment;
        CancelToken = cancelToken;
    }

    public static string printTime(TimeSpan ts)
    {
        return ts.ToString(@"hh\:mm\:ss\.fff");
    }
    public static string printTimeWithComma(TimeSpan ts)
    {
        return ts.ToString(@"hh\:mm\:ss\,fff");
    }

    protected override bool onEncoderBegin(Context sender)
    {
        // Returning false stops the run before the next encoder pass, which is how cancelling the
        // token ends Start early.
        if (CancelToken.IsCancellationRequested) return false;
        return base.onEncoderBegin(sender);
    }

    protected override void onNewSegment(Context sender, int countNew)
    {
        var results = sender.results(eResultFlags.Tokens);
        // results holds every segment so far, with the new ones at the end; with 12 segments and
        // countNew 2, indices 10 and 11 are forwarded.
        for (var i = results.segments.Length - countNew; i < results.segments.Length; i++)
        {
            var seg = results.segments[i];
            OnSegment?.Invoke(seg);
        }
    }
}
