/*
 * Pushes background task progress to SignalR clients and remembers the latest message per task id.
 * SendTaskProgress stores the message, then sends it as "TaskProgress" to the group named after
 * the task id. A timer started in the constructor runs every minute, starting one minute in, and
 * drops entries older than five minutes.
 */
using System.Collections.Concurrent;

using Microsoft.AspNetCore.SignalR;

namespace Talrenia.WebJobs.SignalR;
public class TaskProgressHubClient
{
    private readonly IHubContext<TaskProgressHub> hubContext;
    internal ConcurrentDictionary<string, BackgroundTaskMessage?> lastProgress = new ConcurrentDictionary<string, BackgroundTaskMessage?>();

    public TaskProgressHubClient(IHubContext<TaskProgressHub> hubContext)
    {
        this.hubContext = hubContext;
        CleanupTimer = new Timer(CleanupOldTasks, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }
    private readonly Timer CleanupTimer;

    private void CleanupOldTasks(object state)
    {
        foreach (var kvp in lastProgress)
        {
            // A null value makes this comparison false, so such entries are kept.
            if (kvp.Value?.timestamp < DateTimeOffset.UtcNow.AddMinutes(-5))
            {
                lastProgress.TryRemove(kvp.Key, out _);
            }
        }
    }

    public virtual async Task SendTaskProgress(BackgroundTaskHelperProgressEventArgs e)
    {
        lastProgress[e.TaskHelperProgress.taskId] = e.TaskHelperProgress;
        await hubContext.Clients
           .Groups(e.TaskHelperProgress.taskId)
           .SendAsync("TaskProgress", e.TaskHelperProgress);
    }
}
