/*
 * Attributes that mark templated properties and types; TemplatedPropAttribute defaults UpdateMode
 * to Allways and refuses IfNotOverride.
 */
using System;

namespace MinoVel.Entities.Common
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class TemplatedPropAttribute : Attribute
    {
        public TemplatedPropAttribute()
        {
            UpdateMode = EUpdateValueMode.Allways;
        }

        public string TargetProperty { get; set; }
        private EUpdateValueMode _updateMode;
        public EUpdateValueMode UpdateMode
        {
            get => _updateMode; set
            {
                // Setting IfNotOverride throws NotSupportedException, also when it is written in
                // an attribute usage and the attribute is later instantiated through reflection.
                if (value == EUpdateValueMode.IfNotOverride)
                {
                    throw new NotSupportedException();
                }
                _updateMode = value;
            }
        }
    }
    public class TemplatedTypeAttribute : Attribute
    {
        public Type TargetType { get; set; }
    }
}
