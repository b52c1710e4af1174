namespace Engine.Application.Model
{
    /// <summary>
    /// SavePath is used as given; no subfolder is added.
    /// </summary>
    public class SaveSubtitleRequest
    {
        /// <summary>
        /// 任务
        /// </summary>
        public TaskModel? Task { get; set; }
        /// <summary>
        /// 保存路径，不存入文件夹
        /// </summary>
        public string? SavePath { get; set; }
        /// <summary>
        /// 保存文件名
        /// </summary>
        public string? FileName { get; set; }
    }
}
