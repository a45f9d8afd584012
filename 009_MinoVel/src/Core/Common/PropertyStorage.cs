/*
 * Tracks named properties. RegisterProperty queues a name with its tags as pending. RegisterObject
 * then matches pending names against a node's properties by tag and stores each match with its
 * current value. After that, CheckFor updates stored values from incoming batches. Changes raise
 * ValuesChanged. When a data client is given, its ValuesChanged events feed CheckFor, and
 * SendValue can send through it. The resolved and pending dictionaries are locked separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Data;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Security;
using MinoVel.Infrastructure.Value;

namespace MinoVel.Core.Common
{
    public sealed class PropertyStorage
    {
        readonly IDataClient _dataClient;
        /// <summary>
        /// Resolved properties keyed by property id. A name moves here from _notFound once
        /// RegisterObject finds a matching property.
        /// </summary>
        readonly Dictionary<Guid, PropertyStorageItem> _items = new Dictionary<Guid, PropertyStorageItem>();
        /// <summary>
        /// Registered names still waiting for a matching property, each with the tags to look for.
        /// </summary>
        readonly Dictionary<string, string[]> _notFound = new Dictionary<string, string[]>();

        // ReSharper disable InconsistentlySynchronizedField

        public PropertyStorage(IDataClient dataClient = null)
        {
            // With no client, values change only through CheckFor, and SendValue sends only
            // through a given sendAction.
            _dataClient = dataClient;

            if (dataClient != null)
                dataClient.ValuesChanged += DataClientValuesChanged;
        }

        public void RegisterProperty(string propName, params string[] tags)
        {
            if (string.IsNullOrEmpty(propName))
                throw new ArgumentNullException("propName");

            // With no tags, the name is the only tag. For example, RegisterProperty("Temp") looks
            // for tag "Temp".
            if (!tags.Any())
                tags = new[] {propName};

            lock (_items)
            {
                // Rejects a name that is already resolved or already pending. Only names are
                // compared, not tags.
                if (_items.Values.FirstOrDefault(v => v.Name == propName) != null)
                    throw new ArgumentException("Свойство с таким именем уже добавлено");
            }

            lock (_notFound)
            {
                if (_notFound.ContainsKey(propName))
                    throw new ArgumentException("Свойство с таким именем уже добавлено");

                _notFound.Add(propName, tags);
            }
        }

        public void RegisterObject(Node node)
        {
            Dictionary<string, string[]> notFoundCopy;

            lock (_notFound)
            {
                // Loops over a copy so pending names can be removed inside the loop without
                // breaking the enumeration.
                notFoundCopy = new Dictionary<string, string[]>(_notFound);
            }

            foreach (var kv in notFoundCopy)
            {
                // Takes the first node property for which any pending tag passes MatchTag.
                var prop = node.Properties.FirstOrDefault(pr => kv.Value.Any(pr.MatchTag));

                if (prop != null)
                {
                    lock (_items)
                    {
                        // If the property is already stored under another name, this one is
                        // skipped and stays pending for later nodes.
                        if (_items.ContainsKey(prop.Id))
                            continue;

                        _items.Add(prop.Id, new PropertyStorageItem
                                                {
                                                    Name = kv.Key,
                                                    ProertyId = prop.Id,
                                                    Tags = kv.Value,
                                                    Value = prop.Value
                                                });
                    }

                    // Raised with no old value, so handlers see the first value found as a change.
                    RaiseValuesChanged(kv.Key, prop.Value);

                    lock (_notFound)
                    {
                        // Removed only after a match, so unmatched names wait for the next
                        // RegisterObject call.
                        _notFound.Remove(kv.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Проверяет значения на актуальность(сравнивая с сущесвующими), и если нет выставляет новые, оповещает обработчиков изменения.
        /// </summary>
        /// <param name="values">Проверяемые значения.</param>
        public void CheckFor(IEnumerable<PropertyValue> values)
        {
            lock (_items)
            {
                foreach (var val in values)
                {
                    PropertyStorageItem item;
                    // Ids that are not resolved are ignored. A stored null value counts as stale.
                    // For example, stored A and incoming B with !A.Equals(B) sets B and raises
                    // (name, B, A).
                    var contains = _items.TryGetValue(val.PropertyId, out item);
                    var isActual = item != null
                                   && item.Value != null
                                   && item.Value.Equals(val);

                    if (contains && !isActual)
                    {
                        var old = item.Value;
                        item.Value = val;
                        // Raised while the _items lock is held, so handlers run inside it.
                        RaiseValuesChanged(item.Name, item.Value, old);
                    }
                }
            }
        }

        public IEnumerable<Guid> GetProps()
        {
            // Returns the dictionary's live key view, not a copy.
            return _items.Keys;
        }

        /// <summary>
        /// Выставить новое значение и отправить изменение.
        /// </summary>
        /// <param name="propName">Имя свойства, для которого выставляется значение.</param>
        /// <param name="value">Значение.</param>
        /// <param name="sendAction">Действие отправки.</param>
        /// <param name="userId">Id пользователя, инициализировавшего действие.</param>
        /// <returns>Значение, которое будет отправлено.</returns>
        public PropertyValue SendValue(string propName, object value
            , Action<PropertyValue> sendAction = null, Guid? userId = null)
        {
            if (value == null || string.IsNullOrEmpty(propName))
                return null;

            PropertyValue sendValue;
            PropertyStorageItem item;

            lock (_items)
            {
                // Only resolved names are found. Pending or unknown names return null.
                item = _items.Values.FirstOrDefault(v => v.Name == propName);

                if (item == null)
                    return null;

                // An unchanged raw value returns null and sends nothing. For example, stored 5
                // with value 5 of the same type returns null, while 6 builds a new PropertyValue.
                if (item.Value != null && Equals(item.Value.ValueContainer.GetObject(), value))
                    return null;

                var propId = item.ProertyId;
                var valContainer = ValueContainer.Parse(value, false);

                // The item itself isn't updated. Its value changes only when the new value comes
                // back through CheckFor. A missing userId falls back to SystemUser.
                sendValue = PropertyValue.Create(propId, valContainer, null, Quality.GOOD_LOCAL_OVERRIDE
                    , null, userId ?? SecurityConstants.SystemUser);
            }

            // A given sendAction takes the place of the data client. With neither, the value is
            // returned unsent.
            if (sendAction != null)
            {
                sendAction(sendValue);
            }
            else if (_dataClient != null)
            {
                _dataClient.SendPropertyChangedRequest(new [] {sendValue});
            }

            return sendValue;
        }

        public Guid? FindPropertyId(params string[] tags)
        {
            string name;
            PropertyStorageItem item;

            lock (_items)
            {
                name = null;

                // A single tag is also tried as a name. With several tags, name stays null and
                // matches nothing, so the Tags list must equal them in order. For example,
                // ("a","b") needs Tags exactly [a, b].
                if (tags.Length == 1)
                    name = tags[0];

                item = _items.Values.FirstOrDefault(v => v.Name == name || v.Tags.SequenceEqual(tags));
            }

            return item != null ? (Guid?) item.ProertyId : null;
        }
        // ReSharper restore InconsistentlySynchronizedField

        public event EventHandler<StorageValueChangedEventArgs> ValuesChanged;

        void RaiseValuesChanged(string name, PropertyValue newValue, PropertyValue oldValue = null)
        {
            // A handler's exception is swallowed, so RegisterObject and CheckFor carry on.
            // Handlers later in the invocation list are skipped for that event.
            try
            {
                var handler = ValuesChanged;

                if (handler != null)
                    handler(this, new StorageValueChangedEventArgs(name, newValue, oldValue));
            }
            catch
            {
            }
        }

        void DataClientValuesChanged(object sender, ValuesChangedArgs e)
        {
            // Only the new values are checked. The event's old values are ignored.
            CheckFor(e.PropertyValues);
        }
    }

    /// <summary>
    /// Change notice naming the registered property, with its new and previous value. The previous
    /// value is null when RegisterObject first finds the property.
    /// </summary>
    public class StorageValueChangedEventArgs : EventArgs
    {
        public StorageValueChangedEventArgs(string name, PropertyValue newValue, PropertyValue oldValue = null)
        {
            Name = name;
            NewValue = newValue;
            OldValue = oldValue;
        }

        public string Name { get; private set; }

        public PropertyValue NewValue { get; private set; }

        public PropertyValue OldValue { get; private set; }
    }
}
