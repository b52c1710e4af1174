/*
 * Extension methods on the SignalR hub context that broadcast engine events to every connected
 * client. Each method wraps its payload in a NoticeModel tagged with a NoticeEvent value and sends
 * it under the one client method name "Notice". Clients therefore tell messages apart by the Event
 * field, not by the method name. Payloads are either anonymous objects built here or existing
 * models passed through unchanged.
 */
using Engine.Application.Model;
using Engine.Application.Taskmgr;
using Furion.Localization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace Engine.Application.EngineMessageHub;

public static class MessageHubHelper
{
    public static async Task SendLog(this IHubContext<MessageHub> hub, LogLevel level, string message, Exception ex = null)
    {
        // Exception stays null when ex is null. Otherwise only the message and stack trace of ex
        // and of its direct inner exception are copied, so deeper inner exceptions are lost.
        object exobj = null;
        if (ex != null)
        {
            exobj = new
            {
                ex.Message,
                ex.StackTrace,
                InnerexMessage = ex.InnerException?.Message,
                InnerexStackTrace = ex.InnerException?.StackTrace
            };
        }
        await hub.Clients.All.SendAsync("Notice", new NoticeModel
        {
            Data = new
            {
                Level = level,
                Message = message,
                Exception = exobj
            },
            Event = NoticeEvent.Log
        });
    }

    public static async Task SendTaskCoreStateAsync(this IHubContext<MessageHub> hub, TaskCoreState oldState, TaskCoreState newState)
    {
        await hub.Clients.All.SendAsync("Notice", new NoticeModel
        {
            Data = new
            {
                OldState = oldState,
                NewState = newState
            },
            Event = NoticeEvent.TaskCoreState
        });
    }

    /// <summary>
    /// 翻译状态
    /// </summary>
    public static async Task SendTranslationStateAsync(this IHubContext<MessageHub> hub, TaskCoreState newState, int completeCount,int totalCount)
    {
        await hub.Clients.All.SendAsync("Notice", new NoticeModel
        {
            Data = new
            {
                NewState = newState,
                CompleteCount = completeCount,
                TotalCount = totalCount
            },
            Event = NoticeEvent.TranslationState
        });
    }

    /// <summary>
    /// 广播任务更新
    /// </summary>
    public static async Task SendTaskUpdateAsync(this IHubContext<MessageHub> hub, TaskModel task, string messageCode = null, params object[] objs)
    {
        if (messageCode!=null)
        {
            // The current UI and formatting cultures are switched to the configured language
            // before localizing, so L.Text resolves messageCode in that language; nothing changes
            // when the UI culture name already matches.
            if (CultureInfo.CurrentUICulture.Name != TaskCore.Config.Language)
            {
                var culture = new CultureInfo(TaskCore.Config.Language);
                CultureInfo.CurrentUICulture = culture;
                CultureInfo.CurrentCulture = culture;
            }
            // Format arguments are applied only when the first one is non-null. A call whose first
            // argument is null gets the unformatted text, and any later arguments are ignored.
            if (objs != null && objs.Length > 0 && objs.FirstOrDefault() != null)
            {
                task.Info = L.Text[messageCode, objs];
            }
            else
            {
                task.Info = L.Text[messageCode];
            }
        }
        // The task is broadcast even when messageCode is null, in which case Info keeps whatever
        // value it already had.
        await hub.Clients.All.SendAsync("Notice", new NoticeModel
        {
            Data = task,
            Event = NoticeEvent.TaskInfo
        });
    }
    /// <summary>
    /// 字幕更新
    /// </summary>
    public static async Task SendSubtitleUpdateAsync(this IHubContext<MessageHub> hub, TaskModel task, SubtitleModel subtitle)
    {
        // Only the subtitle is sent; the task parameter is not part of the payload.
        await hub.Clients.All.SendAsync("Notice", new NoticeModel
        {
            Data = subtitle,
            Event = NoticeEvent.Subtitle
        });
    }

    public static async Task SendAddSubtitleAsync(this IHubContext<MessageHub> hub, SubtitleModel subtitle)
    {
        await hub.Clients.All.SendAsync("Notice", new NoticeModel
        {
            Data = subtitle,
            Event = NoticeEvent.AddSubtitle
        });
    }
}
