using Engine.Application.Taskmgr;

namespace Engine.Application.Plugin
{
    public class PluginVoiceProgress
    {

        /// <summary>
        /// 当前文件进度
        /// </summary>
        public int Progress { get; set; }
        /// <summary>
        /// Percent across all files, 0–100.
        /// </summary>
        public int TotalProgress { get; set; }
        /// <summary>
        /// 当前文件
        /// </summary>
        public int Index { get; set; }
        /// <summary>
        /// 总文件数
        /// </summary>
        public int Count { get; set; }
        /// <summary>
        /// 结果
        /// </summary>
        public bool IsSuccess { get; set; }
        /// <summary>
        /// Last token of the tool's progress line, for example "1.33seconds/s".
        /// </summary>
        public string? Speed { get; set; }
    }
}
