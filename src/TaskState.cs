/*
 * Bundles a background task's message, its running Task and its instance with a manual-reset wait
 * handle that starts unsignalled. The parameterless constructor creates a message with a fresh
 * GUID task id.
 */
namespace Talrenia.WebJobs;
public class TaskState
{
	public BackgroundTaskMessage? TaskInfo { get; set; }
	public System.Threading.Tasks.Task? task { get; set; }
	public IBackgroundTask? instance { get; set; }

	public EventWaitHandle WaitHandle { get; set; } = new EventWaitHandle(false, EventResetMode.ManualReset);
	public TaskState()
	{
		this.TaskInfo = new BackgroundTaskMessage() { taskId = Guid.NewGuid().ToString() };
	}
	public TaskState(BackgroundTaskMessage taskInfo)
	{
		this.TaskInfo = taskInfo;
	}
}
