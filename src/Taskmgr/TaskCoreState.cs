/*
 * States of the task core, which the hub helper sends as old and new values.
 */
namespace Engine.Application.Taskmgr;

public enum TaskCoreState
{
    未运行,
    运行中,
    停止中
}
