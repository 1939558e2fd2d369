/*
 * Routes Quartz logging to the application's ILogger. The constructor opens a service scope and
 * resolves one logger from it, and each delegate from GetLogger writes timestamped messages at or
 * above LogLevel through that logger. The scope stays open until Dispose, which keeps the scoped
 * logger usable.
 */
using System;
using Quartz.Logging;
using Talrenia.Common.Helpers;

namespace Talrenia.WebJobs.QuartzJob;

public class ILoggerLogProvider : ILogProvider, IDisposable
{
    public Quartz.Logging.LogLevel LogLevel { get; set; } = Quartz.Logging.LogLevel.Info;

    private readonly IServiceScope serviceScope;
    private readonly Talrenia.Common.Helpers.ILogger _logger;

    public ILoggerLogProvider(IServiceProvider serviceProvider, Quartz.Logging.LogLevel logLevel = Quartz.Logging.LogLevel.Info)
    {
        serviceScope = serviceProvider.CreateScope();
        _logger = serviceScope.ServiceProvider.GetRequiredService<Talrenia.Common.Helpers.ILogger>();
        // Every message is tagged with this class's runtime type name as its source.
        _logger.Source = this.GetType().Name;
        LogLevel = logLevel;

    }
    /// <summary>
    /// The logger name is not used, so every delegate writes to the same logger.
    /// </summary>
    public virtual Logger GetLogger(string name)
    {
        return (level, func, exception, parameters) =>
        {
            // A null message factory is skipped; the delegate returns true either way.
            if (level >= LogLevel && func != null)
            {
                // The message is a format string only when parameters come with it; otherwise its
                // braces are plain text.
                string sMessage = "[" + DateTime.Now.ToLongTimeString() + "] [" + level + "] " + (parameters?.Length > 0 ? string.Format(func(), parameters) : func());
                // Every forwarded message goes out at Information level whatever its Quartz level,
                // which survives only as text inside the message.
                _logger.LogMessage(Talrenia.Common.Helpers.LogEntryErrorLevel.Information, sMessage);
            }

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

    public void Dispose()
    {
        serviceScope.Dispose();
    }
}
