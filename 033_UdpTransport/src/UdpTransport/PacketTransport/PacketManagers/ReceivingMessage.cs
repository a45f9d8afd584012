using System;
using System.Collections.Generic;
using System.Linq;

namespace UdpTransport.PacketTransport.PacketManagers
{
    /// <summary>
    /// Принимаемое сообщение: собирает части по номерам и копит номера для подтверждения.
    /// Собранное сообщение выдаётся один раз; повторы его частей только подтверждаются.
    /// </summary>
    public class ReceivingMessage
    {
        private int _id;
        private int? _deliveredId;
        private byte[][] _parts = new byte[0][];
        private int _received;
        private bool _repeated;
        private readonly List<int> _confirms = new List<int>();

        public int WindowSize { get; set; } = 1;

        public int RetryPackets { get; private set; }

        /// <summary>
        /// Сохраняет часть current (с 1) сообщения id и возвращает число частей, принятых подряд
        /// с первой.
        /// </summary>
        public int AddPacket(byte[] data, int total, int current, int id)
        {
            if (id != _id || total != _parts.Length)
            {
                if (id == _deliveredId)
                {
                    _repeated = true;
                    _confirms.Add(current);
                    return total;
                }
                _id = id;
                _parts = new byte[total][];
                _received = 0;
                RetryPackets = 0;
            }

            if (_parts[current - 1] == null)
            {
                _parts[current - 1] = data;
                _received++;
            }
            else
            {
                RetryPackets++;
                _repeated = true;
            }
            _confirms.Add(current);

            var inRow = 0;
            while (inRow < _parts.Length && _parts[inRow] != null) inRow++;
            return inRow;
        }

        public bool NeedSendConfirm
        {
            get { return _confirms.Count > 0 && (_confirms.Count >= WindowSize || _repeated || _received == _parts.Length); }
        }

        /// <summary>
        /// Номера частей, ещё не подтверждённые отправителю; чтение их сбрасывает.
        /// </summary>
        public int[] Confirms
        {
            get
            {
                var result = _confirms.ToArray();
                _confirms.Clear();
                _repeated = false;
                return result;
            }
        }

        public bool Full
        {
            get { return _parts.Length > 0 && _received == _parts.Length && _deliveredId != _id; }
        }

        /// <summary>
        /// Собранное сообщение; после чтения оно считается выданным.
        /// </summary>
        public byte[] Patch
        {
            get
            {
                if (!Full) return null;
                _deliveredId = _id;
                return _parts.SelectMany(p => p).ToArray();
            }
        }

        public double? getPercentDownloaded()
        {
            if (_parts.Length == 0) return null;
            return 100.0 * _received / _parts.Length;
        }
    }
}
