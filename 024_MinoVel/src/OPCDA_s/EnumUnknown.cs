using MinoVel.OPC.Infrastructure;
using MinoVel.OPCDA_;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System;

namespace MinoVel.OPCDA_s
{
    /// <summary>
    /// Перечислитель объектов (групп сервера) для клиента, как EnumString для строк.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class EnumUnknown : IEnumUnknown
    {
        private object locker = new object();
        private List<object> m_objects = new List<object>();
        private int m_index = 0;

        internal EnumUnknown(IDictionary objects)
        {
            // Без источника - пустой список; объекты копируются.
            if (objects != null)
                foreach (var obj in objects.Values)
                    m_objects.Add(obj);
        }

        private EnumUnknown(IEnumerable<object> objects)
        {
            m_objects.AddRange(objects);
        }

        public ResultIDs Skip(int celt)
        {
            m_index = Math.Min(m_index + celt, m_objects.Count);
            return ResultIDs.S_OK;
        }

        public ResultIDs Clone(out IEnumUnknown ppenum)
        {
            lock (locker)
            {
                ppenum = new EnumUnknown(m_objects);
                return ResultIDs.S_OK;
            }
        }

        public ResultIDs Reset()
        {
            m_index = 0;
            return ResultIDs.S_OK;
        }

        public ResultIDs Next(int celt, object[] rgelt, out int pceltFetched)
        {
            pceltFetched = 0;
            try
            {
                if (rgelt == null)
                    return ResultIDs.E_INVALIDARG;
                if (m_index >= m_objects.Count)
                    return ResultIDs.S_FALSE;

                for (int ii = 0; ii < m_objects.Count - m_index && ii < celt; ii++)
                {
                    rgelt[ii] = m_objects[m_index + ii];
                    pceltFetched++;
                }

                m_index += pceltFetched;
                return ResultIDs.S_OK;
            }
            catch (Exception ex)
            {
                OpcDebug.debug(this, "Enum Unknown: IEnumUnknown.Next(" + celt + ", out) finished e_fail (" + ex.Message + ")");
                return ResultIDs.E_FAIL;
            }
        }
    }
}
