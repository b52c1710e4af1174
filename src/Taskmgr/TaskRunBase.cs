/*
 * Drives one subtitle-extraction task to the TaskState.等待翻译 state. StartAsync checks the model
 * file, skips work if saved subtitles already reach the end, and asks the server whether the task
 * should run. It then builds a 16 kHz PCM voice file, either directly with FFmpeg or through the
 * voice plugin over 10-minute chunks. InitTimeInfo and CalcTimeInfo split the remaining media time
 * into windows that a subclass's StartExtractSubtitleAsync feeds to Whisper. Subclasses move
 * _extractOffset to each segment end, so the next CalcTimeInfo call resumes there. Cancellation
 * via TaskCore.CancelToken is checked between steps and surfaces as TaskCanceledException.
 */
using Engine.Application.EngineMessageHub;
using Engine.Application.Model;
using Furion;
using Furion.FriendlyException;
using Furion.Localization;
using Furion.Logging;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Q.Subtitle.Common;
using Q.Subtitle.Common.Model;
using System.Diagnostics;

namespace Engine.Application.Taskmgr
{
    /// <summary>
    /// 任务运行基类
    /// </summary>
    public abstract class TaskRunBase
    {
        protected TaskModel _task;
        protected bool _IsExtractComplete = false;
        protected Stopwatch _taskSw; //任务整体用时统计
        /// <summary>
        /// Remaining media time after the current window; CalcTimeInfo recomputes it and clamps it
        /// at zero, and both subclasses loop until it runs out.
        /// </summary>
        protected TimeSpan _extractUnfinishedTime;//使用进度计算未完成时长
        /// <summary>
        /// 模型完整路径
        /// </summary>
        protected string ModelPath => Path.Combine(TaskCore.Config.ModelDir, "ggml-" + _task.ExtractAiModel + ".bin");
        /// <summary>
        /// Start of the next extraction window: set from saved subtitles in InitTimeInfo, advanced
        /// by CalcTimeInfo, and overwritten with each segment end by the subclasses.
        /// </summary>
        protected TimeSpan _extractOffset = TimeSpan.Zero;
        public TaskRunBase(TaskModel task)
        {
            _task = task;
        }

        public virtual async Task StartAsync()
        {
            // Checked first because both runners load the model from ModelPath, which is ModelDir
            // plus ggml-<ExtractAiModel>.bin.
            if (!File.Exists(ModelPath))
            {
                throw new TaskException(ErrorCodes.TaskCore_AiModel_404);
            }

            //如果已存在，并且进度正确，则直接完成此任务，并等待翻译

            var lastSubtitle = _task.Subtitles.LastOrDefault();

            if (lastSubtitle is not null)
            {
                // A saved result within one second of the end counts as complete. With Duration
                // 600 s and a last subtitle ending at 599.2 s, 600.2 >= 600, so the task goes
                // straight to 等待翻译. Only the last list item is checked here, not the latest
                // EndTime.
                if (lastSubtitle.EndTime.TotalSeconds + 1 >= _task.Duration.TotalSeconds)
                {
                    _task.State = TaskState.等待翻译;
                    await MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, _task);
                    return;
                }
            }

            // The stopwatch starts only for tasks that actually run; its elapsed time is sent with
            // the completion message.
            _taskSw = Stopwatch.StartNew();
            _task.State = TaskState.运行中;
            await MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, _task);

            try
            {
                // Sends hash, file name, whole-second duration and GUID to the server; a negative
                // answer aborts with the server's info text.
                var checkResult = await ServerHttp.TaskNeedRun(new TaskNeedRunRequest()
                {
                    Duration = (long)_task.Duration.TotalSeconds,
                    Hash = _task.Hash,
                    Name = _task.FileName,
                    TaskGuid = _task.TaskGuid
                });
                if (!checkResult.IsNeedRun)
                {
                    throw new TaskException(checkResult.Info, true);
                }
            }
            catch (TaskException)
            {
                // A TaskException from the check passes through unchanged; any other failure, such
                // as a network error, becomes Network_RequestFail.
                throw;
            }
            catch (Exception ex)
            {
                throw new TaskException(ErrorCodes.Network_RequestFail, true, ex);
            }


            // Without voice separation the audio is extracted directly. Any other VoiceExtractType
            // uses the plugin, where unexpected errors become a merge error but TaskException and
            // TaskCanceledException pass through.
            if (_task.VoiceExtractType == VoiceExtractType.不使用)
            {

                await StartExtractVoice();
            }
            else
            {
                try
                {
                    await StartExtractVoiceByPlugIn();
                }
                catch (Exception ex) when (ex is not TaskException && ex is not TaskCanceledException)
                {
                    throw new TaskException(L.Text["TaskInfo_Voic_ErrorMerge"], true, ex);
                }
            }

