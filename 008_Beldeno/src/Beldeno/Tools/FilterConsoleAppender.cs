using log4net.Appender;
using log4net.Core;
using System;
using System.Linq;

namespace Beldeno.Tools
{
    /// <summary>
    /// Выводит в консоль только те записи лога, в которых логгер входит в список AllowedSenders
    /// Значение в формате: "logger1;logger2"
    /// Логгеры пишутся в формате namespace.name 
    /// (совпадает с именем типа Logger<T>, создаваемого в функции [NamedLogger("namespace.name")])
    /// </summary>
    public class FilterConsoleAppender :  AppenderSkeleton
    {
        private string _allowedSenders;
        private string[] _allowedSendersMas;

        public string AllowedSenders
        {
            get { return _allowedSenders; }
            set
            {
                _allowedSenders = value;

                // An empty value or "all" in any case turns the filter off.
                if (string.IsNullOrEmpty(_allowedSenders) || _allowedSenders.ToLower() == "all")
                {
                    _allowedSendersMas = null;
                    return;
                }

                // Entries are trimmed and lower-cased because matching compares the lower-cased
                // logger name. Whitespace-only entries remain as blank names.
                _allowedSendersMas = _allowedSenders.Split(';').
                    Where(c => !string.IsNullOrEmpty(c)).
                    Select(c => c.ToLower().Trim()).
                    ToArray();
            }

        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            // A logger must match a whole listed name exactly. Child loggers of a listed namespace
            // are not let through.
            if (_allowedSendersMas != null && _allowedSendersMas.Contains(loggingEvent.LoggerName.ToLower()) == false)
            {
                return;
            }

            Console.Write(RenderLoggingEvent(loggingEvent));
            // The exception is written after the rendered event, so a layout that already renders
            // exceptions shows them twice.
            var exceptionString = loggingEvent.GetExceptionString();

            if (!string.IsNullOrEmpty(exceptionString))
                Console.WriteLine(exceptionString);
        }
    }


}
