using System;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Value;
using MinoVel.Infrastructure.Tools;
using System.Runtime.InteropServices;
using MinoVel.Infrastructure;
using MinoVel.OPC.Infrastructure;

namespace MinoVel.OPCDA_
{
    /// <summary>
    /// An identifier for an item.
    /// </summary>
    public class ItemIdentifier : ICloneable
    {
        #region private Fields
        /// <summary>
        /// Defaults are no path, no name and both handles zero until set. The parameterless
        /// constructor replaces the name with an empty string.
        /// </summary>
        private string              m_itemName         = null;
        private string              m_itemPath         = null;
        private int                 m_clientHandle     = 0;
        private int                 m_serverHandle     = 0;
        #endregion
        #region Constructors
        /// <summary>
        /// Initializes the object with default values.
        /// </summary>
        public ItemIdentifier() : this(null, string.Empty) { }

        /// <summary>
        /// Initializes the instance with a name.
        /// </summary>
        public ItemIdentifier(string itemName) : this(null, itemName) { }

        /// <summary>
        /// Initializes the instance with a path and name.
        /// </summary>
        public ItemIdentifier(string itemPath, string itemName)
        {
            ItemPath = itemPath;
            ItemName = itemName;
        }
        /// <summary>
        /// Initializes the object with another object.
        /// </summary>
        public ItemIdentifier(ItemIdentifier itemID) : this(itemID == null ? null : itemID.ItemPath, itemID == null ? null : itemID.ItemName)
        {
            if (itemID != null)
            {
                ClientHandle = itemID.ClientHandle;
                ServerHandle = itemID.ServerHandle;
            }
        }
        #endregion
        #region ICloneable Members
        /// <summary>
        /// Makes a shallow copy of the object.
        /// </summary>
        public virtual object Clone()
        {
            // MemberwiseClone copies every field of the runtime type, but referenced objects are
            // shared, not duplicated. This includes Item.PropertyRef, ItemValue.Value, and for an
            // Item also its lock object and ItemChanged subscribers.
            return MemberwiseClone();
        }
        #endregion
        #region Public Properties

        /// <summary>
        /// Gets or sets the name of the item.
        /// </summary>
        /// <value>
        /// The name of the item.
        /// </value>
        public string ItemName
        {
            get { return m_itemName; }
            set { m_itemName = value; }
        }
        /// <summary>
        /// Gets or sets the item path.
        /// </summary>
        /// <value>
        /// The item path.
        /// </value>
        public string ItemPath
        {
            get { return m_itemPath; }
            set { m_itemPath = value; }
        }

        /// <summary>
        /// Gets or sets the client handle.
        /// </summary>
        /// <value>
        /// The client handle.
        /// </value>
        public int ClientHandle
        {
            get { return m_clientHandle; }
            set { m_clientHandle = value; }
        }

        /// <summary>
        /// Get/Sets the server handle.
        /// </summary>
        /// <value>
        /// The server handle.
        /// </value>
        public int ServerHandle
        {
            get { return m_serverHandle; }
            set { m_serverHandle = value; }
        }
        #endregion
    }

    /// <summary>
    /// An object that identifies an item and an associated result.
    /// </summary>
    public class IdentifiedResult : ItemIdentifier, IResult
    {
        #region Public Methods
        /// <summary>
        /// Initializes the object with default values.
        /// </summary>
        public IdentifiedResult() { }
        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="item"></param>
        public IdentifiedResult(ItemIdentifier item) : base(item) { }
        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="item"></param>
        public IdentifiedResult(IdentifiedResult item) : base(item)
        {
            if (item != null)
            {
                ResultID = item.ResultID;
            }
        }

        /// <summary>
        /// Initializes the object with the specified values.
        /// </summary>
        /// <param name="itemName">Name of the item.</param>
        /// <param name="resultID">The result ID.</param>
        public IdentifiedResult(string itemName, ResultIDs resultID) : base(itemName)
        {
            ResultID = resultID;
        }

