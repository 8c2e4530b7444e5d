// A plain stand-in for the image editor's API (namespace PaintDotNet.PropertySystem), which is not
// here. It holds only the members that the plug-in and the host example call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PaintDotNet.PropertySystem
{
    /// <summary>
    /// A named value. Names are given as enum values or strings and kept as text, so an enum value
    /// finds its property by its name.
    /// </summary>
    public class Property
    {
        private object value;

        public Property(object name, object defaultValue)
        {
            Name = name.ToString();
            value = defaultValue;
        }

        public string Name { get; private set; }

        public object Value
        {
            get { return value; }
            set { this.value = Validate(value); }
        }

        /// <summary>
        /// Every write goes through here; a subclass throws for a value it refuses.
        /// </summary>
        protected virtual object Validate(object newValue)
        {
            return newValue;
        }
    }

    public class Int32Property : Property
    {
        public Int32Property(object name, int defaultValue, int minValue, int maxValue)
            : base(name, defaultValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
            Value = defaultValue;
        }

        public int MinValue { get; private set; }
        public int MaxValue { get; private set; }

        public new int Value
        {
            get { return (int)base.Value; }
            set { base.Value = value; }
        }

        protected override object Validate(object newValue)
        {
            int v = (int)newValue;
            if (v < MinValue || v > MaxValue)
            {
                throw new ArgumentOutOfRangeException(Name, v, "must be from " + MinValue + " to " + MaxValue);
            }
            return v;
        }
    }

    public class BooleanProperty : Property
    {
        public BooleanProperty(object name, bool defaultValue)
            : base(name, defaultValue)
        {
        }

        public new bool Value
        {
            get { return (bool)base.Value; }
            set { base.Value = value; }
        }
    }

    public class StaticListChoiceProperty : Property
    {
        public StaticListChoiceProperty(object name, object[] valueChoices, object defaultValue)
            : base(name, defaultValue)
        {
            ValueChoices = valueChoices;
        }

        public object[] ValueChoices { get; private set; }

        public static StaticListChoiceProperty CreateForEnum<TEnum>(object name, TEnum defaultValue, bool sortChoices)
        {
            return new StaticListChoiceProperty(name, Enum.GetValues(typeof(TEnum)).Cast<object>().ToArray(), defaultValue);
        }

        protected override object Validate(object newValue)
        {
            if (!ValueChoices.Contains(newValue))
            {
                throw new ArgumentOutOfRangeException(Name, newValue, "is not one of the choices");
            }
            return newValue;
        }
    }

    public class PropertyCollection : IEnumerable<Property>
    {
        private readonly List<Property> properties;

        public PropertyCollection(IEnumerable<Property> properties)
        {
            this.properties = properties.ToList();
        }

        public Property this[object name]
        {
            get { return properties.Single(p => p.Name == name.ToString()); }
        }

        public IEnumerator<Property> GetEnumerator()
        {
            return properties.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
