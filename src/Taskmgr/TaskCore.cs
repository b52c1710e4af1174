/*
 * Holds the process-wide state of the transcription and translation run: the task list, run and
 * translation states, a cancellation source, two completion signals, the configuration and the
 * SignalR hub. StartAsync loads tasks and resets the signals. StopAsync cancels the token, waits
 * until TaskCompletion and TranslationCompletion are completed, then returns both states to 未运行.
 * AddSubtitleAsync and SendNoticeAsync report progress to clients through MessageHubHelper.
 */
using Engine.Application.EngineMessageHub;
using Engine.Application.Model;
using Microsoft.AspNetCore.SignalR;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Engine.Application.Taskmgr;

public static class TaskCore
{
    /// <summary>
    /// One-slot semaphore shared by StartAsync, StopAsync and the locked getters; it is not
    /// reentrant, so none of these may be called while it is held.
    /// </summary>
    private readonly static SemaphoreSlim _slimlock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// 任务队列
    /// </summary>
    private static List<TaskModel> Tasks { get; set; } = new List<TaskModel>();
    /// <summary>
    /// 当前状态
    /// </summary>
    private static TaskCoreState State { get; set; }
    public static TaskCoreState TranslationState { get; set; }
    /// <summary>
    /// 翻译进度
    /// </summary>
    public static string TranslationInfo { get; set; }
    /// <summary>
    /// 运行目录
    /// </summary>
    public static string BaseDirectory { get => AppDomain.CurrentDomain.BaseDirectory; }
    /// <summary>
    /// 强制取消任务令牌
    /// </summary>
    public static CancellationTokenSource CancelTokenSource { get; private set; }
    /// <summary>
    /// Reading this throws until InitTask or StartAsync has created CancelTokenSource.
    /// </summary>
    public static CancellationToken CancelToken { get => CancelTokenSource.Token; }
    /// <summary>
    /// 运行任务完成公开状态
    /// </summary>
    public static TaskCompletionSource TaskCompletion { get; private set; }
    /// <summary>
    /// 翻译完成公开状态
    /// </summary>
    public static TaskCompletionSource TranslationCompletion { get; private set; }

    /// <summary>
    /// 系统配置
    /// </summary>
    public static ConfigModel Config { get; private set; }
    /// <summary>
    /// 消息通知对象
    /// </summary>
    public static IHubContext<MessageHub> Hub { get; private set; }


    /// <summary>
    /// 设置系统配置
    /// </summary>
    /// <param name="config"></param>
    public static void SetConfig(ConfigModel config)
    {
        Config = config;
    }

    public static void InitTask()
    {
        // Resets the states, token and completion signals as StartAsync does, but without the lock
        // and without replacing Tasks.
        State = TaskCoreState.运行中;
        TranslationState = TaskCoreState.运行中;
        CancelTokenSource = new CancellationTokenSource();
        TaskCompletion = new TaskCompletionSource();
        TranslationCompletion = new TaskCompletionSource();
    }


    /// <summary>
    /// 开始服务
    /// </summary>
    public static async Task StartAsync(List<TaskModel> tasks, ConfigModel config, IHubContext<MessageHub> hubContext)
    {
        await _slimlock.WaitAsync();
        // Config and Hub are replaced even when a run is already active and the call returns
        // early.
        Config = config;
        Hub = hubContext;
        try
        {
            SetLanguage();
            // A second start while running or stopping does nothing beyond the configuration
            // update.
            if (State != TaskCoreState.未运行) return;
            Tasks = tasks;
            State = TaskCoreState.运行中;
            TranslationState = TaskCoreState.运行中;
            CancelTokenSource = new CancellationTokenSource();
            TaskCompletion = new TaskCompletionSource();
            TranslationCompletion = new TaskCompletionSource();
            foreach (var item in tasks)
            {
                // Subtitles are taken from InitSubtitles, which is then cleared; failed or
                // interrupted tasks go back to 未运行.
                item.Subtitles = item.InitSubtitles;
                item.InitSubtitles = null;
                if (item.State == TaskState.失败 || item.State == TaskState.运行中)
                {
                    item.State = TaskState.未运行;
                }
            }
        }
        catch (Exception)
        {
            throw;

        }
        finally
        {
            _slimlock.Release();
        }
    }