        /// <summary>
        /// Initializes the object with the specified values.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="resultID">The result ID.</param>
        public IdentifiedResult(ItemIdentifier item, ResultIDs resultID) : base(item)
        {
            ResultID = resultID;
        }
        #endregion
        #region Private Fields
        /// <summary>
        /// A result starts as S_OK until a constructor or caller sets another code.
        /// </summary>
        private ResultIDs m_resultID = ResultIDs.S_OK;
        #endregion
        #region Public Properties
        /// <summary>
        /// Gets or sets the result ID.
        /// </summary>
        /// <value>
        /// The result ID.
        /// </value>
        public ResultIDs ResultID
        {
            get { return m_resultID; }
            set { m_resultID = value; }
        }
        #endregion
    }

    /// <summary>
    /// An item that can be published.
    /// </summary>
    public class Item : ItemIdentifier
    {
        #region Constructors        
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public Item()
        {
            // New items are active by default.
            Active = true;
        }

        /// <summary>
        /// Copies identity fields only. Type, PropertyRef and version state start empty.
        /// </summary>
        public Item(ItemIdentifier item)
        {
            Active = true;
            if (item != null)
            {
                ItemName = item.ItemName;
                ItemPath = item.ItemPath;
                ClientHandle = item.ClientHandle;
                ServerHandle = item.ServerHandle;
            }
        }

        /// <summary>
        /// Active is first set true and then overwritten by the source's flag when a source is
        /// given. PropertyRef is copied by reference, so both items follow the same NodeProperty.
        /// ItemChanged subscribers and the sent version are not copied, so the copy reports Changed
        /// until its first GetValueAndSetVer if the property already holds a value.
        /// </summary>
        public Item(Item item) : base(item)
        {
            Active = true;

            if (item != null)
            {
                ReqType = item.ReqType;
                OriginalType = item.OriginalType;
                Active = item.Active;
                PropertyRef = item.PropertyRef;

            }
        }
        #endregion
        public event EventHandler<PropertyValue> ItemChanged;
        #region Public Properties
        public Type ReqType
        {
            get { return m_reqType; }
            set
            {
                m_reqType = value;
                UpdateActualType();
            }
        }

        public Type OriginalType
        {
            get { return m_origType; }
            set
            {
                m_origType = value;
                UpdateActualType();
            }
        }

        /// <summary>
        /// Precedence is ReqType, then OriginalType, then string. For example, ReqType null and
        /// OriginalType int gives int, and later setting ReqType to double gives double. Each
        /// setter recomputes, so assignment order does not matter.
        /// </summary>
        private void UpdateActualType()
        {
            ActualType = ReqType ?? m_origType ?? typeof (string);
        }

        /// <summary>
        /// Null until ReqType or OriginalType is first assigned. The parameterless and identifier
        /// constructors assign neither.
        /// </summary>
        public Type ActualType { get; private set; }

        public bool Active { get; set; }

        public NodeProperty PropertyRef { get; set; }
        #endregion

        /// <summary>
        /// Gets the value and set sent version.
        /// </summary>
        /// <param name="v">The v.</param>
        public void GetValueAndSetVer(out PropertyValue v)
        {
            v = null;
            lock (_verLocker)
            {
                v = PropertyRef.Value;
                _sentVersion = GotVersion;
            }
        }

        /// <summary>
        /// Handlers run while _verLocker is held, so they are serialized with Changed and
        /// GetValueAndSetVer on this item. They must not wait on another thread that calls those on
        /// the same item.
        /// </summary>
        internal void PropertyValueChanged(object o, PropertyValue e)
        {
            lock (_verLocker)
            {
                if (ItemChanged != null)
                    ItemChanged(this, e);
            }
        }

        /// <summary>
        /// The version is the value's UpdateTime as a FILETIME, or 0 when there is no property or
        /// value. Two values with the same UpdateTime count as the same version.
        /// DateTime.ToFileTime converts non-UTC times to UTC and throws for a time before 1601.
        /// </summary>
        private long GotVersion
        {
            get { return PropertyRef == null || PropertyRef.Value == null ? 0 : PropertyRef.Value.UpdateTime.ToFileTime(); }
        }

        private Type m_reqType = null;
        private Type m_origType;

        private long _sentVersion;
        private readonly object _verLocker = new object();
        private static readonly object Idlocker = new object();
        private static int _inst = 0;

        /// <summary>
        /// True when the current version differs from the last one handed out. A new value with an
        /// unchanged UpdateTime is not reported.
        /// </summary>
        internal bool Changed()
        {
            lock (_verLocker)
            {
                return GotVersion != _sentVersion;
            }
        }

