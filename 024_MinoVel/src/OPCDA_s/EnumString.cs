/*
 * Serves a fixed list of strings through the IEnumString enumerator interface, copying them from
 * the input at construction so later changes to the source do not affect it. A single cursor,
 * m_index, is shared by Next, Skip and Reset: Next copies strings from the cursor into the
 * caller's array and advances it, Skip moves it forward, and Reset returns it to the start.
 * Exceptions are caught, logged through OpcDebug and turned into result codes.
 */
using MinoVel.OPC.Infrastructure;
using MinoVel.OPCDA_;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System;

namespace MinoVel.OPCDA_s
{
    [ClassInterface(ClassInterfaceType.None)]
    public class EnumString : IEnumString
    {
        private object locker = new object();
        private List<String> m_strings = new List<String>();
        /// <summary>
        /// Position of the next string Next will return; Skip keeps it no larger than the list
        /// count.
        /// </summary>
        private int m_index = 0;

        //================================================================

        internal EnumString(IEnumerable<String> strings)
        {
            // A null source yields an empty enumerator, so the first Next returns S_FALSE.
            if (strings != null) m_strings.AddRange(strings);
        }

        //================================================================

        public ResultIDs Skip(int celt)
        {
            try
            {
                m_index += celt;
                // Skipping past the end leaves the cursor at the count; for example, with 3
                // strings, index 2 and Skip(5), the cursor becomes 3.
                if (m_index > m_strings.Count)
                {
                    m_index = m_strings.Count;
                }
                return ResultIDs.S_OK;
            }
            catch (Exception ex)
            {
                OpcDebug.debug(this, "Enum String: IEnumString.Skip(" + celt + ") finished S_FALSE. (" + ex.Message + ")");
                return ResultIDs.S_FALSE;
            }
        }

        //================================================================

        public ResultIDs Clone(out IEnumString ppenum)
        {
            lock (locker)
            {
                try
                {
                    // The copy gets its own list and a cursor starting at 0, so advancing it never
                    // moves this one.
                    ppenum = new EnumString(m_strings);
                    return ResultIDs.S_OK;
                }
                catch (Exception ex)
                {
                    OpcDebug.debug(this, "Enum String: IEnumString.Clone(out) error: " + ex.Message);
                    ppenum = null;
                    return ResultIDs.E_FAIL;
                }
            }
        }

        //================================================================

        public ResultIDs Reset()
        {
            try
            {
                m_index = 0;
                return ResultIDs.S_OK;
            }
            catch (Exception ex)
            {
                OpcDebug.debug(this, "Enum String: IEnumString.Reset() finished S_FALSE (" + ex.Message + ")");
                return ResultIDs.S_FALSE;
            }
        }

        //================================================================

        public ResultIDs Next(int celt, string[] rgelt, out int pceltFetched)
        {
            pceltFetched = 0;

            try
            {
                if (rgelt == null)
                {
                    return (ResultIDs.E_INVALIDARG);
                }

                // When the cursor is at or past the end, nothing is written and pceltFetched stays
                // 0.
                if (m_index >= m_strings.Count)
                {
                    return ResultIDs.S_FALSE;
                }

                // Copies the smaller of celt and the remaining count; with 5 strings, index 3 and
                // celt 4, two strings go into rgelt[0] and rgelt[1].
                for (int ii = 0; ii < m_strings.Count - m_index && ii < celt; ii++)
                {
                    rgelt[ii] = m_strings[m_index + ii];
                    pceltFetched++;
                }

                // Advancing by the fetched count lets the next call continue where this one
                // stopped.
                m_index += pceltFetched;

                return ResultIDs.S_OK;
            }
            catch (Exception ex)
            {
                OpcDebug.debug(this, "Enum String: IEnumString.Next(" + celt + ", " + rgelt + ", out) finished e_fail (" + ex.Message + ")");
                return ResultIDs.E_FAIL;
            }
        }
    }
}
