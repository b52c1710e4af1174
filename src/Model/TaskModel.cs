using System.Text.Json.Serialization;
using Engine.Application.Taskmgr;

namespace Engine.Application.Model;

public class TaskModel
{
    public int Id { get; set; }

    public string TaskGuid { get; set; }
    public string FilePath { get; set; }

    public string FileName { get; set; }

    public TimeSpan Duration { get; set; }
    public TaskState State { get; set; }

    public long FileSize { get; set; }
    /// <summary>
    /// 结果后的字幕
    /// </summary>
    [JsonIgnore]
    public List<SubtitleModel> ShowSubtitles
    {
        get
        {
            // A new list is built on each access in mimetic mode, but the items are shared, so
            // state changes on them persist.
            if (this.IsMimetic)
            {
                return this.Subtitles.Where(i => !i.IsMimetic).ToList();
            }
            return this.Subtitles;
        }
    }
    /// <summary>
    /// 原始字幕
    /// </summary>
    [JsonIgnore]
    public List<SubtitleModel> Subtitles { get; set; } = new();

    /// <summary>
    /// 原始字幕
    /// </summary>
    public List<SubtitleModel> InitSubtitles { get; set; } = new();

    /// <summary>
    /// 原始语言
    /// </summary>
    public string SourceLanguage { get; set; }
    /// <summary>
    /// 目标语言
    /// </summary>
    public string ToLanguage { get; set; }
    /// <summary>
    /// 保存模式
    /// </summary>
    public VoiceExtractType VoiceExtractType { get; set; }
    public string ExtractAiModel { get; set; }
    public TranslateType TranslateType { get; set; }
    /// <summary>
    /// 是否虚构 
    /// </summary>
    public bool IsMimetic { get; set; } = false;
    /// <summary>
    /// 是否原始字幕
    /// </summary>
    public bool IsEnhance { get; set; } = false;
    /// <summary>
    /// 是否输出srt
    /// </summary>
    public bool IsSRT { get; set; } = false;
    /// <summary>
    /// 是否输出lrc
    /// </summary>
    public bool IsLRC { get; set; } = false;
    /// <summary>
    /// 是否输出原始语言
    /// </summary>
    public bool IsOriginalLanguage { get; set; } = false;
    /// <summary>
    /// 是否输出目标语言
    /// </summary>
    public bool IsOutputLanguage { get; set; } = false;
    /// <summary>
    /// 是双语字幕
    /// </summary>
    public bool IsBilingualSubtitles { get; set; } = false;
    /// <summary>
    /// 音频特征
    /// </summary>
    public string? Hash { get; set; }
    public string? Info { get; set; }
    public int? Progress { get; set; } = null;

    /// <summary>
    /// 获取/提取后的声音文件路径
    /// </summary>
    public string GetVoicePath()
    {
        // Keyed by the audio hash, so tasks with the same hash share one voice file. A null Hash
        // yields ".voice.wav".
        return Path.Combine(Taskmgr.TaskCore.Config.TempPath, Hash + ".voice.wav");
    }
}
