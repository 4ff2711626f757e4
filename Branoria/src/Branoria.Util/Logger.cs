/*
 * Routes all logging through one log4net logger whose repository is configured once, in the static
 * constructor, with a single FixedSizeAppender. Each Logger method forwards to that logger. The
 * appender keeps the rendered lines in a static queue capped at MaxLines, dropping the oldest
 * lines first.
 */
using System.Collections.Concurrent;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;

namespace Branoria.Util
{
    /// <summary>
    /// The log of the tools: log4net, writing into <see cref="FixedSizeAppender"/>.
    /// </summary>
    public static class Logger
    {
        private static readonly ILog Log;

        static Logger()
        {
            var appender = new FixedSizeAppender
            {
                Layout = new PatternLayout("%date [%thread] %-5level %message")
            };
            appender.ActivateOptions();
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Logger).Assembly), appender);
            Log = LogManager.GetLogger(typeof(Logger));
        }

        public static bool IsInfoEnabled
        {
            get { return Log.IsInfoEnabled; }
        }

        public static void Info(object message)
        {
            Log.Info(message);
        }

        public static void InfoFormat(string format, params object[] args)
        {
            Log.InfoFormat(format, args);
        }

        public static void Fatal(object message)
        {
            Log.Fatal(message);
        }
    }

    /// <summary>
    /// Keeps the last <see cref="MaxLines"/> log lines in memory, for the Dump Log menu.
    /// </summary>
    public class FixedSizeAppender : AppenderSkeleton
    {
        public const int MaxLines = 10000;

        public static readonly ConcurrentQueue<string> LogDataQueue = new ConcurrentQueue<string>();

        protected override void Append(LoggingEvent loggingEvent)
        {
            LogDataQueue.Enqueue(RenderLoggingEvent(loggingEvent));
            string dropped;
            // Each append trims the queue back down to MaxLines. TryDequeue stops the loop if
            // another thread has already emptied the surplus.
            while (LogDataQueue.Count > MaxLines && LogDataQueue.TryDequeue(out dropped))
            {
            }
        }
    }
}