            if (TaskCore.CancelToken.IsCancellationRequested)
            {
                throw new TaskCanceledException();
            }

            // Window state and progress are initialized only after the voice file exists and
            // before the subclass loop, which depends on _extractOffset and
            // _extractUnfinishedTime.
            await MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, _task, "TaskInfo_ExtractSubtitle");

            //初始化时间数据
            InitTimeInfo();
            if (TaskCore.CancelToken.IsCancellationRequested)
            {
                throw new TaskCanceledException();
            }

            await StartExtractSubtitleAsync();
            if (TaskCore.CancelToken.IsCancellationRequested)
            {
                throw new TaskCanceledException();
            }
            _taskSw.Stop();
            _task.State = TaskState.等待翻译;
            await MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, _task, "TaskInfo_ExtractSubtitleComplete", _taskSw.Elapsed);
        }
        /// <summary>
        /// 获取最大任务范围
        /// </summary>
        protected TimeSpan ExtractMaxDuration
        {
            get
            {
                // Enhanced tasks use 1-minute windows and others use 3-minute windows;
                // CalcTimeInfo never hands out a longer one.
                return _task.IsEnhance ? new TimeSpan(0, 1, 0) : new TimeSpan(0, 3, 0);
            }
        }
        /// <summary>
        /// 获取起始时间位置
        /// </summary>
        protected void InitTimeInfo()
        {

            if (_task.Subtitles.Count > 0)
            {
                // Resumes after the latest EndTime among saved subtitles, whatever their list
                // order; with none, the offset stays zero.
                _extractOffset = _task.Subtitles.OrderByDescending(i => i.EndTime).FirstOrDefault().EndTime;
            }
            // For example, Duration 10 min with saved subtitles ending at 2:30 gives 7:30
            // unfinished and progress 25.
            _extractUnfinishedTime = _task.Duration - _extractOffset;
            //初始化进度条
            _task.Progress = (int)(_extractOffset.TotalSeconds / _task.Duration.TotalSeconds * 100);
        }
        /// <summary>
        /// 计算本次任务范围偏移和范围长度
        /// </summary>
        protected (TimeSpan start, TimeSpan duration) CalcTimeInfo()
        {

            // Each call hands out the next window and moves _extractOffset to its end. With
            // Duration 7:30 and 3-minute windows from zero, calls give (0:00, 3:00), (3:00, 3:00),
            // then (6:00, 1:30) with unfinished 0. If a subclass resets the offset to a segment
            // end of 2:55, the next window is (2:55, 3:00) and unfinished becomes 1:35.
            TimeSpan start = _extractOffset;
            TimeSpan dtTime = ExtractMaxDuration;
            if (_extractUnfinishedTime < dtTime)
            {
                dtTime = _extractUnfinishedTime;
            }
            //提取未完成时长 = 视频真实时长-（已提取时长 +本次提取时长）
            _extractUnfinishedTime = _task.Duration - start - dtTime;
            // When start was moved by a segment end, the window can overrun the media; it is then
            // shortened to end exactly at Duration.
            if (_extractUnfinishedTime < TimeSpan.Zero)
            {
                _extractUnfinishedTime = TimeSpan.Zero;
                dtTime = _task.Duration - start;
            }

            _extractOffset = (start + dtTime);

            // A start past the end, or a window under 2 s, returns (0, 0) and zeroes the remaining
            // time. Both subclasses treat (0, 0) as the signal to stop.
            if (start > _task.Duration || dtTime.TotalSeconds < 2)
            {
                _extractUnfinishedTime = TimeSpan.Zero;
                return (TimeSpan.Zero, TimeSpan.Zero);
            }

            return (start, dtTime);
        }
        /// <summary>
        /// 开始提取字幕（实现类编写）
        /// </summary>
        protected abstract Task StartExtractSubtitleAsync();

        /// <summary>
        /// 提取音频文件
        /// </summary>
        protected virtual async Task StartExtractVoice()
        {
            _task.State = TaskState.运行中;
            await MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, _task, "TaskInfo_ExtractAudio");
            try
            {
                // An existing voice file is reused if its probed length is within 1 s of the task
                // duration. Probe errors are swallowed, so the file is simply rebuilt.
                if (File.Exists(_task.GetVoicePath()))
                {
                    var currInfo = FFMpegCore.FFProbe.Analyse(_task.GetVoicePath());

                    if (Math.Abs(currInfo.Duration.TotalSeconds - _task.Duration.TotalSeconds) < 1)
                    {
                        return;
                    }
                }
            }
            catch (Exception) { }
            try
            {
                if (!Directory.Exists(TaskCore.Config.TempPath))
                {
                    Directory.CreateDirectory(TaskCore.Config.TempPath);
                }
                // Writes a 16 kHz pcm_s16le audio-only file to GetVoicePath, overwriting any
                // previous one, and blocks until FFmpeg finishes.
                FFMpegCore.FFMpegArguments
                .FromFileInput(_task.FilePath)
                .OutputToFile(_task.GetVoicePath(), true, options => options
                .DisableChannel(FFMpegCore.Enums.Channel.Video)
                .WithAudioSamplingRate(16000)
                .CopyChannel(FFMpegCore.Enums.Channel.Audio)
                .WithAudioCodec("pcm_s16le"))
                .ProcessSynchronously();
            }
            catch (Exception ex)
            {
                Log.Error("TaskInfo_ExtractAudioError", ex);
                throw new TaskException(L.Text["TaskInfo_ExtractAudioError"], true, ex);
            }
        }
        /// <summary>
        /// 使用插件提取音频文件
        /// </summary>
        async Task StartExtractVoiceByPlugIn()
        {
            //目录
            var outPath = Path.Combine(TaskCore.Config.TempPath, _task.Hash);
            if (!Directory.Exists(outPath))
            {
                Directory.CreateDirectory(outPath);
            }
            int index = 0;
            List<string> filePath = new List<string>();
            //开始分割文件为多个 10分钟
            while (true)
            {
                // Cancellation is checked before each chunk, so a cancel stops splitting between
                // FFmpeg runs.
                if (TaskCore.CancelToken.IsCancellationRequested)
                {
                    throw new TaskCanceledException();
                }
                await MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, _task, "TaskInfo_Voice_SplitFile", new object[] { index + 1 });

                string outPathFile = Path.Combine(outPath, $"split{index}.wav");
                int split = 10;
                // Chunk n covers n*10 to (n+1)*10 minutes, so a 25-minute file yields split0 to
                // split2. The loop ends once a chunk end reaches Duration, which means at least
                // one chunk is always made.
                var start = TimeSpan.FromMinutes(split * index);
                index += 1;
                var end = TimeSpan.FromMinutes(split * index);
                filePath.Add(outPathFile);
                FFMpegCore.FFMpegArguments
                .FromFileInput(_task.FilePath, true, options => options.Seek(start).EndSeek(end))
                .OutputToFile(outPathFile, true, options => options
                .DisableChannel(FFMpegCore.Enums.Channel.Video)
                .WithAudioSamplingRate(16000)
                .CopyChannel(FFMpegCore.Enums.Channel.Audio)
                .WithAudioCodec("pcm_s16le"))
                .ProcessSynchronously();
                if (end >= _task.Duration)
                {
                    break;
                }
            }
            if (TaskCore.CancelToken.IsCancellationRequested)
            {
                throw new TaskCanceledException();
            }
            // The plugin model name depends on VoiceExtractType, and its progress callbacks are
            // forwarded to the hub as TaskInfo_Voice_Ing.
            var pluginVoice = new Plugin.PluginVoice(_task.VoiceExtractType == VoiceExtractType.小模型 ? "hdemucs_mmi" : "htdemucs", async (p) =>
            {
                //进度条
                await MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, _task, "TaskInfo_Voice_Ing", p.TotalProgress, p.Speed);
            });
            var result = await pluginVoice.StartAsync(filePath, TaskCore.CancelToken);
            if (TaskCore.CancelToken.IsCancellationRequested)
            {
                throw new TaskCanceledException();
            }
            // One output is required per input chunk. Outputs are concatenated in the returned
            // order, so a shorter list is an error rather than a partial merge.
            if (result.Count != filePath.Count)
            {
                throw new TaskException(L.Text["TaskInfo_Voic_Error"], true);
            }
            if (TaskCore.CancelToken.IsCancellationRequested)
            {
                throw new TaskCanceledException();
            }

            try
            {
                FFMpegCore.FFMpegArguments
                .FromDemuxConcatInput(result)
                .OutputToFile(_task.GetVoicePath(), true, options => options
                .DisableChannel(FFMpegCore.Enums.Channel.Video)
                .WithAudioSamplingRate(16000)
                .CopyChannel(FFMpegCore.Enums.Channel.Audio)
                .WithAudioCodec("pcm_s16le"))
                .ProcessSynchronously();
            }
            catch (Exception ex)
            {
                // A merge failure during cancellation returns quietly; StartAsync's next
                // cancellation check then throws.
                if (TaskCore.CancelToken.IsCancellationRequested)
                {
                    return;
                }
                throw new TaskException(L.Text["TaskInfo_Voic_ErrorMerge"], true, ex);
            }


            try
            {
                // Failing to delete the chunk folder is only logged as a warning and does not fail
                // the task.
                CommonTools.DelFile(outPath, DateTime.Now);
            }
            catch (Exception ex)
            {
                await MessageHubHelper.SendLog(TaskCore.Hub, LogLevel.Warning, "del file error:", ex);
                Log.Error("del file error:", ex);
            }


        }
    }
}
