// Stand-in for the Furion framework (not served): Log, written to ASP.NET Core's logging.
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Furion.Logging;

public static class Log
{
    private static ILogger Logger => App.GetService<ILoggerFactory>()?.CreateLogger("Engine") ?? NullLogger.Instance;

    public static void Information(string message) => Logger.LogInformation("{Message}", message);

    public static void Error(string message, Exception ex = null) => Logger.LogError(ex, "{Message}", message);
}
