using System;
using System.Linq;
using MinoVel.Agent.VMs;
using log4net.Appender;
using log4net.Core;

namespace MinoVel.Agent.Logs
{
    class WindowAppender : AppenderSkeleton
    {
        string _allowedSenders;
        private string[] _allowedSendersMas;

        public string AllowedSenders
        {
            get { return _allowedSenders; }
            set
            {
                _allowedSenders = value;
                if (string.IsNullOrEmpty(_allowedSenders) || _allowedSenders.ToLower() == "all")
                {
                    _allowedSendersMas = null;
                    return;
                }
                _allowedSendersMas = _allowedSenders.Split(';').Where(c => !String.IsNullOrEmpty(c)).Select(c => c.ToLower().Trim()).ToArray();
            }
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            if (!(_allowedSendersMas == null || _allowedSendersMas.Contains(loggingEvent.LoggerName.ToLower())))
                return;
            var msg = loggingEvent.RenderedMessage;
            var e = loggingEvent.ExceptionObject;
            while (e != null)
            {
                msg += " - " + e.Message;
                e = e.InnerException;
            }
            MainViewModel.Instance.AddLog(null, loggingEvent.LoggerName, loggingEvent.TimeStamp, msg, loggingEvent.Level,
                                          loggingEvent.ThreadName);
        }
    }
}
