using System;

namespace MinoVel.Agent.Pipes
{
    public class LogTransmissionUnit
    {
        public Guid componentId;
        public string logSender;
        public string logMessage;
        public DateTime logTime;
        public int logLevel;
        public string Thread;
    }
}
