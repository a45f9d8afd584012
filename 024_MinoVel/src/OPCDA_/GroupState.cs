/*
 * Holds the settings of one OPC group plus a public removed flag. A new group starts active, with
 * a zero client handle, update rate, keep-alive and deadband.
 */
namespace MinoVel.OPCDA_
{
    using System;

    public class GroupState : ICloneable
    {
        private int m_clientHandle = 0;
        private bool m_active = true;
        private int m_updateRate = 0;
        private int m_keepAlive = 0;
        private float m_deadband = 0f;

        public bool removed = false;

        public GroupState()
        {
        }

        public int ClientHandle
        {
            set { m_clientHandle = value; }
            get { return m_clientHandle; }
        }

        public bool Active
        {
            set { m_active = value; }
            get { return m_active; }
        }

        public int UpdateRate
        {
            set { m_updateRate = value; }
            get { return m_updateRate; }
        }

        public int KeepAlive
        {
            set { m_keepAlive = value; }
            get { return m_keepAlive; }
        }

        public float Deadband
        {
            set { m_deadband = value; }
            get { return m_deadband; }
        }

        /// <summary>
        /// MemberwiseClone copies every field, and since all of them are value types, changing the
        /// clone never alters the original.
        /// </summary>
        public virtual object Clone()
        {
            return MemberwiseClone();
        }
    }
}
