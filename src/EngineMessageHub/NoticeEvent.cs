/*
 * Event kinds a client reads from NoticeModel.Event to interpret Data.
 */
namespace Engine.Application.EngineMessageHub;

public enum NoticeEvent
{
    Log,
    TaskCoreState,
    TaskInfo,
    AddSubtitle,
    TranslationState,
    Subtitle
}
