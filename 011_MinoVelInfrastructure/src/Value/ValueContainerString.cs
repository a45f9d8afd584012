/*
 * Wraps a string and converts it on demand by parsing. Each CanGetX tries the parse and reports
 * whether it succeeds; the matching scalar GetX repeats the parse and throws where it fails. Array
 * conversions split the text on single spaces and parse each token, which matches the space-joined
 * text that GetString produces in ValueContainerSByteArray. Before float, double and decimal
 * parsing, both ',' and '.' are mapped to the current culture's decimal separator. Date parsing
 * tries two fixed day-first layouts before falling back to the culture's general parser.
 */
using System;
using System.Globalization;
using System.Linq;
using Beldeno.Tools;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Infrastructure.Value
{
    public class ValueContainerString : ValueContainer<string>
    {
        internal ValueContainerString(string value, bool changeable = false)
            : base(value, changeable)
        {
        }

        public override EDataType DataType
        {
            get
            {
                return EDataType.String;
            }
        }

        /// <summary>
        /// The encoding is left to the GetBytes extension. ConvertValueFromBytes is the reading
        /// side and uses BitconverterExt.ToString.
        /// </summary>
        public override byte[] ConvertValueToBytes()
        {
            return this.Value.GetBytes();
        }

        public static string ConvertValueFromBytes(byte[] bytes)
        {
            if (bytes == null)
                return null;

            return BitconverterExt.ToString(bytes);
        }

        protected override bool OnSetValue(ValueContainer other)
        {
            if (!other.CanGetString())
                return false;

            this.SetValue(other.GetString());
            return true;
        }

        public override ValueContainer CreateCopy(bool changeable)
        {
            // Strings are immutable, so the copy can share the same reference.
            return new ValueContainerString(this.Value, changeable);
        }

        public override bool CanGetBool()
        {
            bool value;
            return this.Value.TryParseBool(out value);
        }

        public override bool GetBool()
        {
            return this.Value.ParseBool();
        }

        public override bool CanGetSByte()
        {
            sbyte value;
            // The integer checks use the standard TryParse with current-culture settings. Null,
            // empty and out-of-range text all return false; for example, "200" fails for sbyte.
            return sbyte.TryParse(this.Value, out value);
        }

        public override sbyte GetSByte()
        {
            // Parse throws when the text does not parse, so CanGetSByte is the guard. The same
            // pairing holds for every scalar getter below.
            return sbyte.Parse(this.Value);
        }

        public override bool CanGetByte()
        {
            byte value;
            return byte.TryParse(this.Value, out value);
        }

        public override byte GetByte()
        {
            return byte.Parse(this.Value);
        }

        public override bool CanGetInt16()
        {
            short value;
            return short.TryParse(this.Value, out value);
        }

        public override short GetInt16()
        {
            return short.Parse(this.Value);
        }

        public override bool CanGetUInt16()
        {
            ushort value;
            return ushort.TryParse(this.Value, out value);
        }

        public override ushort GetUInt16()
        {
            return ushort.Parse(this.Value);
        }

        public override bool CanGetInt32()
        {
            int value;
            return int.TryParse(this.Value, out value);
        }

        public override int GetInt32()
        {
            return int.Parse(this.Value);
        }

        public override bool CanGetUInt32()
        {
            uint value;
            return uint.TryParse(this.Value, out value);
        }

        public override uint GetUInt32()
        {
            return uint.Parse(this.Value);
        }

        public override bool CanGetInt64()
        {
            long value;
            return long.TryParse(this.Value, out value);
        }

        public override long GetInt64()
        {
            return long.Parse(this.Value);
        }

        public override bool CanGetUInt64()
        {
            ulong value;
            return ulong.TryParse(this.Value, out value);
        }

        public override ulong GetUInt64()
        {
            return ulong.Parse(this.Value);
        }

        public override bool CanGetSingle()
        {
            float value;
            // The text is normalized first, so "2.5" and "2,5" both read as two and a half
            // whatever the culture's separator is.
            return float.TryParse(NormalizeNumberString(this.Value), out value);
        }

        public override float GetSingle()
        {
            return float.Parse(NormalizeNumberString(this.Value));
        }

        public override bool CanGetDouble()
        {
            double value;
            return double.TryParse(NormalizeNumberString(this.Value), out value);
        }

        public override double GetDouble()
        {
            return double.Parse(NormalizeNumberString(this.Value));
        }

        public override bool CanGetDecimal()
        {
            decimal value;
            return decimal.TryParse(NormalizeNumberString(this.Value), out value);
        }

        public override decimal GetDecimal()
        {
            return decimal.Parse(NormalizeNumberString(this.Value));
        }

        public override bool CanGetDateTime()
        {
            DateTime dtV3;
            // First layout: day.month.year, a 24-hour time, then a zzz offset such as +02:00.
            if (DateTime.TryParseExact(this.Value, "dd.MM.yyyy HH:mm:sszzz",
                System.Globalization.CultureInfo.CurrentCulture, DateTimeStyles.None, out dtV3))
                return true;

            // Second layout: the same date and time, ending in Z instead of a numeric offset.
            if (DateTime.TryParseExact(this.Value, "dd.MM.yyyy HH:mm:ssZ",
                System.Globalization.CultureInfo.CurrentCulture, DateTimeStyles.None, out dtV3))
                return true;

            // Any other text goes to the culture's general parser, so what is accepted depends on
            // the current culture.
            return DateTime.TryParse(this.Value, out dtV3);
        }

		public override DateTime GetDateTime()
		{
            DateTime dtV3;
            if (DateTime.TryParseExact(this.Value, "dd.MM.yyyy HH:mm:sszzz",
                CultureInfo.CurrentCulture, DateTimeStyles.None, out dtV3))
                return dtV3;

            if (DateTime.TryParseExact(this.Value, "dd.MM.yyyy HH:mm:ssZ",
                CultureInfo.CurrentCulture, DateTimeStyles.None, out dtV3))
                return dtV3;

            // Unlike CanGetDateTime, this last step uses Parse, which throws if the text matches
            // none of the three forms.
            return DateTime.Parse(this.Value);
		}

		public override bool CanGetString()
        {
            return true;
        }

        public override string GetString()
        {
            return this.Value;
        }

        public override bool CanGetGuid()
        {
            Guid value;
            // Accepts the standard Guid text forms; null or any other text gives false.
            return Guid.TryParse(this.Value, out value);
        }

        public override Guid GetGuid()
        {
            return Guid.Parse(this.Value);
        }

        public override bool CanGetBoolArray()
        {
            // Null counts as convertible, and the getter then returns null. Otherwise every token
            // between single spaces must pass TryParseBool.
            return this.Value == null || this.Value.Split(' ').All(a => { bool v; return a.TryParseBool(out v); });
        }

        public override bool[] GetBoolArray()
        {
            if (this.Value == null)
                return null;

            return this.Value.Split(' ').Select(a => a.ParseBool()).ToArray();
        }

        public override bool CanGetSByteArray()
        {
            // Split uses a single space as the separator. "-3 4 5" passes, but "1  2" yields an
            // empty middle token and fails. An empty string also fails, because it splits into one
            // empty token.
            return this.Value == null || this.Value.Split(' ').All(a => { sbyte v; return sbyte.TryParse(a, out v); });
        }

        public override sbyte[] GetSByteArray()
        {
            if (this.Value == null)
                return null;

            // Each token goes through TryParse, and its out value is kept whatever TryParse
            // returns, so a token that does not parse becomes 0. Checking CanGetSByteArray first
            // rules that case out.
            return this.Value.Split(' ').Select(a => { sbyte v; sbyte.TryParse(a, out v); return v; }).ToArray();
        }

        public override bool CanGetByteArray()
        {
            return this.Value == null || this.Value.Split(' ').All(a => { byte v; return byte.TryParse(a, out v); });
        }

        public override byte[] GetByteArray()
        {
            if (this.Value == null)
                return null;

            return this.Value.Split(' ').Select(a => { byte v; byte.TryParse(a, out v); return v; }).ToArray();
        }

        public override bool CanGetInt16Array()
        {
            return this.Value == null || this.Value.Split(' ').All(a => { short v; return short.TryParse(a, out v); });
        }

        public override short[] GetInt16Array()
        {
            if (this.Value == null)
                return null;

            return this.Value.Split(' ').Select(a => { short v; short.TryParse(a, out v); return v; }).ToArray();
        }

        public override bool CanGetUInt16Array()
        {
            return this.Value == null || this.Value.Split(' ').All(a => { ushort v; return ushort.TryParse(a, out v); });
        }

        public override ushort[] GetUInt16Array()
        {
            if (this.Value == null)
                return null;

            return this.Value.Split(' ').Select(a => { ushort v; ushort.TryParse(a, out v); return v; }).ToArray();
        }

        public override bool CanGetInt32Array()
        {
            return this.Value == null || this.Value.Split(' ').All(a => { int v; return int.TryParse(a, out v); });
        }

        public override int[] GetInt32Array()
        {
            if (this.Value == null)
                return null;

            return this.Value.Split(' ').Select(a => { int v; int.TryParse(a, out v); return v; }).ToArray();
        }

        public override bool CanGetUInt32Array()
        {
            return this.Value == null || this.Value.Split(' ').All(a => { uint v; return uint.TryParse(a, out v); });
        }

        public override uint[] GetUInt32Array()
        {
            if (this.Value == null)
                return null;

            return this.Value.Split(' ').Select(a => { uint v; uint.TryParse(a, out v); return v; }).ToArray();
        }

        public override bool CanGetInt64Array()
        {
            return this.Value == null || this.Value.Split(' ').All(a => { long v; return long.TryParse(a, out v); });
        }

        public override long[] GetInt64Array()
        {
            if (this.Value == null)
                return null;

            return this.Value.Split(' ').Select(a => { long v; long.TryParse(a, out v); return v; }).ToArray();
        }


        public override bool CanGetUInt64Array()
        {
            return this.Value == null || this.Value.Split(' ').All(a => { ulong v; return ulong.TryParse(a, out v); });
        }

        public override ulong[] GetUInt64Array()
        {
            if (this.Value == null)
                return null;

            return this.Value.Split(' ').Select(a => { ulong v; ulong.TryParse(a, out v); return v; }).ToArray();
        }

        public override bool CanGetSingleArray()
        {
            // Each token is normalized on its own, so "1,5 2.5" yields one and a half and two and
            // a half.
            return this.Value == null || this.Value.Split(' ').All(a => { float v; return float.TryParse(NormalizeNumberString(a), out v); });
        }

        public override float[] GetSingleArray()
        {
            if (this.Value == null)
                return null;

            return this.Value.Split(' ').Select(a => { float v; float.TryParse(NormalizeNumberString(a), out v); return v; }).ToArray();
        }

        public override bool CanGetDoubleArray()
        {
            return this.Value == null || this.Value.Split(' ').All(a => { double v; return double.TryParse(NormalizeNumberString(a), out v); });
        }

        public override double[] GetDoubleArray()
        {
            if (this.Value == null)
                return null;

            return this.Value.Split(' ').Select(a => { double v; double.TryParse(NormalizeNumberString(a), out v); return v; }).ToArray();
        }

        public override bool CanGetDecimalArray()
        {
            return this.Value == null || this.Value.Split(' ').All(a => { decimal v; return decimal.TryParse(NormalizeNumberString(a), out v); });
        }

        public override decimal[] GetDecimalArray()
        {
            if (this.Value == null)
                return null;

            return this.Value.Split(' ').Select(a => { decimal v; decimal.TryParse(NormalizeNumberString(a), out v); return v; }).ToArray();
        }

        public override bool CanGetStringArray()
        {
            return true;
        }

        public override string[] GetStringArray()
        {
            // This getter does not split. "a b" becomes the one-element array {"a b"}, while the
            // numeric array getters would see two tokens. A null value becomes {null}.
            return new string[] { this.Value };
        }

        private static string NormalizeNumberString(string s)
        {
            // Null and empty text pass through unchanged, so the TryParse that follows reports
            // false and Parse throws.
            if (String.IsNullOrEmpty(s))
                return s;

            // Both ',' and '.' become the culture's decimal separator. In a comma culture, "3.5"
            // turns into "3,5". Text that carries both marks, such as "1,234.5", ends up with two
            // separators and fails to parse.
            return s.Replace(",", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
        }
    }
}
