/*
 * Turns a raw property value into a client-facing value notification. It fills id, times, quality
 * and data type from a PropertyValue and formats the stored value by data type. The constructor
 * and InitByValue share the same path, so an existing model can be refilled with a newer value.
 */
using MinoVel.Service.Models.Cache;
using MinoVel.Infrastructure.Common;
using MinoVel.Service.Models.ViewModels;
using System;
using MinoVel.Infrastructure.Value;
using MinoVel.Infrastructure.Tools;
using MinoVel.Service.Models.ViewModels.Edit;

namespace MinoVel.Service.Models.ViewModels.Read
{
    public class ValueReadModel : ClientNotify
    {
        public ValueReadModel(PropertyValue p, EDataType dataType, string format)
        {
            InitByValue(p, dataType, format);
        }

        //устанавливает значения по свойству просмотра
        public void InitByValue(PropertyValue p, EDataType dataType, string format)
        {
            // With no value, only CreationTime, Quality and Value are cleared; PropertyId,
            // UpdateTime, QualityDesc and DataType keep what they held.
            if (p == null)
            {
                CreationTime = null;
                Quality = null;
                Value = null;
                return;
            }
            PropertyId = p.PropertyId;
            CreationTime = p.CreationTime;
            UpdateTime = p.UpdateTime;
            // Formatting follows the dataType argument, while the DataType property is then taken
            // from the value itself, so the two can differ.
            Value = FormatValue(p.ValueContainer, dataType, format);
            QualityDesc = QualityConverter.OPCQualityToStringFull(p.Quality);
            Quality = p.Quality;
            DataType = p.DataType;

        }

        /// <summary>
        /// возвращает отформатированное значение
        /// </summary>
        public static object FormatValue(ValueContainer val, EDataType dataType, string format)
        {
            // An empty container, or one holding no object, gives null for every data type.
            if (val == null || val.GetObject() == null) return null;

            object ret;
            if (dataType == EDataType.File)
            {
                // A file value without a description is shown as FileDescription.Empty rather than
                // null.
                ret = FileValueReadDesc.CreateFromFileDescription(val.GetFile() ?? FileDescription.Empty);
            }
            else if (dataType == EDataType.DateTime)
            {
                DateTime? dt = val.GetDateTimeSafe();
                // A value that is not a valid date is passed through in its string form.
                ret = dt != null ? (object)dt : val.GetString();
            }
            else if (dataType == EDataType.Boolean)
            {
                // An unreadable boolean is shown as false.
                ret = val.GetBoolSafe() ?? false;
            }
            else if (dataType == EDataType.Image)
            {
                ret = val.GetObject();
            }
            else if (TypeHelper.IsNumType(dataType))
            {
                double? d = val.GetDoubleSafe();
                if (d != null)
                {
                    // Numeric values are returned as strings; for example, 3.14159 with format F2
                    // gives 3.14 under a culture that uses a dot.
                    if (string.IsNullOrEmpty(format))
                    {
                        ret = d.ToString();
                    }
                    else
                    {
                        try
                        {
                            ret = d.Value.ToString(format);
                        }
                        catch
                        {
                            // A format string that double.ToString rejects falls back to the
                            // default text instead of failing.
                            ret = d.Value.ToString();
                        }
                    }
                }
                else
                {
                    ret = null;
                }
            }
            else if (dataType == EDataType.Alarm)
            {
                ret = val.GetAlarm();
            }
            else
            {
                ret = val.GetString();
            }
            return ret;
        }

        public Guid PropertyId { get; set; }
        public DateTime? CreationTime { get; set; }
        public DateTime? UpdateTime { get; set; }
        public object Value { get; set; }
        public string QualityDesc { get; set; }
        public Quality? Quality { get; set; }
        public EDataType DataType { get; set; }

        public override string Type => "Value";
    }
}
