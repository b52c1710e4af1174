/*
 * Hosted background loop that runs queued tasks. Once a second it refreshes TaskCore's language.
 * While TaskCore is not 未运行, it takes every task still in state 未运行 and runs them one at a time
 * with TaskRunGpu or TaskRunCpu, as configured. A failure marks only that task 失败, and a
 * cancellation aborts the batch. After each batch, or on a pending cancel, it completes
 * TaskCore.TaskCompletion and stops TaskCore with false.
 */
using Engine.Application.EngineMessageHub;
using Engine.Application.Model;
using Furion;
using Furion.Localization;
using Furion.Logging;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Engine.Application.Taskmgr
{
    /// <summary>
    /// 工作流
    /// </summary>
    public class TaskWork : BackgroundService
    {
        private readonly ILogger<TaskWork> _logger;
        private readonly IServiceScopeFactory _scopeFactory;
        private DateTime _nextRunTime = DateTime.Now;
        public TaskWork(ILogger<TaskWork> logger, IServiceScopeFactory scopeFactory)
        {
            this._logger = logger;
            _scopeFactory = scopeFactory;
           
        }

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogError("TaskWork Stop");
            return base.StopAsync(cancellationToken);
        }
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // One scope is created for the whole loop and is disposed only when ExecuteAsync
            // exits.
            using var scope = _scopeFactory.CreateScope();

            var _hub = scope.ServiceProvider.GetRequiredService<IHubContext<MessageHub>>();

            while (true)
            {
                if (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                else
                {
                    try
                    {
                        // The one-second delay sets the polling interval and runs before every
                        // check, including while TaskCore is idle.
                        await Task.Delay(1000);
                        TaskCore.SetLanguage();
                        if(TaskCore.GetState() == TaskCoreState.未运行)
                        {
                            continue;
                        }
                        // The list is taken before running, so tasks added during this batch wait
                        // for a later tick.
                        var taskList = TaskCore.GetTasks().Where(i => i.State == TaskState.未运行).ToList();

                        // A pending cancel ends the run without starting anything: completion is
                        // signalled and TaskCore is stopped.
                        if (TaskCore.CancelToken.IsCancellationRequested)
                        {
                            TaskCore.TaskCompletion.TrySetResult();
                            await TaskCore.StopAsync(false);
                            continue;
                        }

                        foreach (var item in taskList)
                        {

                            try
                            {
                                //启动
                                TaskRunBase run = null;
                                // Config.IsGpu is read for each task to pick the runner.
                                if (TaskCore.Config.IsGpu)
                                {
                                    run = new TaskRunGpu(item);
                                }
                                else
                                {
                                    run = new TaskRunCpu(item);
                                }
                                await run.StartAsync();
                            }
                            catch (TaskCanceledException)
                            {
                                //任务将终止
                                TaskCore.TaskCompletion.TrySetResult();
                                // Rethrowing leaves the foreach, skipping the remaining tasks and
                                // the end-of-batch stop. The outer catch swallows it and polling
                                // continues.
                                throw;

                            }
                            catch (TaskException tex)
                            {

                                // Only exceptions flagged IsLog are sent to the hub and the log,
                                // along with any inner exception. Every TaskException still sets
                                // the task's Info and its 失败 state.
                                if (tex.IsLog)
                                {
                                    await MessageHubHelper.SendLog(TaskCore.Hub, LogLevel.Error, tex.Message, tex);
                                    Log.Error("task2", tex);
                                    if (tex.InnerException != null)
                                    {
                                        await MessageHubHelper.SendLog(TaskCore.Hub, LogLevel.Error, tex.Message, tex.InnerException);
                                        Log.Error("taskInnerException", tex.InnerException);

                                    }
                                }

                                item.Info = tex.Message;
                                item.State = TaskState.失败;
                                await MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, item);
                            }
                            catch (Exception ex)
                            {

                                // Unexpected errors show the localized UnknownError text to the
                                // user, while the full exception goes only to the log.
                                item.Info = L.Text["UnknownError"];
                                item.State = TaskState.失败;
                                await MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, item);

                                Log.Error("UnknownError", ex);
                            }
                        }

                        //完成通知
                        TaskCore.TaskCompletion.TrySetResult();
                        // Signals completion and stops TaskCore after every finished batch, even
                        // when all its tasks failed.
                        await TaskCore.StopAsync(false);
                    }
                    catch (TaskCanceledException) { }
                    catch (Exception ex)
                    {
                        // Any other error is logged, and the loop continues on the next tick.
                        _logger.LogError(ex, "任务线程:" + ex.ToString());
                    }
                }
            }
        }


    }
}