        /// <summary>
        /// One counter is shared by all items behind a static lock, so concurrent callers get
        /// distinct values. The first call returns 1.
        /// </summary>
        protected static int NextId()
        {
            lock (Idlocker)
            {
                _inst = _inst + 1;
                return _inst;
            }
        }
    }

    /// <summary>
    /// An object that identifies an item and an associated quality value.
    /// </summary>
    public class ItemResult : Item, IResult
    {
        #region Public Methods
        /// <summary>
        /// Initializes the object with default values.
        /// </summary>
        public ItemResult() { }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="item">The item.</param>
        public ItemResult(ItemIdentifier item) : base(item) { }
        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="resultID">The result ID.</param>
        public ItemResult(ItemIdentifier item, ResultIDs resultID) : base(item)
        {
            ResultID = resultID;
        }
        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="item">The item.</param>
        public ItemResult(Item item) : base(item) { }
        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="resultID">The result ID.</param>
        public ItemResult(Item item, ResultIDs resultID) : base(item)
        {
            ResultID = resultID;
        }
        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="item">The item.</param>
        public ItemResult(ItemResult item) : base(item)
        {
            // Only this copy constructor carries DiagnosticInfo; the others leave it null.
            if (item != null)
            {
                ResultID = item.ResultID;
                DiagnosticInfo = item.DiagnosticInfo;
            }
        }
        #endregion
        #region Private Fields
        /// <summary>
        /// Defaults are S_OK and no diagnostic text.
        /// </summary>
        private ResultIDs m_resultID = ResultIDs.S_OK;
        private string m_diagnosticInfo = null;
        #endregion
        #region Public Properties
        /// <summary>
        /// Gets or sets the result ID.
        /// </summary>
        /// <value>
        /// The result ID.
        /// </value>
        public ResultIDs ResultID
        {
            get { return m_resultID; }
            set { m_resultID = value; }
        }

        /// <summary>
        /// Gets or sets information about the diagnostic information.
        /// </summary>
        /// <value>
        /// Information about the diagnostic.
        /// </value>
        public string DiagnosticInfo
        {
            get { return m_diagnosticInfo; }
            set { m_diagnosticInfo = value; }
        }
        #endregion
    }

    /// <summary>
    /// Class ItemValue.
    /// </summary>
    public class ItemValue : ItemIdentifier
    {
        #region Private Fields
        /// <summary>
        /// Defaults are no value, Unknown quality, a MinValue timestamp and both Specified flags
        /// false.
        /// </summary>
        private object      m_value            = null;
        private Quality     m_quality          = Quality.None;
        private bool        m_qualitySpecified = false;
        private DateTime    m_timestamp        = DateTime.MinValue;
        private bool        m_timestampSpecified = false;
        #endregion
        #region Constructors
        /// <summary>
        /// Initializes the object with default values.
        /// </summary>
        public ItemValue() { }
        /// <summary>
        /// Initializes the instance with an identifier.
        /// </summary>
        public ItemValue(ItemIdentifier item)
        {
            if (item != null)
            {
                ItemName = item.ItemName;
                ItemPath = item.ItemPath;
                ClientHandle = item.ClientHandle;
                ServerHandle = item.ServerHandle;
            }
        }

        /// <summary>
        /// Initializes the instance with a name.
        /// </summary>
        public ItemValue(string itemName) : base(itemName) { }

        /// <summary>
        /// Copies the item.
        /// </summary>
        /// <param name="item">The item.</param>
        public ItemValue(ItemValue item) : base(item)
        {
            // Value is deep-copied through OPCConverter.Clone, while Clone() below shares it. A
            // PropertyValue whose container string is null becomes null here.
            if (item != null)
            {
                Value = OPCConverter.Clone(item.Value);
                Quality = item.Quality;
                QualitySpecified = item.QualitySpecified;
                Timestamp = item.Timestamp;
                TimestampSpecified = item.TimestampSpecified;
            }
        }
        #endregion

