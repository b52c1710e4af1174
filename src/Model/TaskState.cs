/*
 * Defines the task lifecycle states, the record used for hub notices, a translation-state response
 * and TaskException. Before a TaskException builds its message, it switches the current UI and
 * formatting culture to the configured language. The text it then looks up through L.Text is
 * therefore in that language. Each instance gets a new Guid in hex form as its Id, which is
 * appended to the message so a logged error can be matched to the text a user saw.
 */
using Microsoft.AspNetCore.SignalR;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Engine.Application.Model;
/// <summary>
/// 未运行 has the same underlying value as 等待执行, so the two compare equal and a new task counts as
/// waiting to run.
/// </summary>
public enum TaskState
{
    /// <summary>
    /// 等待执行
    /// </summary>
    等待执行,
    /// <summary>
    /// 运行中
    /// </summary>
    运行中,
    /// <summary>
    /// 等待翻译 
    /// </summary>
    等待翻译,
    /// <summary>
    /// 已完成 
    /// </summary>
    已完成,

    /// <summary>
    /// 未知 
    /// </summary>
    未知,
    /// <summary>
    /// 失败
    /// </summary>
    失败,
    /// <summary>
    /// 未运行：新任务的状态，同 等待执行
    /// </summary>
    未运行 = 等待执行,
}


/// <summary>
/// Carries any payload T, an optional name for it and a success flag that defaults to true.
/// </summary>
public record NoticeModel(object T
    ,string? objectName = null,bool IsSuccess = true);
 
/// <summary>
/// 翻译状态
/// </summary>
public class TranslationStateResponse
{
    public TaskState State { get; set; } 
    public string? Info { get; set; } 
   
}
 
 
public class TaskException : Exception
{
    public TaskException(string msg,
        bool isLog = false,
        Exception? innerException = null) : base(msg, innerException)
    {
        // Needs TaskCore.Config to be set and its Language to be a name that CultureInfo accepts.
        // The culture switch stays in effect after the constructor returns.
        if (System.Globalization.CultureInfo.CurrentUICulture.Name != Taskmgr.TaskCore.Config.Language)
        {
            var culture = new System.Globalization.CultureInfo(Taskmgr.TaskCore.Config.Language);
            System.Globalization.CultureInfo.CurrentUICulture = culture;
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
        this.ErrorCode = ErrorCodes.Custom;
        this.IsLog = isLog;
        // The text is looked up with the Custom code as the key and msg as the extra argument, and
        // then the error id is appended.
        this.Message = L.Text[ErrorCode.ToString(), msg] + ". Error Id:" + Id;
    }
    public TaskException(ErrorCodes errorCode, bool isLog = false,
        Exception? innerException = null,
        string? mesg = null
        )
        : base(mesg, innerException)
    {
        //将线程系统设置与请求端区域进行一致
        if (System.Globalization.CultureInfo.CurrentUICulture.Name != Taskmgr.TaskCore.Config.Language)
        {
            var culture = new System.Globalization.CultureInfo(Taskmgr.TaskCore.Config.Language);
            System.Globalization.CultureInfo.CurrentUICulture = culture;
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
        this.ErrorCode = errorCode;
        this.IsLog = isLog;
        // Here the localized text comes from the error code alone. mesg reaches the base Exception
        // but is not part of the overridden Message.
        this.Message = L.Text[ErrorCode.ToString()] + ". Error Id:" + Id;
    }

    /// <summary>
    /// 是否需要记录文件
    /// </summary>
    public bool IsLog { get; set; }
    /// <summary>
    /// 错误ID
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// 错误码
    /// </summary>
    public ErrorCodes ErrorCode { get; }

    /// <summary>
    /// 异常消息。
    /// </summary>
    public override string Message { get; }
}
