/*
 * HTTP API for the task manager through Furion's dynamic API controller. It reads media details
 * for a file, starts and stops TaskCore with the injected SignalR hub context, and returns
 * TaskCore's translation info. The queued tasks themselves are run by the TaskWork background
 * loop.
 */
using System.IO;
using Engine.Application.EngineMessageHub;
using Engine.Application.Model;
using Furion;
using Furion.DynamicApiController;
using Furion.FriendlyException;
using Furion.Localization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;
using Q.Subtitle.Common;
using Q.Subtitle.Common.Model;

namespace Engine.Application.Taskmgr
{
  
    /// <summary>
    /// 任务服务
    /// </summary>
    public class TaskService: IDynamicApiController
    {
        private readonly IHubContext<MessageHub> _hubContext;
        public TaskService(IHubContext<MessageHub> hubContext)
        {
            _hubContext = hubContext;
        }
        /// <summary>
        /// 获取媒体信息
        /// </summary>
        [HttpPost]
        public object GetMediaInfo([FromForm] string filePath)
        {
            if(!File.Exists(filePath))
            {
                // A missing file is reported as File_404 with the path attached.
                throw Oops.Bah(ErrorCodes.File_404, filePath).WithData(filePath);
            }
            string hash = "";
            TimeSpan? duration = null;
            Dictionary<string,string>? tags= null;

            using (QuickFileMd5 quickFileMd5 = new QuickFileMd5(filePath))
            {
                // QuickMd5 supplies the hash; the helper is disposed right after reading it.
                hash = quickFileMd5.QuickMd5();
            }
            var result = FFMpegCore.FFProbe.Analyse(filePath);
            duration = result.Duration;
            //处理Tags
            tags = result.Format?.Tags;
            // Media shorter than 1 s, or with no audio stream, is rejected because every later
            // step needs an audio track.
            if(duration?.TotalSeconds<1 || !result.AudioStreams.Any())
            {
                throw Oops.Bah(ErrorCodes.ReadMediaInfoError).WithData(filePath);
            }
            //获取文件名字

            var fileInfo = new FileInfo(filePath);

            // Duration is returned both as a TimeSpan and in milliseconds, together with a new
            // GUID in "N" format (32 hex digits, no hyphens).
            return new { Hash= hash, Duration= duration, Tags= tags, DurationMs= (duration?.TotalMilliseconds??0), FileName=Path.GetFileName(filePath) ,FileSize= fileInfo.Length,TaskGuid= Guid.NewGuid().ToString("N")   };
        }

        /// <summary>
        /// 开始任务
        /// </summary>
        [HttpPost]
        public async Task<TaskCoreState> StartAsync(TaskCoreStartRequest request)
        {
            await TaskCore.StartAsync(request.List, request.Config, _hubContext);
            // Returns TaskCore's state right after starting, so the caller can see whether the run
            // began.
            return TaskCore.GetState();
        }

        /// <summary>
        /// 停止任务
        /// </summary>
        [HttpPost]
        public async Task StopAsync()
        {
            // Passes true to TaskCore.StopAsync, whereas TaskWork passes false when a batch ends.
            await TaskCore.StopAsync(true);
        }

        public string GetTranslationInfo()
        {
            return TaskCore.TranslationInfo;
        }

    }
}
