/*
 * Whisper.net CPU implementation of StartExtractSubtitleAsync. One WhisperFactory is loaded from
 * ModelPath and reused across windows. For each window from CalcTimeInfo, a new processor is built
 * with the task language, thread count, offset and duration, then run over the voice file. Each
 * segment is stored through TaskCore.AddSubtitleAsync, updates progress and becomes the next
 * _extractOffset.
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
using Whisper.net;
using Whisper.net.Ggml;
using Whisper.net.Logger;

namespace Engine.Application.Taskmgr
{
    /// <summary>
    /// cpu任务下的字幕提取实现
    /// </summary>
    public class TaskRunCpu : TaskRunBase
    {
        public TaskRunCpu(TaskModel task) : base(task)
        {
        }
        protected override async Task StartExtractSubtitleAsync()
        {
            try
            {
                using var whisperFactory = WhisperFactory.FromPath(ModelPath);
                // Loops until CalcTimeInfo has used up the remaining time or returns (0, 0).
                while (_extractUnfinishedTime.TotalNanoseconds > 1)
                {
                    var offset = CalcTimeInfo();
                    if(offset.start == TimeSpan.Zero && TimeSpan.Zero == offset.duration)
                    {
                        break;
                    }
                    var builder = whisperFactory.CreateBuilder()
                        .WithLanguage(_task.SourceLanguage)
                       .WithThreads(TaskCore.Config.ThreadCount)
                        .WithOffset(offset.start)//指定缓冲进行任务的起始偏移位置
                        .WithDuration(offset.duration); //指定任务的结尾偏移位置

                  
                  
                    using var processor = builder.Build();

                    // A fresh stream is opened for each window and disposed with that window's
                    // processor.
                    using var fileStream = File.OpenRead(_task.GetVoicePath());
                    try
                    {

                        await foreach (var segment in processor.ProcessAsync(fileStream, TaskCore.CancelToken))
                        {
                            if (TaskCore.CancelToken.IsCancellationRequested)
                            {
                                break;
                            }
                            await TaskCore.AddSubtitleAsync(_task, segment);
                            //进度条
                            _task.Progress = (int)(segment.End.TotalSeconds / _task.Duration.TotalSeconds * 100);
                            await MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, _task);
                            // Moving the offset to the segment end makes the next window start
                            // where recognized text last ended, not at the window end.
                            _extractOffset = segment.End;
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // Cancellations pass through unchanged. Other failures inside a window
                        // become a TaskException tagged "CPU Mode,1"; errors outside it, such as
                        // loading the model, are tagged "CPU Mode,2" below.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        throw new TaskException(L.Text["TaskInfo_ExtractSubtitleError", "CPU Mode,1"], true, ex);

                    }
                    finally
                    {
                        await processor.DisposeAsync();
                    }
                }
            }
            catch (TaskCanceledException tex)
            {
                throw tex;
            }
            catch (Exception ex) when (ex is not TaskException)
            {
                throw new TaskException(L.Text["TaskInfo_ExtractSubtitleError", "CPU Mode,2"], true, ex);
            }

        }
    }
}
