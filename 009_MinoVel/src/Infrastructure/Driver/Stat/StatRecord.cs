/*
 * Holds the latest value of one statistics parameter with its format, debug level, UTC timestamp
 * and a sequence number.
 */
using System;

namespace MinoVel.Infrastructure.Driver.Stat
{
    public class StatRecord<ID> where ID : IComparable
    {
        /// <summary>
        /// The field is static in a generic class, so each closed type, such as
        /// StatRecord&lt;int&gt;, has its own counter shared by all its records.
        /// </summary>
        private static Counter cnt = new Counter();

        private StatRecord()
        {
            this.Sequence = cnt.Next();
        }
        public StatRecord(ID paramID, FormatType formatType, DebugLevels debuglevel)
            : this()
        {
            this.ParamID = paramID;
            this.FormatType = formatType;
            this.DebugLevel = debuglevel;
        }

        public ID ParamID { get; private set; }
        public ulong Sequence { get; private set; }
        public string Value { get; private set; }
        public DateTime TimeStamp { get; private set; }
        public DebugLevels DebugLevel { get; private set; }

        public void SetVQT(string value, string quality)
        {
            // Each update draws a fresh number, so the most recently written record of this ID
            // type has the highest Sequence.
            this.Sequence = cnt.Next();
            this.Value = value;
            this.TimeStamp = DateTime.UtcNow;
         }

        public FormatType FormatType { get; private set; }
    }
}
