/*
 * Read model for a full property value built from a cached property, adding identity, display
 * name, flags, tags and sorted attributes to the formatted value.
 */
namespace MinoVel.Service.Models.ViewModels.Read
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using MinoVel.Infrastructure.Common;
    using MinoVel.Service.Models.Cache;

    public class FullValueReadModel : ValueReadModel
    {
        public FullValueReadModel(PropCache np) : 
            base(np.Value, np.DataType, np.Format)
        {
            // The base constructor has already applied np.Value. PropertyId is then reset to the
            // cached property's id, and DataType to its declared type, overriding whatever the
            // value carried.
            Id = np.Id;
            PropertyId = np.Id;
            DisplayName = np.DisplayName;
            ReadOnly = np.ReadOnly;
            DataType = np.DataType;
            IsArchive = np.IsArchive;
            // Attributes are sorted by name and copied to a list, or left null when the cache has
            // none.
            Attributes = np.Attributes != null ? np.Attributes.OrderBy(s => s.Name, new NumberedStringComparer()).ToList() : null;
            Tags = np.Tags;
        }

        public System.Guid Id { get; set; }

        public string DisplayName { get; set; }

        public Guid? TemplateId { get; set; }

        public bool ReadOnly { get; set; }

        public bool IsArchive { get; set; }

        public IEnumerable<string> Tags { get; set; }

        public string DataTypeName => this.DataType.ToString();
        public string MeasUnit { get; set; }

        public bool ReadOnlye { get; set; }
        public IEnumerable<AttributeCache> Attributes;

        public override string ToString()
        {
            return DisplayName;
        }

        /// <summary>
        /// Sets DataType and PropertyId from prop, then calls InitByValue; when p is not null, that
        /// call overwrites both with the value's own PropertyId and DataType.
        /// </summary>
        public void Init(PropertyValue p, PropCache prop)
        {
            if (prop == null) throw new ArgumentNullException("prop");
            DataType = prop.DataType;
            PropertyId = prop.Id;
            MeasUnit = prop.MeasUnit;

            InitByValue(p, prop.DataType, prop.Format);

        }
    }
}
