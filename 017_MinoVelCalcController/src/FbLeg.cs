/*
 * Defines a function block's connection point, which holds a typed value with a quality and two
 * timestamps and becomes dirty whenever any of them is written. An incoming value is accepted only
 * when its UpdateTime is strictly later than the leg's own, and the leg then adopts the source's
 * quality and timestamps. Input and output legs differ only in how they start: inputs start dirty
 * with GOOD quality, and outputs start clean and waiting for initial data. FbLegState carries the
 * same fields as plain settable properties.
 */
using System;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Value;

namespace MinoVel.CalcController
{
    public class FbLegState
    {
        public bool IsDirty { get; set; }

        public bool IsInitailized { get; set; }

        public String Value { get; set; }
        public String Name { get; set; }
        public Quality Quality { get; set; }

        public DateTime CreationTime { get; set; }
        public DateTime UpdateTime { get; set; }
    }

    public abstract class FbLeg: MarshalByRefObject
    {
        private Quality _quality;

        /// <summary>
        /// quality
        /// </summary>
        public Quality Quality
        {
            get { return _quality; }
            set
            {
                // Any write marks the leg dirty, even with the same quality, but CreationTime
                // restarts only when the quality actually changes.
                if (_quality != value)
                    CreationTime = DateTime.UtcNow;
                _quality = value;
                _updateTime = DateTime.UtcNow;
                IsDirty = true;
            }
        }

        private DateTime _creationTime;

        /// <summary>
        /// время было записано серверу
        /// </summary>
        public DateTime CreationTime
        {
            get { return _creationTime; }
            set
            {
                _creationTime = value;
                // Writing the backing field skips UpdateTime's equality check, so every
                // CreationTime write also stamps UpdateTime with the current time.
                _updateTime = DateTime.UtcNow;
                IsDirty = true;
            }
        }

        private DateTime _updateTime;

        /// <summary>
        /// время когда данные пришли
        /// </summary>
        public DateTime UpdateTime
        {
            get { return _updateTime; }
            protected set
            {
                if (_updateTime == value)
                    return;
                _updateTime = value;
                IsDirty = true;
            }
        }

        /// <summary>
        /// The order matters: the CreationTime setter stamps UpdateTime with the current time, so
        /// UpdateTime is set to MinValue last, and any real incoming value is then newer than the
        /// leg.
        /// </summary>
        protected FbLeg()
        {
            Quality = Quality.GOOD;
            CreationTime = DateTime.MinValue;
            UpdateTime = DateTime.MinValue;
        }

        /// <summary>
        /// Инициализирована ли нога значением?
        /// </summary>
        public bool IsInitailized { get; protected set; }

        public string Name { get; protected set; }

        public IFbFunction Fb { get; protected set; }

        public bool IsDirty { get; internal set; }

        internal void Reset()
        {
            IsDirty = false;
        }

        internal void SetDirty()
        {
            IsDirty = true;
        }

        #region Value

        /// <summary>
        /// Get value for executing function
        /// </summary>
        /// <returns></returns>
        public abstract Object GetValue();

        public Object Value
        {
            get { return GetValue(); }
        }

        public abstract void SetPropertyValue(PropertyValue value);

        public abstract PropertyValue ExtractPropertyValue(Guid propertyId);

        #endregion

        public bool IsError
        {
            get { return QualityConverter.IsBad(Quality); }
        }

        public override string ToString()
        {
            return (Fb != null ? Fb + "." : string.Empty) + Name;
        }

        internal void SetError()
        {
            Quality = Quality.BAD;
        }
    }

    public abstract class FbLeg<T> : FbLeg
    {
        private readonly ValueContainer<T> _container;

        public override Object GetValue()
        {
            return _container.Value;
        }

        protected FbLeg(ValueContainer container)
        {
            if (container == null)
                throw new ArgumentNullException("container");
            // Throws unless the container is a ValueContainer<T> for this leg's T.
            _container = (container as ValueContainer<T>) ?? throw new ArgumentException("container wrong type");
        }

        public T Value
        {
            get { return _container.Value; }
            // Every set marks the leg initialized and dirty and stamps UpdateTime; CreationTime
            // changes only when the new value differs from the current one.
            set
            {
                IsInitailized = true;
                IsDirty = true;
                if (!Equals(value, _container.Value))
                    CreationTime = DateTime.UtcNow;
                UpdateTime = DateTime.UtcNow;
                _container.SetValue(value);
            }
        }

        public void SetValue<T1>(FbLeg<T1> val)
        {
            // A source with an equal or older UpdateTime is ignored. If the container copy fails,
            // the value falls back to default(T) with UNCERTAIN quality. The source timestamps are
            // applied last, so they replace the times stamped by the setters above.
            if (val == null || UpdateTime >= val.UpdateTime)
                return;
            if (_container.CopyFrom(val._container))
            {
                IsInitailized = true;
                Quality = val.Quality;
            }
            else
            {
                Value = default(T);
                Quality = Quality.UNCERTAIN;
            }
            CreationTime = val.CreationTime;
            UpdateTime = val.UpdateTime;
        }

        public override void SetPropertyValue(PropertyValue val)
        {
            if (val == null || UpdateTime >= val.UpdateTime)
                return;
            // Unlike SetValue, a failed copy keeps the previous value and only lowers the quality
            // to UNCERTAIN; the timestamps still come from the incoming value.
            if (_container.CopyFrom(val.ValueContainer))
            {
                IsInitailized = true;
                Quality = val.Quality;
            }
            else
                Quality = Quality.UNCERTAIN;

            CreationTime = val.CreationTime;
            UpdateTime = val.UpdateTime;
        }

        public override PropertyValue ExtractPropertyValue(Guid propertyId)
        {
            // Object containers are parsed again from their content, and all other containers are
            // copied; the leg's quality and timestamps go with the value.
            if (_container is ValueContainerObject)
            {
                return PropertyValue.Create(propertyId, ValueContainer.Parse(_container.GetObject()), CreationTime,
                    Quality, UpdateTime);
            }
            return PropertyValue.Create(propertyId, _container.CreateCopy(), CreationTime, Quality, UpdateTime);
        }
    }

    public sealed class InputFbLeg<T> : FbLeg<T>
    {
        public InputFbLeg(string name, IFbFunction fbFunction, ValueContainer container)
            : base(container)
        {
            Name = string.Intern(name);
            Fb = fbFunction;
        }
    }

    public sealed class OutputFbLeg<T> : FbLeg<T>
    {
        public OutputFbLeg(string name, IFbFunction fbFunction, ValueContainer container)
            : base(container)
        {
            Name = string.Intern(name);
            Fb = fbFunction;
            Quality = Quality.WaitingForInitialData;
            CreationTime = DateTime.MinValue;
            UpdateTime = DateTime.MinValue;
            // This clears the dirty flag that the property setters above raised, so an output
            // starts clean.
            Reset();
        }

        /// <summary>
        /// A public wrapper that makes the internal SetError callable on output legs from outside
        /// the assembly.
        /// </summary>
        public new void SetError()
        {
            base.SetError();
        }
    }
}
