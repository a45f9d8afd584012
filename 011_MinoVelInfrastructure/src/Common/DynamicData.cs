using MinoVel.Core.Tools;
using MinoVel.Infrastructure.Value;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MinoVel.Infrastructure.Common
{
    /// <summary>
    /// Динамические данные
    /// </summary>
    [Serializable]
    public class DynamicData : Dictionary<string, object>, ICloneable
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        public DynamicData()
        {
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="source">Исходные данные</param>
        public DynamicData(DynamicData source)
            : base(source)
        {
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="key">Имя параметра</param>
        /// <param name="value">Значение параметра</param>
        public DynamicData(string key, object value)
        {
            // Dictionary.Add throws for a null key.
            Add(key, value);
        }

        /// <summary>
        /// Конструктор с несколькими параметрами
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected DynamicData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Получить значение объекта по ключу
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public object Get(string key)
        {
            // A missing key and a key stored with null both give null. A null key throws
            // ArgumentNullException from ContainsKey.
            if (ContainsKey(key))
            {
                return this[key];
            }

            return null;
        }

        /// <summary>
        /// Получить значение как целое число
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public int? GetInt(string key)
        {
            var tmp = Get(key);
            if (tmp == null)
            {
                return null;
            }

            if (tmp is int)
            {
                return (int)tmp;
            }

            // Integers deserialized by Newtonsoft.Json into object arrive as long. Convert.ToInt32
            // throws OverflowException outside the int range, for example for 3000000000.
            if (tmp is long)
            {
                return Convert.ToInt32((long)tmp);
            }

            int val;

            // Any other type is parsed from its ToString text under the current culture. A double
            // 5.0 gives "5" and returns 5, while 5.5 returns null.
            if (int.TryParse(tmp.ToString(), out val))
            {
                return val;
            }

            return null;
        }

        /// <summary>
        /// Получить значение как long
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public long? GetLong(string key)
        {
            var tmp = Get(key);
            if (tmp == null)
            {
                return null;
            }

            if (tmp is int)
            {
                return (int)tmp;
            }

            if (tmp is long)
            {
                return (long)tmp;
            }

            long val;

            if (long.TryParse(tmp.ToString(), out val))
            {
                return val;
            }

            return null;
        }

        /// <summary>
        /// Получить значение как дробное число
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public double? GetDouble(string key)
        {
            var tmp = Get(key);
            if (tmp == null)
            {
                return null;
            }

            // long, float and decimal are not special-cased here. They go through text parsing,
            // which uses the current culture's decimal separator.
            if (tmp is int)
            {
                return (int)tmp;
            }

            if (tmp is double)
            {
                return (double)tmp;
            }

            double val;
            if (double.TryParse(tmp.ToString(), out val))
            {
                return val;
            }

            return null;
        }

        /// <summary>
        /// Получить значение как Guid
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public Guid? GetGuid(string key)
        {
            var tmp = Get(key);
            if (tmp == null)
            {
                return null;
            }

            if (tmp is Guid)
            {
                return (Guid)tmp;
            }

            Guid val;
            // Strings with or without braces and hyphens are accepted.
            if (Guid.TryParse(tmp.ToString(), out val))
            {
                return val;
            }

            return null;
        }

        /// <summary>
        /// Получить значение Guid или Guid.Empty
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public Guid GetGuidOrDefault(string key)
        {
            return GetGuid(key) ?? Guid.Empty;
        }

        /// <summary>
        /// Получить значение логического типа
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool? GetBool(string key)
        {
            var tmp = Get(key);
            if (tmp == null)
            {
                return null;
            }

            if (tmp is bool)
            {
                return (bool)tmp;
            }

            bool res;

            // Only "true" or "false" text parses. An int 1 or the string "1" gives null.
            if (bool.TryParse(tmp.ToString().ToLower(), out res))
            {
                return res;
            }

            return null;
        }

        /// <summary>
        /// Получить вначение Bool или false
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool GetBoolOrFalse(string key)
        {
            return GetBool(key) ?? false;
        }

        /// <summary>
        /// Получить коллекцию объектов
        /// </summary>
        /// <typeparam name="T">Тип объекта</typeparam>
        /// <param name="key"></param>
        /// <returns></returns>
        public IEnumerable<T> GetCollection<T>(string key)
        {
            var tmp = Get(key);
            if (tmp == null)
            {
                return null;
            }

            // A stored collection of the right element type is returned as is, as the same
            // instance. A stored string matches when T is char.
            var coll = tmp as IEnumerable<T>;
            if (coll != null)
            {
                return coll;
            }

            var arr = tmp as JArray;
            if (arr != null)
            {
                // A JArray becomes a new List on each call, with converters so that PropertyValue
                // and value items are rebuilt. Changes to that list are not written back to the
                // stored entry.
                JsonSerializer json = new JsonSerializer();
                json.Converters.Add(new PropValueJsonConverter());
                json.Converters.Add(new ValueJsonConverter());

                return arr.ToObject<List<T>>(json);
            }

            return null;
        }

        /// <summary>
        /// Получить список элементов указанного типа
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <returns></returns>
        public List<T> GetList<T>(string key)
        {
            var coll = GetCollection<T>(key);
            if (coll == null)
            {
                return null;
            }

            

            // When the stored object is already a List<T>, the same instance is returned, so
            // changes to it affect the dictionary entry.
            var list = (coll as List<T>); 
            if (list != null)
            {
                return list;
            }

            return coll.ToList();
        }

        /// <summary>
        /// Получить объект указанного типа
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <returns></returns>
        public T GetObject<T>(string key)
        {
            var tmp = Get(key);
            if (tmp == null)
            {
                return default(T);
            }

            // Only an exact type match or a JObject is converted. For example, a stored long 5
            // read with GetObject<int> returns 0, because a boxed long is not an int.
            if (tmp is T)
            {
                return (T)tmp;
            }

            if (tmp is JObject)
            {
                try
                {
                    // Deserialization failures give default(T) rather than an exception.
                    return JsonHelper.DeserializeObject<T>(tmp.ToString());
                }
                catch
                {
                    return default(T);
                }
            }

            return default(T);
        }

        /// <summary>
        /// Получить строковое представление значения
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetString(string key)
        {
            var tmp = Get(key);
            if (tmp == null)
            {
                return null;
            }

            string res = tmp as string;
            if (res != null)
            {
                return res;
            }

            // Non-string values give their ToString text; a JObject, for example, gives its JSON
            // text.
            return tmp.ToString();
        }
        /// <summary>
        /// Получить значение типа T : Enum
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public T? GetEnum<T>(string key)  where T:  struct
        {
            if (typeof(T).IsEnum)
            {
                object tmp;
                T tmpEnum;
                // Enum.TryParse is case-sensitive here. It also accepts numeric text, including
                // numbers with no named member, such as "3".
                if (TryGetValue(key, out tmp) && tmp != null && Enum.TryParse(tmp.ToString(), out tmpEnum))
                    return tmpEnum;
                return null;
            }
            // The struct constraint cannot require an enum, so T is checked at run time.
            throw new InvalidOperationException("T should be of Enum type");
        }


        /// <summary>
        /// Создать копию объекта
        /// </summary>
        /// <returns></returns>
        public DynamicData CloneData()
        {
            // The copy is shallow: values are shared, so a mutable value changed through the copy
            // also changes in the original.
            return new DynamicData(this);
        }

        #region ICloneable Members

        /// <summary>
        /// См. <see cref="ICloneable"/>
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            return CloneData();
        }

        #endregion
    }
}
