using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MinoVel.Data.Dapper.Infrastructure
{
    /// <summary>
    /// Читатель последовательности объектов для SqlBulkCopy: столбцы идут по позиции, значения
    /// строки дает функция row. Null записывается как DBNull, перечисления - как int.
    /// </summary>
    public abstract class EnumerableDataReader<T> : IDataReader
    {
        private readonly IEnumerator<T> _enumerator;
        private readonly string[] _names;
        private readonly Func<T, object[]> _row;
        private object[] _current;

        protected EnumerableDataReader(IEnumerable<T> items, string[] names, Func<T, object[]> row)
        {
            _enumerator = items.GetEnumerator();
            _names = names;
            _row = row;
        }

        public int FieldCount => _names.Length;

        public bool Read()
        {
            if (IsClosed || !_enumerator.MoveNext())
                return false;
            _current = _row(_enumerator.Current).Select(v => v is Enum ? Convert.ToInt32(v) : v ?? DBNull.Value).ToArray();
            return true;
        }

        public object GetValue(int i) => _current[i];

        public bool IsDBNull(int i) => _current[i] == DBNull.Value;

        public int GetValues(object[] values)
        {
            var count = Math.Min(values.Length, _current.Length);
            Array.Copy(_current, values, count);
            return count;
        }

        public string GetName(int i) => _names[i];

        public int GetOrdinal(string name) => Array.IndexOf(_names, name);

        public object this[int i] => GetValue(i);

        public object this[string name] => GetValue(GetOrdinal(name));

        public Type GetFieldType(int i) => GetValue(i).GetType();

        public string GetDataTypeName(int i) => GetFieldType(i).Name;

        public bool GetBoolean(int i) => (bool)GetValue(i);
        public byte GetByte(int i) => (byte)GetValue(i);
        public char GetChar(int i) => (char)GetValue(i);
        public DateTime GetDateTime(int i) => (DateTime)GetValue(i);
        public decimal GetDecimal(int i) => (decimal)GetValue(i);
        public double GetDouble(int i) => (double)GetValue(i);
        public float GetFloat(int i) => (float)GetValue(i);
        public Guid GetGuid(int i) => (Guid)GetValue(i);
        public short GetInt16(int i) => (short)GetValue(i);
        public int GetInt32(int i) => (int)GetValue(i);
        public long GetInt64(int i) => (long)GetValue(i);
        public string GetString(int i) => (string)GetValue(i);

        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
        {
            var bytes = (byte[])GetValue(i);
            if (buffer == null)
                return bytes.Length;
            var count = Math.Max(0, Math.Min(length, bytes.Length - (int)fieldOffset));
            Array.Copy(bytes, fieldOffset, buffer, bufferoffset, count);
            return count;
        }

        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
        {
            var chars = GetString(i).ToCharArray();
            if (buffer == null)
                return chars.Length;
            var count = Math.Max(0, Math.Min(length, chars.Length - (int)fieldoffset));
            Array.Copy(chars, fieldoffset, buffer, bufferoffset, count);
            return count;
        }

        public IDataReader GetData(int i) => throw new NotSupportedException();

        public DataTable GetSchemaTable() => null;

        public int Depth => 0;

        public bool IsClosed { get; private set; }

        public int RecordsAffected => -1;

        public bool NextResult() => false;

        public void Close()
        {
            if (!IsClosed)
                _enumerator.Dispose();
            IsClosed = true;
        }

        public void Dispose() => Close();
    }
}
