// Stand-in for the Furion framework (not served): error codes, Oops and the filter that answers them as
// a RESTfulResult (Bah: 400, Oh: 500) whose Errors is the code's text, localized with its arguments.
using System.Reflection;
using Furion.Localization;
using Furion.UnifyResult;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Furion.FriendlyException;

[AttributeUsage(AttributeTargets.Enum)]
public class ErrorCodeTypeAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Field)]
public class ErrorCodeItemMetadataAttribute(string errorMessage) : Attribute
{
    public string ErrorMessage { get; } = errorMessage;
}

public class AppFriendlyException(string message, object errorCode, int statusCode) : Exception(message)
{
    public object ErrorCode { get; } = errorCode;
    public int StatusCode { get; } = statusCode;
    public object ErrorData { get; private set; }

    public AppFriendlyException WithData(object data)
    {
        ErrorData = data;
        return this;
    }
}

public static class Oops
{
    public static AppFriendlyException Oh(object errorCode, params object[] args) => Create(errorCode, 500, args);

    public static AppFriendlyException Bah(object errorCode, params object[] args) => Create(errorCode, 400, args);

    private static AppFriendlyException Create(object errorCode, int statusCode, object[] args)
    {
        var key = errorCode.GetType().GetField(errorCode.ToString())?.GetCustomAttribute<ErrorCodeItemMetadataAttribute>()?.ErrorMessage ?? errorCode.ToString();
        return new AppFriendlyException(L.Text[key, args], errorCode, statusCode);
    }
}

internal class FriendlyExceptionFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        if (context.Exception is not AppFriendlyException ex) return;
        context.Result = new ObjectResult(new RESTfulResult<object>
        {
            StatusCode = ex.StatusCode,
            Succeeded = false,
            Errors = ex.Message,
            Data = ex.ErrorData
        }) { StatusCode = ex.StatusCode };
        context.ExceptionHandled = true;
    }
}
