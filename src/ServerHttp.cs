/*
 * Sends authenticated JSON POST requests to the remote server configured in TaskCore.Config. Each
 * call uses a new HttpClient carrying the configured bearer token and language. TaskCore.Config
 * must be set first, through SetConfig or StartAsync, or reading its fields throws.
 */
using Engine.Application.Taskmgr;
using Furion.DynamicApiController;
using Furion.FriendlyException;
using Furion.UnifyResult;
using Q.Subtitle.Common.Model;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace Engine.Application;

public class ServerHttp
{
    /// <summary>
    /// 远程过滤任务
    /// </summary>
    /// <param name="req"></param>
    /// <returns></returns>
    public static async Task<TaskNeedRun> TaskNeedRun(TaskNeedRunRequest req)
    {
        using HttpClient hc = new HttpClient();
        hc.DefaultRequestHeaders.Add("Authorization", "Bearer " + TaskCore.Config.Token);
        hc.DefaultRequestHeaders.Add("Accept-Language", TaskCore.Config.Language);
        // ServerBaseUrl is joined by plain string concatenation, so it must end with a slash for
        // the path to resolve.
        var response = await hc.PostAsJsonAsync(TaskCore.Config.ServerBaseUrl + "api/user/task-need-run@4", req);
        if (response.StatusCode == HttpStatusCode.OK)
        {
            RESTfulResult<TaskNeedRun> result = await response.Content.ReadFromJsonAsync<RESTfulResult<TaskNeedRun>>();
            // A 200 reply whose envelope reports failure falls through to the same network error
            // as a non-200 status.
            if (result.Succeeded)
            {
                return result.Data;
            }
        }
        throw Oops.Oh(ErrorCodes.Network_RequestFail);
    }

    /// <summary>
    /// 万能翻译接口
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    public static async Task<RESTfulResult<TranslationListResult>> TranslationList(TranslationListRequest request)
    {
        using HttpClient hc = new HttpClient();
        hc.DefaultRequestHeaders.Add("Authorization", "Bearer " + TaskCore.Config.Token);
        hc.DefaultRequestHeaders.Add("Accept-Language", TaskCore.Config.Language);
        var response = await hc.PostAsJsonAsync(TaskCore.Config.ServerBaseUrl + "api/translation-v2/translation-list", request);
        if (response.StatusCode == HttpStatusCode.OK)
        {
            RESTfulResult<TranslationListResult> result = await response.Content.ReadFromJsonAsync<RESTfulResult<TranslationListResult>>();
            // Unlike TaskNeedRun, the envelope is returned without checking Succeeded, so callers
            // must inspect it; only a non-200 status throws.
            return result;
        }

        throw Oops.Oh(ErrorCodes.Network_RequestFail);
    }
}
