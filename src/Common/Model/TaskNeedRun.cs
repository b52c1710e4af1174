namespace Q.Subtitle.Common.Model;

/// <summary>
/// 远程检查任务是否可运行
/// </summary>
public class TaskNeedRunRequest
{
    /// <summary>
    /// 时长（秒）
    /// </summary>
    public long Duration { get; set; }
    public string Hash { get; set; }
    public string Name { get; set; }
    public string TaskGuid { get; set; }
}

public class TaskNeedRun
{
    public bool IsNeedRun { get; set; }
    /// <summary>
    /// 不可运行时的原因
    /// </summary>
    public string Info { get; set; }
}
