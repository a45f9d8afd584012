using MinoVel.Agent.Pipes;
using log4net.Appender;
using log4net.Core;

namespace MinoVel.Agent.Logs
{
    public class PipeAppender : AppenderSkeleton
    {
        // Taken at each event, not when log4net makes the appender: the Manager names its pipe
        // (PipeServer.ComponentId) only after log4net is configured.
        public static PipeServer Server { get { return PipeServer.Instance; } }

        protected override void Append(LoggingEvent loggingEvent)
        {
            var msg = loggingEvent.RenderedMessage;
            var e = loggingEvent.ExceptionObject;
            while (e != null)
            {
                msg += " - " + e.Message;
                e = e.InnerException;
            }
            try
            {
                Server.SendLog(loggingEvent.Level, msg, loggingEvent.LoggerName, loggingEvent.TimeStamp, loggingEvent.ThreadName);
            }
            catch
            {
            }
        }
    }
}
