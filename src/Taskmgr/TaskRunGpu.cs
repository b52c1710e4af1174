/*
 * GPU implementation of StartExtractSubtitleAsync built on GPUEngine. The engine is created once
 * with the language, thread count, voice path, model path, cancel token and configured GPU name.
 * Segments arrive through its constructor callback, which stores each one, updates progress and
 * _extractOffset, and notifies the hub. The loop then calls Start for each window from
 * CalcTimeInfo.
 */
using Engine.Application.EngineMessageHub;
using Engine.Application.Model;
using Furion;
using Furion.DynamicApiController;
using Furion.FriendlyException;
using Furion.Localization;
using Furion.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Q.Subtitle.Common;
using Q.Subtitle.Common.Model;
using Whisper;
using Whisper.net;

namespace Engine.Application.Taskmgr
{
    /// <summary>
    /// gpu任务下的字幕提取实现
    /// </summary>
    public class TaskRunGpu : TaskRunBase
    {
        public TaskRunGpu(TaskModel task) : base(task)
        {
        }
        protected override async Task StartExtractSubtitleAsync()
        {
            try
            {
                await Task.Delay(10);
                using (GPUEngine gpuEngine =
                    new GPUEngine(_task.SourceLanguage, TaskCore.Config.ThreadCount, _task.GetVoicePath(), ModelPath, data =>
                    {
                        // The callback is synchronous, so it blocks on the async store and notify
                        // calls; the remaining numeric SegmentData arguments are zero.
                        var segment = new SegmentData(data.text, data.time.begin, data.time.end, 0, 0, 0, 0, _task.SourceLanguage, []);
                        TaskCore.AddSubtitleAsync(_task, segment).GetAwaiter().GetResult();
                        //进度条
                        _task.Progress = (int)(segment.End.TotalSeconds / _task.Duration.TotalSeconds * 100);
                        // Updated here so the next CalcTimeInfo resumes from the last segment
                        // GPUEngine reported.
                        _extractOffset = segment.End;
                        MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, _task).GetAwaiter().GetResult();
                    }, TaskCore.CancelToken, TaskCore.Config.GpuName))
                {
                    // Stops when under a second remains or CalcTimeInfo returns (0, 0);
                    // cancellation is checked before every window.
                    while(_extractUnfinishedTime.TotalSeconds> 1)
                    {
                        if (TaskCore.CancelToken.IsCancellationRequested)
                        {
                            throw new TaskCanceledException();
                        }
                        var offset = CalcTimeInfo();
                        if (offset.start == TimeSpan.Zero && TimeSpan.Zero == offset.duration)
                        {
                            break;
                        }
                        try
                        {
                            gpuEngine.Start(offset.start,offset.duration);
                        }
                        catch (TaskCanceledException tex)
                        {
                            throw tex;
                        }
                        catch (Exception ex)
                        {
                            // Errors from a window are tagged "GPU Mode,1"; errors outside the
                            // loop, such as engine creation, are tagged "GPU Mode,2".
                            throw new TaskException(L.Text["TaskInfo_ExtractSubtitleError", "GPU Mode,1"], true, ex);
                        }
                    }

                }
            }
            catch (TaskCanceledException tex)
            {
                throw tex;
            }
            catch (Exception ex) when (ex is not TaskException)
            {
                throw new TaskException(L.Text["TaskInfo_ExtractSubtitleError", "GPU Mode,2"], true, ex);
            }
        }
    }
}
