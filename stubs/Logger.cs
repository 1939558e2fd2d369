// Stand-in for the maker's Talrenia.Common.Helpers logger (not served by any registry): ILogger
// and LogEntryErrorLevel as this library calls them, written through Microsoft.Extensions.Logging.
using Microsoft.Extensions.Logging;

namespace Talrenia.Common.Helpers;

public enum LogEntryErrorLevel
{
    Information
}

public interface ILogger
{
    /// <summary>The category the messages are logged under.</summary>
    string? Source { get; set; }

    void LogMessage(LogEntryErrorLevel level, string message);
}

/// <summary>Register as Talrenia.Common.Helpers.ILogger; each message goes to the logger named by Source.</summary>
public class ExtensionsLogger : ILogger
{
    private readonly ILoggerFactory loggerFactory;

    public ExtensionsLogger(ILoggerFactory loggerFactory)
    {
        this.loggerFactory = loggerFactory;
    }

    public string? Source { get; set; }

    public void LogMessage(LogEntryErrorLevel level, string message)
    {
        loggerFactory.CreateLogger(Source ?? nameof(ExtensionsLogger)).Log(LogLevel.Information, "{Message}", message);
    }
}
