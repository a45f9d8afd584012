using MinoVel.Agent.Pipes;
using log4net.Appender;
using log4net.Core;

namespace MinoVel.Agent.Logs
{
    public class PipeAppender : AppenderSkeleton
    {
        public static PipeServer Server = PipeServer.Instance;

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
