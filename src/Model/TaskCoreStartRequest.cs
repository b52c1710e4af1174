/*
 * The payload that starts a run, pairing the tasks to process with the configuration to use.
 */
namespace Engine.Application.Model;

public class TaskCoreStartRequest
{
    public List<TaskModel> List { get; set; }
    public ConfigModel Config { get; set; }
}