        #region ICloneable Members
        /// <summary>
        /// Creates a shallow copy of the ItemValue.
        /// </summary>
        public override object Clone()
        {
            // Shallow copy: the clone shares the same Value object, unlike the copy constructor.
            ItemValue clone = (ItemValue)this.MemberwiseClone();
            return clone;
        }
        #endregion
        #region Public Properties
        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public object Value
        {
            get { return m_value; }
            set { m_value = value; }
        }

        /// <summary>
        /// Gets or sets the quality.
        /// </summary>
        /// <value>
        /// The quality.
        /// </value>
        public Quality Quality
        {
            get { return m_quality; }
            set { m_quality = value; }
        }
        /// <summary>
        /// Gets or sets a value indicating whether [quality specified].
        /// </summary>
        /// <value>
        /// <c>true</c> if [quality specified]; otherwise, <c>false</c>.
        /// </value>
        public bool QualitySpecified
        {
            get { return m_qualitySpecified; }
            set { m_qualitySpecified = value; }
        }

        /// <summary>
        /// Gets or sets the timestamp.
        /// </summary>
        /// <value>
        /// The timestamp.
        /// </value>
        public DateTime Timestamp
        {
            get { return m_timestamp; }
            set { m_timestamp = value; }
        }
        /// <summary>
        /// Gets or sets a value indicating whether [timestamp specified].
        /// </summary>
        /// <value>
        /// <c>true</c> if [timestamp specified]; otherwise, <c>false</c>.
        /// </value>
        public bool TimestampSpecified
        {
            get { return m_timestampSpecified; }
            set { m_timestampSpecified = value; }
        }
        #endregion
    }

    /// <summary>
    /// An object that identifies an item and an associated value and result.
    /// </summary>
    public class ItemValueResult : ItemValue, IResult
    {
        #region Public Methods
        /// <summary>
        /// Initializes the object with default values.
        /// </summary>
        public ItemValueResult() { }
        /// <summary>
        /// Initializes the instance with name.
        /// </summary>
        public ItemValueResult(ItemIdentifier item) : base(item) { }
        /// <summary>
        /// Copy constructor.
        /// </summary>
        public ItemValueResult(ItemValue item) : base(item) { }
        /// <summary>
        /// Copy constructor.
        /// </summary>
        public ItemValueResult(ItemValueResult item) : base(item)
        {
            if (item != null)
            {
                ResultID = item.ResultID;
            }
        }
        /// <summary>
        /// Initializes the object a result ID.
        /// </summary>
        public ItemValueResult(string itemName, ResultIDs resultID) : base(itemName)
        {
            ResultID = resultID;
        }
        /// <summary>
        /// Initializes the object a result ID.
        /// </summary>
        public ItemValueResult(string itemName, ResultIDs resultID, string diagnosticInfo) : base(itemName)
        {
            ResultID = resultID;
        }
        /// <summary>
        /// Initializes the object a result ID.
        /// </summary>
        public ItemValueResult(ItemIdentifier item, ResultIDs resultID) : base(item)
        {
            ResultID = resultID;
        }
        /// <summary>
        /// Initializes the object a result ID.
        /// </summary>
        public ItemValueResult(ItemIdentifier item, ResultIDs resultID, string diagnosticInfo) : base(item)
        {
            ResultID = resultID;
        }
        #endregion
        #region Private Fields
        private ResultIDs m_resultID = ResultIDs.S_OK;
        #endregion
        #region Public Properties
        /// <summary>
        /// Gets or sets the result ID.
        /// </summary>
        /// <value>
        /// The result ID.
        /// </value>
        public ResultIDs ResultID
        {
            get { return m_resultID; }
            set { m_resultID = value; }
        }

        #endregion

        /// <summary>
        /// Gives "path=value". A null path or value prints as empty.
        /// </summary>
        public override string ToString()
        {
            return this.ItemPath + "=" + this.Value;
        }

    }


    /// <summary>
    /// Class OPCConverter.
    /// </summary>
    public static class OPCConverter
    {
        #region Private Fields
        /// <summary>
        /// FILETIME counts 100-nanosecond intervals from this date. Kind is Unspecified, so
        /// comparisons use raw ticks.
        /// </summary>
        private static readonly DateTime FILETIME_BaseTime = new DateTime(1601, 1, 1);
        #endregion
        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns>Type.</returns>
        internal static Type GetType(VarEnum input)
        {
            return TypeHelper.GetType(GetMwType(input));
        }

