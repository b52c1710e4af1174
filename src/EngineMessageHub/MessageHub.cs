/*
 * SignalR hub served at /engine/message. NoticeAsync pushes a NoticeModel to every connected
 * client under the "Notice" method name. The other methods only log their input, or return fixed
 * data after a delay.
 */
using Engine.Application.Model;

namespace Engine.Application.EngineMessageHub
{
    /// <summary>
    /// 消息中心，对应 /engine/message
    /// </summary>
    [MapHub("/engine/message")]

    public class MessageHub(ILogger<MessageHub> logger) : Hub
    {
        private readonly ILogger _logger = logger;
        public async Task NoticeAsync(NoticeModel notice)
        {
            await Clients.All.SendAsync("Notice", notice);
        }
        /// <summary>
        /// Waits one second, then returns the same two strings on every call.
        /// </summary>
        public async Task<List<string>> GetSubTitleListAsync()
        {
            await Task.Delay(1000);
            return ["11", "222"];
        }
        public Task ReceiveMessage(string user, string message)
        {
            _logger.LogInformation($"ReceiveMessage:{user} | {message}");
            return Task.CompletedTask;
        }
        public Task SendMessage(string user, string message)
        {
            _logger.LogInformation($"SendMessage:{user} | {message}");
            return Task.CompletedTask;
        }
    }
}
