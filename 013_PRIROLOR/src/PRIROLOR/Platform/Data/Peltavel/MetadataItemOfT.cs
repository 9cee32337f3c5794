/*
 * Typed form of MetadataItem: Value casts the shared base Value to T, and ValueString converts
 * between T and text through ConvertToString and ConvertToType<T>.
 */
using System;

namespace PRIROLOR.Platform.Data.Peltavel
{
    public class MetadataItem<T> : MetadataItem
    {
        public MetadataItem(string name) : base(name, typeof(T), null, null)
        { }

        public MetadataItem(string name, T value = default, Unit unit = null) : base(name, typeof(T), value, unit)
        { }

        public T Value
        {
            get { return (T)base.Value; }
            set { base.Value = value; }
        }

        public override string ValueString
        {
            get { return Value.ConvertToString(); }
            set { Value = value.ConvertToType<T>(); }
        }

        /// <summary>
        /// Reports typeof(T), whatever Type the base constructor stored.
        /// </summary>
        public override Type Type { get { return typeof(T); } }
    }
}
