// Stands in for Sentry.Log4Net (crash reports): what reaches the appender's threshold is written to the updater's log.
using log4net.Appender;
using log4net.Core;
using QuareFen.Logging;

namespace Sentry.Log4Net
{
    public class SentryAppender : AppenderSkeleton
    {
        protected override void Append(LoggingEvent loggingEvent) =>
            Log.WriteRelease("Sentry", $"{loggingEvent.Level} {loggingEvent.RenderedMessage} {loggingEvent.ExceptionObject}");
    }
}
