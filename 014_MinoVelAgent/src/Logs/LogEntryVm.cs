using System;

namespace MinoVel.Agent.Logs
{
    public class LogEntryVm
    {
        public LogEntryVm(string sender, DateTime timeStamp, string message, string level, string thread)
        {
            Sender = sender;
            TimeStamp = timeStamp;
            Message = message;
            Level = level;
            Thread = thread;
        }

        public string Sender {get; private set;}

        public DateTime TimeStamp { get; private set; }

        public string Message {get; private set;}

        public string Level { get; private set; }

        public string Thread { get; private set; }

        public override string ToString()
        {
            return Sender + " " + Message + "  " + TimeStamp;
        }
    }
}