        /// <summary>
        /// Gets the type of the mw.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns>EDataType.</returns>
        internal static EDataType GetMwType(VarEnum input)
        {
            switch (input)
            {
                case VarEnum.VT_EMPTY:
                    return EDataType.None;
                case VarEnum.VT_I1:
                    return EDataType.SByte;
                case VarEnum.VT_UI1:
                    return EDataType.Byte;
                case VarEnum.VT_I2:
                    return EDataType.Int16;
                case VarEnum.VT_UI2:
                    return EDataType.UInt16;
                case VarEnum.VT_I4:
                    return EDataType.Int32;
                case VarEnum.VT_UI4:
                    return EDataType.UInt32;
                case VarEnum.VT_I8:
                    return EDataType.Int64;
                case VarEnum.VT_UI8:
                    return EDataType.UInt64;
                case VarEnum.VT_R4:
                    return EDataType.Single;
                case VarEnum.VT_R8:
                    return EDataType.Double;
                case VarEnum.VT_CY:
                    return EDataType.Decimal;
                case VarEnum.VT_BOOL:
                    return EDataType.Boolean;
                case VarEnum.VT_DATE:
                    return EDataType.DateTime;
                case VarEnum.VT_BSTR:
                    return EDataType.String;

                case VarEnum.VT_ARRAY | VarEnum.VT_I1:
                    return EDataType.SByte | EDataType.Array;

                case VarEnum.VT_ARRAY | VarEnum.VT_UI1:
                    return EDataType.Byte | EDataType.Array;

                case VarEnum.VT_ARRAY | VarEnum.VT_I2:
                    return EDataType.Int16 | EDataType.Array;

                case VarEnum.VT_ARRAY | VarEnum.VT_UI2:
                    return EDataType.UInt16 | EDataType.Array;

                case VarEnum.VT_ARRAY | VarEnum.VT_I4:
                    return EDataType.Int32 | EDataType.Array;

                case VarEnum.VT_ARRAY | VarEnum.VT_UI4:
                    return EDataType.UInt32 | EDataType.Array;

                case VarEnum.VT_ARRAY | VarEnum.VT_I8:
                    return EDataType.Int64 | EDataType.Array;

                case VarEnum.VT_ARRAY | VarEnum.VT_UI8:
                    return EDataType.UInt64 | EDataType.Array;

                case VarEnum.VT_ARRAY | VarEnum.VT_R4:
                    return EDataType.Single | EDataType.Array;

                case VarEnum.VT_ARRAY | VarEnum.VT_R8:
                    return EDataType.Double | EDataType.Array;

                case VarEnum.VT_ARRAY | VarEnum.VT_CY:
                    return EDataType.Decimal | EDataType.Array;

                case VarEnum.VT_ARRAY | VarEnum.VT_BOOL:
                    return EDataType.Boolean | EDataType.Array;

                case VarEnum.VT_ARRAY | VarEnum.VT_DATE:
                    return EDataType.DateTime | EDataType.Array;

                case VarEnum.VT_ARRAY | VarEnum.VT_BSTR:
                    return EDataType.String | EDataType.Array;

                case VarEnum.VT_ARRAY | VarEnum.VT_VARIANT:
                    return EDataType.None | EDataType.Array;
            }

            return EDataType.None;
        }

        /// <summary>
        /// Gets the type of the specified input.
        /// </summary>
        /// <param name="input">The input.</param>
        internal static VarEnum GetType(TypeCode input)
        {
            if (input == TypeCode.SByte)
                return VarEnum.VT_I1;
            else if (input == TypeCode.Byte)
                return VarEnum.VT_UI1;
            else if (input == TypeCode.Int16)
                return VarEnum.VT_I2;
            else if (input == TypeCode.UInt16)
                return VarEnum.VT_UI2;
            else if (input == TypeCode.Int32)
                return VarEnum.VT_I4;
            else if (input == TypeCode.UInt32)
                return VarEnum.VT_UI4;
            else if (input == TypeCode.Int64)
                return VarEnum.VT_I8;
            else if (input == TypeCode.UInt64)
                return VarEnum.VT_UI8;
            else if (input == TypeCode.Single)
                return VarEnum.VT_R4;
            else if (input == TypeCode.Double)
                return VarEnum.VT_R8;
            else if (input == TypeCode.Decimal)
                return VarEnum.VT_CY;
            else if (input == TypeCode.Boolean)
                return VarEnum.VT_BOOL;
            else if (input == TypeCode.DateTime)
                return VarEnum.VT_DATE;
            else if (input == TypeCode.String)
                return VarEnum.VT_BSTR;
            else if (input == TypeCode.Empty)
                return VarEnum.VT_EMPTY;
            else
                return VarEnum.VT_EMPTY;
        }

