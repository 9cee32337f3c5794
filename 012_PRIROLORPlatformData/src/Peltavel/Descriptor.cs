/*
 * Binds one property of a DescriptorGroup to a typed value, a default and an XML form. Reads and
 * writes go through reflection on that property, so the group object holds the value and the
 * descriptor only points at it. The default comes from the property's DescriptorAttribute,
 * converted to T, unless SetValueAsDefault has pinned the current value in m_default. Xml handles
 * time spans, units and fractions separately and sends every other type through the ValueString
 * text conversion.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;

namespace PRIROLOR.Platform.Data.Peltavel
{
    public class Descriptor<T> : IDescriptor
    {
        /// <summary>
        /// Assigning Value writes the converted value into the group's property, so constructing a
        /// descriptor also sets the group. Any exception is rethrown with the property name
        /// attached.
        /// </summary>
        public Descriptor(DescriptorGroup descriptorGroup, PropertyInfo property, object value)
        {
            try
            {
                DescriptorGroup = descriptorGroup;
                Property        = property;
                Value           = ConvertFromObject(value);
            } catch( Exception ex )
            {
                throw new InvalidOperationException("Unhandled exception when creating descriptor: DescriptorName=" + property.Name, ex);
            }
        }

        /// <summary>
        /// Builds a descriptor over the same property on another group; the constructor copies the
        /// current value into that group.
        /// </summary>
        public IDescriptor CopyTo(DescriptorGroup descriptorGroup) => new Descriptor<T>(descriptorGroup, Property, Value);

        public DescriptorGroup DescriptorGroup { get; set; }

        private PropertyInfo Property { get; set; }

        /// <summary>
        /// Null until SetValueAsDefault runs. While it is null, the attribute default is used.
        /// </summary>
        object m_default;

        public string Name
        {
            get => Property.Name;
        }

        public int Version
        {
            // Reports the property's VersionAttribute, or 1 when the property has none.
            get => Property.GetCustomAttribute<VersionAttribute>()?.Version ?? 1;
        }

        public T Value
        {
            get
            {
                var value = ((IDescriptor)this).Value;
                // A null stored value reads as the default.
                return value == null ? Default : (T)value;
            }
            set
            {
                // Boxing a null nullable or reference value gives null, which is replaced by the
                // default before the property is written.
                object boxed = value;
                ((IDescriptor)this).Value = boxed ?? Default;
            }
        }

        public T Default
        {
            get
            {
                var value = ((IDescriptor)this).Default;
                // For any T that is not Nullable<>, a null default returns default(T). For
                // Nullable<>, the null falls through and casts to an empty nullable.
                if (value == null && Nullable.GetUnderlyingType(typeof(T)) == null)
                {
                    return default(T);
                }

                return (T)value;
            }
        }

        public Type DataType
        {
            get => typeof(T);
        }

        object IDescriptor.Value
        {
            get
            {
                return Property.GetValue(DescriptorGroup);
            }
            set
            {
                Property.SetValue(DescriptorGroup, value);
            }
        }

        object IDescriptor.Default
        {
            get
            {
                // Attribute defaults are converted again on every read and are not cached. A
                // pinned m_default takes precedence.
                if (m_default == null)
                {
                    var descriptorAttribute = Property.GetCustomAttribute<DescriptorAttribute>();

                    return ConvertFromObject(descriptorAttribute?.Default);
                }
                else
                {
                    return m_default;
                }
            }
        }

        public bool IsDefault
        {
            get
            {
                var id = (IDescriptor)this;

                // Compares the value with Equals against the default; a null value counts as
                // default.
                if (id.Value != null)
                {
                    return id.Value.Equals(id.Default);
                }

                return true;
            }
        }

        public void SetToDefault()
        {
            Value = Default;
        }

        public void SetValueAsDefault()
        {
            // Pins the current value as the default, so later IsDefault checks and SetToDefault
            // calls use it instead of the attribute default.
            m_default = Value;
        }

        public XElement Xml
        {
            get
            {
                // Time spans are written as a tick count. When the sequence has a TimeFamily, the
                // ticks come from its ConvertToTicks instead of ts.Ticks.
                if ((typeof(T) == typeof(BKTimeSpan) || typeof(T) == typeof(BKTimeSpan?)) && (object)Value != null)
                {
                    var ts = (BKTimeSpan)(object)Value;
                    var ticks = ts.Ticks;
                    var timeFamily = DescriptorGroup.Sequence.TimeFamily;
                    if (timeFamily != null)
                    {
                        ticks = timeFamily.ConvertToTicks(ts);
                    }
                    var str = Convert.ToString(ticks, CultureInfo.InvariantCulture);
                    return new XElement(Name, ticks.ToString());
                }
                else if (typeof(T) == typeof(Unit))
                {
                    // A null unit is written as the text null under Name. Otherwise the unit's own
                    // Xml element is returned.
                    if ((object)Value == null)
                    {
                        return new XElement(Name, "null");
                    }
                    else
                    {
                        return((Unit)(object)Value).Xml;
                    }
                }
                else if (typeof(T) == typeof(Fraction))
                {
                    return ((Fraction)(object)Value).ToXml(Name);
                }
                return new XElement(Name, ValueString);
            }
            set
            {
                // For a time span, the text null skips this branch and reaches the final else,
                // where ValueString maps it back to the default.
                if ((typeof(T) == typeof(BKTimeSpan) || typeof(T) == typeof(BKTimeSpan?)) && value.Value != "null")
                {
                    // Reads the tick count the getter wrote and converts it back through the same
                    // TimeFamily when one is set.
                    var ticks = value.Value.ConvertToType<long>();
                    var timeFamily = DescriptorGroup.Sequence.TimeFamily;
                    if (timeFamily != null)
                    {
                        Value = (T)(object)timeFamily.ConvertFromTicks((long)ticks);
                    }
                    else
                    {
                        Value = (T)(object)new BKTimeSpan(ticks);
                    }
                }
                else if (typeof(T) == typeof(Unit))
                {
                    // Unit.Create receives the whole element, mirroring the getter that returns
                    // the unit's own Xml.
                    Value = (T)(object)Unit.Create(value);
                    return;
                }
                else if( typeof(T) == typeof(Fraction))
                {
                    Value = (T)(object)value.ToFraction();
                }
                else
                {
                    ValueString = value.Value;
                }
            }
        }

        public string ValueString {
            get
            {
                var v = (string)null;
                var val = Value;
                // A null value is written as the literal text null, which the setter maps back to
                // the default.
                if ((object)val == null)
                {
                    v = "null";
                }
                else
                {
                    v = val.ConvertToString();
                }

                return v;
            }
            set {
                // && binds tighter than ||. The text null resets a descriptor of any type, while
                // an empty string resets only CanInterpretationType descriptors; other empty
                // strings go on to ConvertToType.
                if (value == "null" || value == string.Empty && DataType == typeof(CanInterpretationType))
                {
                    Value = Default;
                }
                else
                {
                    Value = value.ConvertToType<T>();
                }
            }
        }

        T ConvertFromObject(object value)
        {
            try
            {
                // Converts through text so that an attribute default of another type can become T.
                // If conversion throws, Nullable<> types get null and all others get default(T).
                return value.ConvertToString().ConvertToType<T>();
            }
            catch
            {
                if( Nullable.GetUnderlyingType(typeof(T)) != null)
                {
                    return (T)(object)null;
                }

                return default(T);
            }
        }
    }
}
