using System.ComponentModel.DataAnnotations;

namespace Engine.Application.Model;

public class SubtitleModel
{
    public int Id { get; set; }
    /// <summary>
    /// 文件ID
    /// </summary>
    [Display(Name = "文件ID")]
    public int TaskId { get; set; }
    /// <summary>
    /// 原文
    /// </summary>
    [Display(Name = "原文字幕")]
    public string OriginalText { get; set; }

    /// <summary>
    /// 翻译后的文字
    /// </summary>
    [Display(Name = "字幕结果")]
    public string? Result { get; set; }

    /// <summary>
    /// 开始时间
    /// </summary>
    [Display(Name = "开始时间")]
    public TimeSpan StartTime { get; set; }
    /// <summary>
    /// 结束时间
    /// </summary>

    [Display(Name = "结束时间")]
    public TimeSpan EndTime { get; set; }
    /// <summary>
    /// Only untranslated lines are batched. Translated and failed lines are never sent again.
    /// </summary>
    public SubtitleState State { get; set; }
    /// <summary>
    /// 翻译出错次数
    /// </summary>
    public int ErrorCount { get; set; }
    /// <summary>
    /// 是否是GPT 翻译
    /// </summary>
    public bool IsGpt { get; set; } = false;
    /// <summary>
    /// 是否虚构
    /// </summary>
    public bool IsMimetic { get; set; } = false;

}
