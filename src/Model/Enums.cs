namespace Engine.Application.Model;

/// <summary>
/// Member names are Chinese and are used as they stand.
/// </summary>
public enum TaskState
{
    未运行,
    运行中,
    已完成,
    失败,
    等待翻译
}

public enum VoiceExtractType
{
    不使用,
    小模型,
    大模型,
}

public enum SubtitleState
{
    未翻译,
    已翻译,
    翻译出错
}

public enum TranslateType
{
    ChatGPT,
    机器翻译
}
