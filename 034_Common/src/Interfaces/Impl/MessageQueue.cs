/*
 * Adapts a byte-level native queue to object values: Enqueue serializes through the injected
 * converter, and Top, Select and the filtered Clear deserialize. Predicates see each entry as a
 * MessageQueueObject built from its deserialized data and the native entry's added time. Dequeue,
 * the unfiltered Clear and Dispose pass straight through.
 */
using System;
using System.Collections.Generic;
using Common.Converters;

namespace Common.Interfaces.Impl
{
    public class MessageQueue: IMessageQueue
    {
        private readonly INativeMessageQueue _q;
        private readonly IConverter _conv;

        public MessageQueue(IConverter conv, INativeMessageQueue q)
        {
            _q = q;
            _conv = conv;
        }

        public void Enqueue(object obj)
        {
            _q.Enqueue(_conv.Serialize(obj));
        }

        public object[] Top(int qty)
        {
            var nativeTop = _q.Top(qty);
            var arr = new object[nativeTop.Length];
            // The result keeps the native top's length and order. An entry the converter cannot
            // read becomes null at its index instead of failing the whole batch.
            for(var i=0; i<arr.Length; i++)
            {
                try
                {
                    arr[i] = _conv.Deserialize(nativeTop[i]);
                }
                catch
                {
                    arr[i] = null;
                }                
            }
            return arr;
        }

        public IEnumerable<object> Select(Predicate<IMessageQueueObject> f)
        {
            IList<object> result = new List<object>();
            // Each entry is deserialized once for the predicate and again for the result. Only the
            // second step is caught, so a converter exception inside the predicate propagates out
            // of Select.
            foreach (var t in _q.Select(x => f.Invoke(new MessageQueueObject(_conv.Deserialize(x.Data), x.AddedTime))))
            {
                try
                {
                    result.Add(_conv.Deserialize(t));
                }
                catch
                {
                    result.Add(null);
                }
            }
            return result;
        }

        public void Dequeue(int qty)
        {
            _q.Dequeue(qty);
        }

        public void Clear()
        {
            _q.Clear();
        }

        public void Dispose()
        {
            _q.Dispose();
        }

        public void Clear(Predicate<IMessageQueueObject> f)
        {
            // The filter wraps entries the same way as in Select. There is no catch here, so a
            // converter exception ends the call.
            _q.Clear(x => f.Invoke(new MessageQueueObject(_conv.Deserialize(x.Data), x.AddedTime)));
        }

        /// <summary>
        /// Gives callers the raw native queue, whose serialized entries bypass the converter.
        /// </summary>
        public INativeMessageQueue BaseQueue
        {
            get
            {
                return _q;
            }
        }
    }
}
