using System;
using Quartz.Logging;

namespace Talrenia.WebJobs.QuartzJob;

/// <summary>
/// Writes Quartz log lines of Info and above to the console, in local time.
/// </summary>
public class ConsoleLogProvider : ILogProvider
{
    public Logger GetLogger(string name)
    {
        return (level, func, exception, parameters) =>
        {
            if (level >= Quartz.Logging.LogLevel.Info && func != null)
            {
                // The extra parameters, when there are any, are format arguments for the message;
                // without them its braces are plain text.
                Console.WriteLine("[" + DateTime.Now.ToLongTimeString() + "] [" + level + "] " + (parameters?.Length > 0 ? string.Format(func(), parameters) : func()));
            }

            // Returning true reports the level as enabled, even for levels this writes nothing
            // for.
            return true;
        };
    }

    public IDisposable OpenNestedContext(string message)
    {
        throw new NotImplementedException();
    }

    public IDisposable OpenMappedContext(string key, object value, bool destructure = false)
    {
        throw new NotImplementedException();
    }
}
