/*
 * Enums for voice extraction mode, subtitle translation status and translation backend choice.
 */
namespace Engine.Application.Model;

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
