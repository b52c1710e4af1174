namespace Q.Subtitle.Common.Model;

/// <summary>
/// 批量翻译请求
/// </summary>
public class TranslationListRequest
{
    /// <summary>
    /// 原始语言
    /// </summary>
    public string Form { get; set; }
    /// <summary>
    /// 目标语言
    /// </summary>
    public string To { get; set; }
    public List<string> TextList { get; set; }
    public string FileMd5 { get; set; }
    public bool IsGpt { get; set; }
    public int ErrorCount { get; set; }
}

public class TranslationListResult
{
    public bool IsSuccess { get; set; }
    public bool IsCanRetry { get; set; }
    /// <summary>
    /// 出错时的信息，如 "[wait]30s"
    /// </summary>
    public string Result { get; set; }
    /// <summary>
    /// 按请求顺序的译文
    /// </summary>
    public List<string> ResultList { get; set; }
    public bool IsGpt { get; set; }
}