    /// <summary>
    /// 停止作业
    /// </summary>
    /// <param name="isForce"></param>
    /// <returns></returns>
    public static async Task StopAsync(bool isForce = false)
    {
        // This check happens before the lock is taken, and a stop proceeds only from 运行中.
        if (State != TaskCoreState.运行中) return;
        await _slimlock.WaitAsync();
        try
        {
            State = TaskCoreState.停止中;
            // A forced stop also marks translation as stopping and notifies clients; otherwise
            // TranslationState stays 运行中.
            if (isForce)
            {
                //取消翻译
                TranslationState = TaskCoreState.停止中;
                await SendNoticeAsync();
            }
            await MessageHubHelper.SendTaskCoreStateAsync(Hub, TaskCoreState.运行中, TaskCoreState.停止中);
            CancelTokenSource.Cancel();
        }
        catch (Exception)
        {
            throw;
        }
        finally
        {
            _slimlock.Release(); // 确保无论成功或失败，都会释放锁
        }
        // The lock is released before these waits so the locked getters stay usable; StopAsync
        // returns only once both completion sources are completed.
        await TaskCompletion.Task;
        //等待翻译完成
        await TranslationCompletion.Task;
        State = TaskCoreState.未运行;
        TranslationState = TaskCoreState.未运行;
        await SendNoticeAsync();
        await MessageHubHelper.SendTaskCoreStateAsync(Hub, TaskCoreState.停止中, TaskCoreState.未运行);
        try
        {
            // Collection runs only after both signals complete, and any exception from it is
            // ignored.
            GC.Collect();
        }
        catch (Exception)
        {

        }
    }

    public static async Task AddSubtitleAsync(TaskModel task, Whisper.net.SegmentData data)
    {
        var s = task.Subtitles.LastOrDefault();
        // Whitespace is trimmed first, then leading and trailing dashes, so " -Hi- " becomes Hi.
        var text = data.Text.Trim().Trim('-');
        // A segment repeating the last subtitle's text extends that subtitle's end time instead of
        // adding a duplicate.
        if (s != null && s.OriginalText == text)
        {
            s.EndTime = data.End;
        }
        else
        {
            var c = new SubtitleModel()
            {
                TaskId = task.Id,
                StartTime = data.Start,
                EndTime = data.End,
                OriginalText = text,
                State = SubtitleState.未翻译
            };
            if (!string.IsNullOrWhiteSpace(c.OriginalText))
            {
                // Text wrapped in parentheses or brackets, such as (music) or [laughter], is
                // flagged IsMimetic.
                c.IsMimetic = (text.StartsWith("(") && text.EndsWith(")")) || (text.StartsWith("[") && text.EndsWith("]"));
            }
            s = c;
            // When source and target language match, the text is its own translation and is marked
            // 已翻译 at once.
            if (task.SourceLanguage == task.ToLanguage)
            {
                c.State = SubtitleState.已翻译;
                c.Result = text;
            }
            task.Subtitles.Add(c);
        }
        await MessageHubHelper.SendAddSubtitleAsync(Hub, s);
    }

    public static async Task SendNoticeAsync()
    {
        // Counts span every task's ShowSubtitles, so progress is reported for the whole run.
        var total = Tasks.Sum(i => i.ShowSubtitles.Count);
        var completed = Tasks.Sum(i => i.ShowSubtitles.Count(e => e.State == SubtitleState.已翻译));
        await MessageHubHelper.SendTranslationStateAsync(Hub, TranslationState, completed, total);
    }

    /// <summary>
    /// 获取任务
    /// </summary>
    /// <returns></returns>
    public static List<TaskModel> GetTasks()
    {
        _slimlock.Wait();
        try
        {
            // The live list is returned, not a copy; the lock only guards reading the reference.
            return Tasks;
        }
        finally
        {
            _slimlock.Release();
        }
    }
    /// <summary>
    /// 获取状态
    /// </summary>
    /// <returns></returns>
    public static TaskCoreState GetState()
    {
        _slimlock.Wait();
        try
        {
            return State;
        }
        finally
        {
            _slimlock.Release();
        }
    }
    /// <summary>
    /// 不使用锁
    /// </summary>
    /// <returns></returns>
    public static TaskCoreState GetStateNoLock()
    {
        return State;
    }
    public static TaskCoreState GetTranslationState()
    {
        _slimlock.Wait();
        try
        {
            return TranslationState;
        }
        finally
        {
            _slimlock.Release();
        }
    }

    /// <summary>
    /// 设置UI多语言
    /// </summary>
    public static void SetLanguage()
    {
        // Skipped when there is no configuration or the language is blank, leaving the current
        // culture unchanged.
        if (Config != null && !string.IsNullOrWhiteSpace(Config.Language))
        {
            CultureInfo cultureInfo = new CultureInfo(Config.Language);
            CultureInfo.CurrentUICulture = cultureInfo;
            CultureInfo.CurrentCulture = cultureInfo;
        }
    }
}
