using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UdpTransport.PacketTransport.Packets;

namespace UdpTransport.PacketTransport.PacketManagers
{
    /// <summary>
    /// Отправляемое сообщение, разбитое на части по размеру пакета (MTU). Часть отправляется
    /// повторно, пока получатель её не подтвердит.
    /// </summary>
    public class SendingMessage
    {
        private const int PacketServiceLength = 8;

        private static int _lastId = new Random().Next();

        private readonly int _partSize;
        private readonly bool[] _confirmed;
        private readonly int[] _sentCount;

        public SendingMessage(byte[] data, int mtu)
        {
            Data = data;
            CurrentId = Interlocked.Increment(ref _lastId);
            _partSize = Math.Max(1, mtu - DataPacket.HeaderLength - PacketServiceLength);
            var total = Math.Max(1, (data.Length + _partSize - 1) / _partSize);
            _confirmed = new bool[total];
            _sentCount = new int[total];
        }

        public byte[] Data { get; private set; }

        public int CurrentId { get; private set; }

        public int RetrySendedCount { get; private set; }

        public int RetryConfirmCount { get; private set; }

        public bool WaitForConfirm
        {
            get { return _confirmed.Any(c => !c); }
        }

        /// <summary>
        /// Пакеты первых windowSize неподтверждённых частей.
        /// </summary>
        public List<byte[]> GetNeedSendPackets(int windowSize)
        {
            var result = new List<byte[]>();
            for (var i = 0; i < _confirmed.Length && result.Count < windowSize; i++)
            {
                if (_confirmed[i]) continue;
                if (_sentCount[i]++ > 0) RetrySendedCount++;
                var offset = i * _partSize;
                result.Add(new DataPacket(Data, offset, Math.Min(_partSize, Data.Length - offset),
                    _confirmed.Length, i + 1, CurrentId).getPacket());
            }
            return result;
        }

        /// <summary>
        /// Подтверждает часть current (с 1) и все части до received включительно. Возвращает true,
        /// если подтверждена новая часть, т.е. можно отправлять следующие.
        /// </summary>
        public bool ConfirmPacket(int current, int received, int id)
        {
            if (id != CurrentId)
                return false;
            var confirmedNew = false;
            for (var i = 0; i < _confirmed.Length; i++)
            {
                if (!_confirmed[i] && (i + 1 == current || i + 1 <= received))
                {
                    _confirmed[i] = true;
                    confirmedNew = true;
                }
            }
            if (!confirmedNew) RetryConfirmCount++;
            return confirmedNew;
        }

        /// <summary>
        /// Соединение закрыто: сообщение отправляется заново целиком.
        /// </summary>
        public void Reset()
        {
            for (var i = 0; i < _confirmed.Length; i++)
                _confirmed[i] = false;
        }

        public double getPercentUploaded()
        {
            return 100.0 * _confirmed.Count(c => c) / _confirmed.Length;
        }
    }
}
