/*
 * Envelope for every hub notice: an event kind plus its payload.
 */
using System.Text.Json.Serialization;

namespace Engine.Application.EngineMessageHub;

public class NoticeModel
{
    /// <summary>
    /// Event is serialized as its name, such as "TaskInfo", rather than as a number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public NoticeEvent Event { get; set; }
    public object Data { get; set; }
}
