/*
 * Counts how often each thread hits each named trace point and records the time of each thread's
 * last hit. Mark updates both tables, and AsString renders the counts as text. Every access
 * happens under a lock on Stats.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
namespace System
{
    /// <summary>
    /// Запись информации о моменте времени при трассировке картины выполнения программ
    /// </summary>
    public static class Waypoint
    {
        //структура данных Поток - COUNT=кол-во,WP=Точка трассировки
        private static Dictionary<string, Dictionary<string, int>> Stats = new Dictionary<string, Dictionary<string, int>>();
        /// <summary>
        /// Keyed by the same thread string as Stats; it holds the UTC time of the thread's last
        /// Mark.
        /// </summary>
        private static Dictionary<string, DateTime> Times = new Dictionary<string, DateTime>();

        /// <summary>
        /// Combines thread name, managed id, OS thread id and the thread's hash in hex; an unnamed
        /// thread gives a key starting with "[".
        /// </summary>
        private static string formatthread()
        {
            return Threading.Thread.CurrentThread.Name + "["+ Threading.Thread.CurrentThread.ManagedThreadId.ToString()+"/"+AppDomain.GetCurrentThreadId().ToString()+"] = "+Threading.Thread.CurrentThread.GetHashCode().ToString("X8");
        }
       /// <summary>
       /// Записать маркер
       /// </summary>
       /// <param name="name">Имя маркера,точки</param>
       /// <param name="sender">Объект по ссылке которого регистрируется сообщение</param>
       /// <returns>Кол-ву сообщений зарегом ОТ СТАРТА ПРОГРАММЫ</returns>
        public static int Mark(string name, Object sender)
        {
            lock (Stats)
            {
                
                
                string thread = formatthread();
                Times[thread] = DateTime.UtcNow;
                Dictionary<string, int> connection;
                if (!Stats.TryGetValue(thread, out connection))
                {
                    connection = new Dictionary<string, int>();
                    Stats.Add(thread, connection);
                }
                // Point key: the sender's hash in 8 hex digits, a dot, then the name, e.g.
                // "0001A2B3.PIM_While". Different senders are counted apart, and a null sender
                // uses the name alone.
                string tt = (sender == null ? "" : sender.GetHashCode().ToString("X8") + ".") + name;
                int count;
                if (!connection.TryGetValue(tt, out count))
                { count = 0; };
                // Returns the count after incrementing, so the first hit of a point on a thread
                // returns 1.
                connection[tt] = count = count + 1;
                return count;
            }
        }

        /// <summary>
        /// Builds the per-thread text with each thread's last-hit time, and swallows any exception.
        /// </summary>
        public static void StateToLog()
        {
            try
            {
                lock (Stats)
                {
                        string.Join("\r\n----------\r\n", Stats.Select(kp => kp.Key + " -" + Times[kp.Key].ToString("dd.MM.yyyy HH:mm:ss") + ":\r\n\t" + string.Join("\r\n\t", kp.Value.Select(kpi => kpi.Key + "=" + kpi.Value.ToString()))));
                    
                }
            } catch (Exception ex)
            {}
            
           
        }

        /// <summary>
        /// One block per thread, separated by a dashed line, with each point listed as key=count on
        /// a tab-indented line.
        /// </summary>
        public static String AsString()
        {
            lock (Stats)
            {
                return string.Join("\r\n----------\r\n", Stats.Select(kp => kp.Key + ":\r\n\t" + string.Join("\r\n\t", kp.Value.Select(kpi => kpi.Key + "=" + kpi.Value.ToString()))));      
            }
        }
    }
}