        /// <summary>
        /// Gets the filetime.
        /// </summary>
        /// <param name="ticks">The ticks.</param>
        /// <returns>FILETIME.</returns>
        public static System.Runtime.InteropServices.ComTypes.FILETIME GetFILETIME(long ticks)
        {
            System.Runtime.InteropServices.ComTypes.FILETIME ft = new System.Runtime.InteropServices.ComTypes.FILETIME();

            ft.dwHighDateTime = (int)((ticks >> 32) & 0x00000000ffffffff);
            ft.dwLowDateTime = (int)(ticks & 0x00000000ffffffff);

            return ft;
        }

        /// <summary>
        /// Gets the ticks.
        /// </summary>
        /// <param name="datetime">The datetime.</param>
        /// <returns>System.Int64.</returns>
        public static long GetTicks(DateTime datetime)
        {
            if (datetime <= FILETIME_BaseTime)
            {
                return 0;
            }

            TimeSpan ticks = (new TimeSpan(datetime.Ticks) - new TimeSpan(FILETIME_BaseTime.Ticks));

            return ticks.Ticks;
        }

        /// <summary>
        /// Gets the filetime.
        /// </summary>
        /// <param name="datetime">The datetime.</param>
        /// <returns>FILETIME.</returns>
        public static System.Runtime.InteropServices.ComTypes.FILETIME GetFILETIME(DateTime datetime)
        {
            long ticks = GetTicks(datetime);

            System.Runtime.InteropServices.ComTypes.FILETIME ft = new System.Runtime.InteropServices.ComTypes.FILETIME();

            ft.dwHighDateTime = (int)((ticks >> 32) & 0x00000000ffffffff);
            ft.dwLowDateTime = (int)(ticks & 0x00000000ffffffff);

            return ft;
        }
        /// <summary>
        /// Clones the specified source.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <returns>System.Object.</returns>
        /// <exception cref="System.NotSupportedException">Object cannot be cloned.</exception>
        public static object Clone(object source)
        {
            if (source == null) return null;
            else
            {
                //is it a value type?
                if (source is PropertyValue && ((PropertyValue)source).ValueContainer.GetString() == null)
                    return null;
                if (source.GetType().IsValueType)
                {
                    return source;
                }
                else
                {
                    if (source.GetType().IsArray || source.GetType() == typeof(Array))
                    {
                        //is it an array (is quite an exception to clone)
                        Array array = (Array)((Array)source).Clone();

                        for (int ii = 0; ii < array.Length; ii++)
                        {
                            array.SetValue(Clone(array.GetValue(ii)), ii);
                        }

                        return array;
                    }

                    try
                    {
                        return ((ICloneable)source).Clone();
                    }
                    catch
                    {
                        throw new NotSupportedException("Object cannot be cloned.");
                    }
                }
            }
        }

        /// <summary>
        /// Converts the results.
        /// </summary>
        /// <param name="results">The results.</param>
        /// <returns>IntPtr.</returns>
        internal static IntPtr GetHRESULTs(IResult[] results)
        {
            int[] hresults = new int[results.Length];

            for (int ii = 0; ii < results.Length; ii++)
            {
                if (results[ii] != null)
                {
                    hresults[ii] = (int)results[ii].ResultID;
                }
                else
                {
                    // unchecked is needed because the constant exceeds int.MaxValue. The bits are
                    // kept as a negative int.
                    hresults[ii] = unchecked((int)0xC0040001);
                }
            }

            IntPtr pHRESULTS = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(System.Runtime.InteropServices.Marshal.SizeOf(typeof(int)) * results.Length);
            System.Runtime.InteropServices.Marshal.Copy(hresults, 0, pHRESULTS, results.Length);
            return pHRESULTS;
        }


