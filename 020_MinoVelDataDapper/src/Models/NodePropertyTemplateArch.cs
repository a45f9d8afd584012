/*
 * Storage shape of a NodePropertyTemplate, with a field for each model field. Create and ToModel
 * copy the fields in both directions. The template's ValueContainer is kept as a nullable DataType
 * plus a byte array, and these are rebuilt into a container only when DataType is set.
 */
using System;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Value;

namespace MinoVel.Data.Dapper.Models
{
    class NodePropertyTemplateArch : IHasId
    {
        public Guid Id { get; set; }

        public DateTime CreationTime { get; set; }

        public string DisplayName { get; set; }

        public Guid? TemplateId { get; set; }

        public Guid ParentId { get; set; }

        public EDataType PropertyDataType { get; set; }

        public string Description { get; set; }

        public bool IsArchive { get; set; }

        public bool IsHidden { get; set; }

        /// <summary>
        /// A null DataType means no value is stored, and ToModel then yields a null ValueContainer.
        /// This is separate from PropertyDataType, which is always copied.
        /// </summary>
        public EDataType? DataType { get; set; }

        public byte[] DataValue { get; set; }

        public DateTime UpdateValueTime { get; set; }

        public EUpdateValueMode UpdateValueMode { get; set; }

        /// <summary>
        /// Returns DisplayName, which may be null.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }

        private ValueContainer GetValue()
        {
            ValueContainer vc = null;

            if (DataType != null)
            {
                // A set type with null bytes gives a default of that type. Parse is not wrapped in
                // a try here, so any exception it throws on stored bytes propagates out of
                // ToModel.
                vc = DataValue != null ? ValueContainer.Parse(DataValue, DataType.Value, false) : ValueContainer.CreateDefault(DataType.Value, false);
            }

            return vc;
        }

        public NodePropertyTemplate ToModel()
        {
            return new NodePropertyTemplate
            {
                Id = Id,
                CreationTime = CreationTime,

                DisplayName = DisplayName,
                TemplateId = TemplateId,
                ParentId = ParentId,

                PropertyDataType = PropertyDataType,
                Description = Description,

                IsArchive = IsArchive,
                IsHidden = IsHidden,
                ValueContainer = GetValue(),
                UpdateValueTime = UpdateValueTime,
                UpdateValueMode = UpdateValueMode
            };
        }

        #region factory

        public static NodePropertyTemplateArch Create(NodePropertyTemplate model)
        {
            var res = new NodePropertyTemplateArch
            {
                Id = model.Id,
                CreationTime = model.CreationTime,

                DisplayName = model.DisplayName,
                TemplateId = model.TemplateId,
                ParentId = model.ParentId,

                PropertyDataType = model.PropertyDataType,
                Description = model.Description,

                IsArchive = model.IsArchive,
                IsHidden = model.IsHidden,
            };

            // A null ValueContainer leaves both DataType and DataValue null, so a round trip
            // through ToModel returns null. Otherwise the type and the serialized bytes are stored
            // together.
            res.DataValue = model.ValueContainer?.ConvertValueToBytes();
            res.DataType = model.ValueContainer?.DataType;

            // Update time and mode are copied unchanged and are independent of whether a value is
            // present.
            res.UpdateValueTime = model.UpdateValueTime;
            res.UpdateValueMode = model.UpdateValueMode;

            return res;
        }

        #endregion
    }
}
