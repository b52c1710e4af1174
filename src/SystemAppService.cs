/*
 * Exposes system utilities as HTTP endpoints through Furion's dynamic API controller: culture
 * switching, localized test text, the run directory, GPU adapter listing, file hashing, writing
 * subtitle files through SubtitleGenerate, and streaming a local video for preview. The culture
 * chosen in SetLangAsync is also stored in TaskCore.Config, so that TaskCore.SetLanguage can
 * reapply it when work starts.
 */
using Engine.Application.Model;
using Engine.Application.Taskmgr;
using Furion;
using Furion.DynamicApiController;
using Furion.Localization;
using Q.Subtitle.Common;
using Engine.Application.EngineMessageHub;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Q.Subtitle.Common.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Whisper;

namespace Engine.Application;

/// <summary>
/// 系统功能服务
/// </summary>
public class SystemAppService : IDynamicApiController
{
    private readonly IHubContext<MessageHub> _hubContext;
    public SystemAppService(IHubContext<MessageHub> hubContext)
    {
        _hubContext = hubContext;
    }

    public string GetDescription()
    {
        // Resolves the Test key through Furion's localizer for the current UI culture.
        return L.Text["Test"];
    }
    public string GetWork()
    {
        return AppDomain.CurrentDomain.BaseDirectory;
    }
    public async Task SetLangAsync(string culture)
    {
        //设置UI使用的多语言文化
        CultureInfo cultureInfo = new CultureInfo(culture);
        CultureInfo.CurrentUICulture = cultureInfo;
        CultureInfo.CurrentCulture = cultureInfo;
        // When no configuration has been loaded yet, the culture is applied here but not
        // remembered for TaskCore.
        if (TaskCore.Config != null)
        {
            TaskCore.Config.Language = culture;
        }
    }

    public string GetLang()
    {
        return L.Text["Test"];
    }

    [HttpPost]
    public async Task<string> Test()
    {
        var ip = App.HttpContext.GetRemoteIpAddressToIPv4();
        return AppDomain.CurrentDomain.BaseDirectory;
    }
    /// <summary>
    /// 快速生成本地文件的MD5
    /// </summary>
    /// <param name="path"></param>
    [HttpPost]
    public string QuickFileMd5(string path)
    {
        using QuickFileMd5 quick = new QuickFileMd5(path);
        return quick.QuickMd5();
    }

    /// <summary>
    /// 生成字幕
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    public bool SaveSubtitle(SaveSubtitleRequest request)
    {
        // The task's Subtitles are replaced by its InitSubtitles before generation, the same
        // hand-over StartAsync performs.
        request.Task.Subtitles = request.Task.InitSubtitles;
        SubtitleGenerate generator = new SubtitleGenerate(request.Task);
        generator.GenerateSubtitles(request.SavePath, request.FileName);
        return true;
    }
    /// <summary>
    /// 获取GPU列表
    /// </summary>
    /// <returns></returns>
    public List<string> GetGpuList()
    {
        // Materializes the Whisper library's adapter names into a List for the JSON response.
        return Library.listGraphicAdapters().ToList();
    }

    /// <summary>
    /// 预览视频
    /// </summary>
    /// <param name="localAddress"></param>
    /// <returns></returns>
    [HttpGet]
    public IActionResult GetVideo([FromQuery]string localAddress)
    {
        // The MIME type is always video/mp4, whatever the file's actual format.
        var fileType = "video/mp4";
        var fileStream = new FileStreamResult(File.OpenRead(localAddress), fileType);
        App.HttpContext.Response.Headers.Add("Content-Length", new FileInfo(localAddress).Length.ToString());
        // Range processing lets the player request byte ranges, so seeking works without
        // downloading the whole file; the result disposes the stream after the response is
        // written.
        fileStream.EnableRangeProcessing = true;
        return fileStream;
    }
}