        /// <summary>
        /// To ft.
        /// </summary>
        /// <param name="dateTime">The date time.</param>
        /// <returns>System.Int64.</returns>
        public static long ToFT(DateTime dateTime)
        {
            return GetTicks(dateTime);
        }

        /// <summary>
        /// Converts the specified p.
        /// </summary>
        /// <param name="p">The p.</param>
        /// <param name="type">The type.</param>
        /// <returns>System.Object.</returns>
        internal static object Convert(object p, Type type)
        {
            switch (System.Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    {
                        bool ret;
                        if (p.TryConvert(out ret))
                        {
                            return ret;
                        }

                        break;
                    }
                case TypeCode.Byte:
                    {
                        byte ret;
                        if (p.TryConvert(out ret))
                        {
                            return ret;
                        }

                        break;
                    }
                case TypeCode.Char:
                    {
                        char ret;
                        if (p.TryConvert(out ret))
                        {
                            return ret;
                        }
                        break;
                    }
                case TypeCode.DateTime:
                    {
                        DateTime ret;
                        if (p.TryConvert(out ret))
                        {
                            return ret;
                        }
                        break;
                    }
                case TypeCode.Decimal:
                    {
                        decimal ret;
                        if (p.TryConvert(out ret))
                        {
                            return ret;
                        }
                        break;
                    }
                case TypeCode.Double:
                    {
                        double ret;
                        if (p.TryConvert(out ret))
                        {
                            return ret;
                        }
                        break;
                    }
                case TypeCode.Empty:
                    {
                        return p;
                    }
                case TypeCode.Int16:
                    {
                        Int16 ret;
                        if (p.TryConvert(out ret))
                        {
                            return ret;
                        }
                        break;
                    }
                case TypeCode.Int32:
                    {
                        Int32 ret;
                        if (p.TryConvert(out ret))
                        {
                            return ret;
                        }
                        break;
                    }
                case TypeCode.Int64:
                    {
                        Int64 ret;
                        if (p.TryConvert(out ret))
                        {
                            return ret;
                        }
                        break;
                    }
                case TypeCode.Object:
                    {
                        return p;
                    }
                case TypeCode.SByte:
                    {
                        sbyte ret;
                        if (p.TryConvert(out ret))
                        {
                            return ret;
                        }
                        break;
                    }
                case TypeCode.Single:
                    {
                        float ret;
                        if (p.TryConvert(out ret))
                        {
                            return ret;
                        }
                        break;
                    }
                case TypeCode.String:
                    {
                        return p.ValToString();
                    }
                case TypeCode.UInt16:
                    {
                        UInt16 ret;
                        if (p.TryConvert(out ret))
                        {
                            return ret;
                        }
                        break;
                    }
                case TypeCode.UInt32:
                    {
                        UInt32 ret;
                        if (p.TryConvert(out ret))
                        {
                            return ret;
                        }
                        break;
                    }
                case TypeCode.UInt64:
                    {
                        UInt64 ret;
                        if (p.TryConvert(out ret))
                        {
                            return ret;
                        }
                        break;
                    }
            }

            return p;
        }
    }

    /// <summary>
    /// An exception for an operation.
    /// </summary>
    public class ResultIDException : System.ApplicationException
    {
        /// <summary>
        /// Gets the result code associated with the exception.
        /// </summary>
        /// <value>
        /// The result.
        /// </value>
        public ResultIDs Result
        {
            get { return m_result; }
        }

        #region private Field
        /// <summary>
        /// Both constructors replace this E_FAIL default.
        /// </summary>
        ResultIDs m_result = ResultIDs.E_FAIL;
        #endregion
        #region Constructors

        /// <summary>
        /// Initializes the exception with the specified result.
        /// </summary>
        public ResultIDException(ResultIDs result)
            : base(result.ToString())
        {
            m_result = result;
        }

        /// <summary>
        /// Initializes the exception with the specified result.
        /// </summary>
        public ResultIDException(ResultIDs result, string message)
            : base(result.ToString() + "\r\n" + message)
        {
            // The message is the result name, a CRLF, then the given text.
            m_result = result;
        }
        #endregion
    }

}
