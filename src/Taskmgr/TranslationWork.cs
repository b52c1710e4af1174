/*
 * Background worker that checks once a second for pending tasks and translates their subtitles in
 * batches through the server. When a task waiting for translation has nothing left, its subtitle
 * files are written. The loop is driven by TaskCore's translation state. It idles while the state
 * is 未运行. When a stop is requested or no task is pending, it completes TranslationCompletion and
 * sets the state back to 未运行. For each pending task, TranslationAsync picks a batch of
 * untranslated lines and TranslationList sends it. HandleTranslationListResult then applies the
 * results line by line and sets the earliest time for the next batch. The static ErrorCount grows
 * with failed batches, resets on success and is sent with each request.
 */
using Engine.Application.EngineMessageHub;
using Engine.Application.Model; 
using TaskCore = Engine.Application.Taskmgr.TaskCore;

namespace Engine.Application.Taskmgr;

/// <summary>
/// 翻译任务
/// </summary>
public class TranslationWork(ILogger<TranslationWork> logger, IServiceScopeFactory scopeFactory)
    : BackgroundService
{
    private readonly ILogger<TranslationWork> _logger = logger;
    private readonly IServiceScopeFactory _scopeFactory = scopeFactory;
 
    /// <summary>
    /// 翻译出错次数
    /// </summary>
    private static int ErrorCount = 1;
    /// <summary>
    /// Earliest time the next batch may be sent. It is moved forward after every handled batch, and
    /// also when a batch is put off for being too small.
    /// </summary>
    private DateTime _nextRunTime = DateTime.Now;

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogError($"TranslationWork Stop");
        return base.StopAsync(cancellationToken);
    }
    /// <summary>
    /// 单个文件翻译完成
    /// </summary>
    /// <param name="item"></param>
    private async void TaskComplete(TaskModel item)
    {
        // Tasks that are still 等待执行 or 运行中 and have nothing left to translate return here and are
        // checked again on later passes. Setting 已完成 before writing the files makes a repeated
        // call return at once. The loop does not await this method.
        if (item.State != TaskState.等待翻译) return;
        item.State = TaskState.已完成;
        string? infoCode = null;
        object[]? infoObjs = null;
        try
        {
            new SubtitleGenerate(item).GenerateSubtitles();
            // Counts the lines left as 翻译出错 so the update can report how many failed. A count of
            // zero sends no info code.
            int count = item.ShowSubtitles.Where(i => i.State == SubtitleState.翻译出错).Count();
            if (count > 0)
            {
                infoCode = "TaskInfo_Translation_ErrorCount";
                infoObjs = [count];
            }
        }
        catch (Exception ex)
        {
            // A save failure replaces any error-count info, and it is also sent to clients as a
            // warning log.
            infoCode = "TaskInfo_Translation_SaveError";
            infoObjs = null;
            await MessageHubHelper.SendLog(TaskCore.Hub,
                              LogLevel.Warning,
                              infoCode,
                              ex
                              );
            Log.Error("保存字幕出错",ex);
        }
        // The task update is sent on both paths, carrying the 已完成 state and the info code, if
        // there is one.
        await MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub,
                         item, infoCode, infoObjs

                         );



    }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var scope = _scopeFactory.CreateScope();
        while (true)
        {
            try
            {
                if (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                TaskCore.SetLanguage();
                await Task.Delay(1000);
                // Nothing runs until a config exists and a run has been started. The delay above
                // paces every pass, idle passes included.
                if (TaskCore.Config == null || TaskCore.TranslationState == TaskCoreState.未运行) continue;
               
                // Waiting and running tasks are included along with those waiting for translation,
                // so untranslated lines they already hold are processed too.
                var list = TaskCore.GetTasks().Where(i => (i.State == TaskState.等待执行 || i.State == TaskState.等待翻译 || i.State == TaskState.运行中)).ToList();
                if (TaskCore.TranslationState == TaskCoreState.停止中 || list.Count == 0)
                {
                    // Lets any waiter on the run finish. Later idle passes call TrySetResult again
                    // with no effect.
                    TaskCore.TranslationCompletion.TrySetResult();
                    TaskCore.TranslationState = TaskCoreState.未运行;
                    continue;
                }
                foreach (var item in list)
                {
                    // Set per task so clients see the worker as running for as long as any queued
                    // task is being processed, unless a stop has been requested.
                    if (TaskCore.TranslationState == TaskCoreState.停止中) break;
                    TaskCore.TranslationState = TaskCoreState.运行中;
                    await TaskCore.SendNoticeAsync();
                    int count = 0;
                    // When the source and target languages match, count stays 0 and the task goes
                    // straight to completion.
                    if (item.ToLanguage != item.SourceLanguage)
                    {
                        count = item.ShowSubtitles.Where(i => i.State == SubtitleState.未翻译).Count();
                    }
                    if (count == 0)
                    {
                        TaskComplete(item);
                        continue;
                    }
                    //还未到
                    if (DateTime.Now < _nextRunTime)
                    {
                        // Before _nextRunTime, translation is skipped, but later tasks in this
                        // pass can still be completed.
                        continue;
                    }
                    // Each task gets at most one batch per pass, and the remaining lines wait for
                    // later passes.
                    await TranslationAsync(item);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "翻译线程:" + ex.ToString());
            }
        }


    }
    /// <summary>
    /// 处理字幕翻译结果
    /// </summary>
    /// <param name="taskFile"></param>
    /// <param name="list"></param>
    /// <param name="res"></param>
    private async Task HandleTranslationListResult(TaskModel taskFile, List<SubtitleModel> list, Q.Subtitle.Common.Model.TranslationListResult res)
    {
        int waitSeconds = 10;
        if (!res.IsSuccess)
        {
            // A failure text such as "[wait]30s" sets a 30 s wait. If the number does not parse,
            // TryParse leaves 0 and the next batch may go at once. Otherwise the default is 10 s,
            // after success as well.
            if (res.Result.StartsWith("[wait]"))
            {
                int.TryParse(res.Result.Replace("[wait]", "").Replace("s", ""), out waitSeconds);
            }
            _logger.LogError("error" + res.Result);
        }
        _nextRunTime = DateTime.Now.AddSeconds(waitSeconds);
        //拆分并更新字幕
        int i;
        for (i = 0; i < list.Count; i++)
        {
            var item = list[i];
            string? replaceStr = null;
            if (res.IsSuccess)
            {
                // Results are matched to lines by index, so the server must return them in request
                // order. A line past the end of a shorter list gets no result.
                replaceStr = res.ResultList?.ElementAtOrDefault(i);
            }
            // A line with a result is marked 已翻译 and pushed to clients at once.
            if (replaceStr != null)
            {
                item.State = SubtitleState.已翻译;
                item.Result = replaceStr;
                item.IsGpt = res.IsGpt;
                await MessageHubHelper.SendSubtitleUpdateAsync(TaskCore.Hub,
                                  taskFile,
                                item
                                 );
            }
            else
            {
                // After a retryable failure the line stays 未翻译 and is sent again, until its
                // ErrorCount is above 10. A failure that cannot be retried marks it 翻译出错 at once,
                // with the server's text as its result.
                if (res.IsCanRetry)
                {
                    item.ErrorCount += 1;
                }

                if (!res.IsCanRetry || (item.ErrorCount > 10))
                {
                    item.Result = res.Result;
                    item.State = SubtitleState.翻译出错;
                    await MessageHubHelper.SendSubtitleUpdateAsync(TaskCore.Hub,
                                  taskFile,
                                 item
                                 );
                }
            }

        }

    }
    private async Task TranslationAsync(TaskModel taskFile)
    {
        Q.Subtitle.Common.Model.TranslationListResult? res = null;
        // Only the untranslated lines of the shown list are taken, ordered by start time, so a
        // batch holds lines in time order.
        var list = taskFile.ShowSubtitles.Where(i => i.State == SubtitleState.未翻译).OrderBy(i => i.StartTime).ToList();
        if (list.Count == 0) return;
        List<SubtitleModel> translationList = new List<SubtitleModel>();
        int length = 0;
        Random r = new Random();
        foreach (var item in list)
        {
            //最多提取 20-40条，或超出400字
            if (length == 0)
            {
                // The first line is taken whatever its length. A blank first line leaves length at
                // 0, so the next line also comes in through this branch.
                translationList.Add(item);
                length = item.OriginalText.Trim().Length;
                continue;
            }

            length += item.OriginalText.Trim().Length;
            // Each later line's trimmed length is added before the check. The batch stops past 400
            // characters, past 200 with more lines than a random 20–29, or above a random 35–39
            // lines, and the bounds are drawn again for each line. With 10-character lines, 200 is
            // passed from the 21st line on, so such a batch ends with 21 to 30 lines.
            if (length > 400 || (length > 200 && translationList.Count > r.Next(20, 30)) || translationList.Count > r.Next(35, 40))
            {
                break;
            }
            translationList.Add(item);
        }
        //最后一个线程可以少发一些
        if (length < 200 && TaskCore.GetStateNoLock() == TaskCoreState.运行中 && taskFile.State != TaskState.等待翻译)
        {
            // While the run is active and the task is not yet waiting for translation, a batch
            // under 200 characters is put off by 10 s so more lines can collect. Once the task is
            // waiting for translation, small final batches are sent.
            TaskCore.TranslationInfo = L.Text["TaskInfo_Translation_ExtractMore"];
            _nextRunTime = DateTime.Now.AddSeconds(10);
            return;
        }

        if (translationList.Count == 0) return;
        TaskCore.TranslationInfo = L.Text["TaskInfo_Translation_Ing"];
        try
        {
            res = await TranslationList(taskFile, list: translationList);
        }
        catch (Exception e)
        {
            //网络错误
            ErrorCount += 1;
            // A thrown request counts against every line in the batch. HandleTranslationListResult
            // counts the retryable result against them again.
            foreach (var item in translationList)
            {
                item.ErrorCount += 1;
            }
            res = new Q.Subtitle.Common.Model.TranslationListResult()
            {
                Result = e.Message,
                IsSuccess = false,
                IsCanRetry = true,
                ResultList = null
            };
        }
        // The shared count resets to 1 after a success and grows after a failure. The next request
        // carries it.
        if (res.IsSuccess)
        {
            ErrorCount = 1;
        }
        else
        {
            ErrorCount += 1;
        }
        await HandleTranslationListResult(taskFile, translationList, res);
    }
    /// <summary>
    /// 字幕翻译
    /// </summary>
    /// <param name="file"></param>
    /// <param name="list"></param>
    /// <returns></returns>
    public async Task<Q.Subtitle.Common.Model.TranslationListResult> TranslationList(TaskModel file, List<SubtitleModel> list)
    {

        try
        {
            var from = file.SourceLanguage;
            var to = file.ToLanguage;

            // Sends the original texts in batch order, keyed by the task Guid, and sets IsGpt when
            // TranslateType is ChatGPT.
            var res = await ServerHttp.TranslationList(new Q.Subtitle.Common.Model.TranslationListRequest()
            {
                Form = from,
                To = to,
                TextList = list.Select(i => i.OriginalText).ToList(),
                FileMd5 = file.TaskGuid,
                IsGpt = file.TranslateType == TranslateType.ChatGPT,
                ErrorCount = ErrorCount,
            }

            );


            if (res!=null && res.Succeeded)
            {
                return res.Data;
            }
            else
            {
                // A missing or failed response becomes a retryable failure, so the lines stay
                // queued.
                return new Q.Subtitle.Common.Model.TranslationListResult()
                {
                    IsSuccess = false,
                    IsCanRetry = true,
                    Result = res?.Errors?.ToString() ?? "Error"
                };
            }
        }

        catch (Exception ex)
        {
            // Clients get the log entry without details. The caller receives a retryable failure
            // carrying the exception message instead of the exception itself.
            await MessageHubHelper.SendLog(TaskCore.Hub,
                      LogLevel.Error,
                      $"Translation Request Error",
                      null
                      );
            return new Q.Subtitle.Common.Model.TranslationListResult()
            {
                IsSuccess = false,
                IsCanRetry = true,
                Result = ex.Message
            };
        }


    }
}
