/*
 * A log4net appender that passes rendered messages from the logger named by LOG_NAME to one shared
 * DebugPusher, once SetPusher has supplied it.
 */
using log4net.Appender;
using log4net.Core;



namespace MinoVel.Service.Tools
{
    public sealed class DebugAppender : AppenderSkeleton
    {
        private const string LOG_NAME = "CompileHelper";

        private static DebugPusher _pusher;

        
        protected override void Append(LoggingEvent loggingEvent)
        {
            if (loggingEvent.LoggerName != LOG_NAME) return;
            if (_pusher == null) return;

            _pusher.AddMessage(loggingEvent.RenderedMessage);
        }


        public static void SetPusher(DebugPusher pusher)
        {
            // Only the first pusher is kept and later calls are ignored; messages logged before
            // that are dropped.
            if (_pusher != null) return;

            _pusher = pusher;
        }
    }
}
