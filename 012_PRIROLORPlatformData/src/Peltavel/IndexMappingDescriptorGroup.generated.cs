/*
 * Describes how indices map to values: explicit, linear with a delta, logarithmic with a factor,
 * or constant, each optionally with an initial value. The abstract base keeps these parameters as
 * object. The generic subclass hides them with T? properties that unbox the same storage, so both
 * views share one set of fields. Every Set method goes through SetIndexMapping, which writes all
 * four fields at once, and GetXml drops the parameters that do not belong to the current mapping
 * type.
 */
using System;
using System.Reflection;
using System.Xml.Linq;

namespace PRIROLOR.Platform.Data.Peltavel
{
    public abstract class IndexMappingDescriptorGroup : DescriptorGroup
    {
        protected IndexMappingDescriptorGroup(SequenceDescription sequence) : base(sequence)
        {
        }

#pragma warning disable IDE0051 // Remove unused private members
        /// <summary>
        /// Parameterless constructor for subclasses that build a blank group, as CreateEmpty does.
        /// </summary>
        internal IndexMappingDescriptorGroup()
        {
        }
#pragma warning restore IDE0051 // Remove unused private members

        public virtual IndexMappingType Type { get; set; }
        public virtual object           LinearDelta { get; set; }
        public virtual object           LogarithmicFactor { get; set; }
        public virtual object           InitialValue { get; set; }

        /// <summary>
        /// Each Set method passes null for the fields its type does not use, so switching from
        /// linear to constant, for example, clears LinearDelta.
        /// </summary>
        public virtual void SetExplicit() => SetIndexMapping(IndexMappingType.Explicit, null, null, null);

        public virtual void SetLinear(object linearDelta, object initialValue = null) => SetIndexMapping(IndexMappingType.Linear, linearDelta, null, initialValue);

        public virtual void SetLogarithmic(object logarithmicFactor, object initailValue = null) => SetIndexMapping(IndexMappingType.Logarithmic, null, logarithmicFactor, initailValue);

        public virtual void SetConstant(object initialValue = null) => SetIndexMapping(IndexMappingType.Constant, null, null, initialValue);

        /// <summary>
        /// Overwrites all four fields together, which keeps Type consistent with its parameters.
        /// </summary>
        protected virtual void SetIndexMapping(IndexMappingType type, object linearDelta, object logarithmicFactor, object initialValue)
        {
            Type = type;
            LinearDelta = linearDelta;
            LogarithmicFactor = logarithmicFactor;
            InitialValue = initialValue;
        }
        public override int Version
        {
            // Reads VersionAttribute from the runtime class rather than from a property, and
            // returns 1 when the class has none.
            get => GetType().GetCustomAttribute<VersionAttribute>()?.Version ?? 1;
        }
    }

    public class IndexMappingDescriptorGroup<T> : IndexMappingDescriptorGroup where T:struct
    {
		[DescriptorAttribute(Default=null)]
		public T? LinearDelta { get { return (T?)base.LinearDelta; } set { base.LinearDelta = value; } } 
		[DescriptorAttribute(Default=null)]
		public T? LogarithmicFactor { get { return (T?)base.LogarithmicFactor; } set { base.LogarithmicFactor = value; } }
		
		/// <summary>
		/// The Version attribute gives this descriptor version 20190101 instead of 1, as reported
		/// by Descriptor.Version.
		/// </summary>
		[Version(20190101)]
		[DescriptorAttribute(Default=null)]
		public T? InitialValue { get { return (T?)base.InitialValue; } set { base.InitialValue = value; } } 
		[DescriptorAttribute(Default=IndexMappingType.None)]
		public override IndexMappingType Type { get { return base.Type; } set { base.Type = value; } } 
		/// <summary>
		/// These typed overloads box T and T? into the base object setters; a null initial value
		/// stays null.
		/// </summary>
		public void SetLinear(T linearDelta, T? initialValue = null) => base.SetLinear(linearDelta, initialValue);
		public void SetLogarithmic(T logarithmicFactor, T? initialValue = null) => base.SetLogarithmic(logarithmicFactor, initialValue);
		public void SetConstant(T? initialValue = null) => base.SetConstant(initialValue);
 
        public override XElement GetXml(string name, bool mustIncludeDefaults = false)
        {
            var xml = base.GetXml(name, mustIncludeDefaults);
            // Removes LinearDelta unless Type is Linear, and LogarithmicFactor unless Type is
            // Logarithmic, even when mustIncludeDefaults is true. InitialValue is kept for every
            // type, so a Constant mapping writes neither parameter.
            if (Type != IndexMappingType.Linear)
            {
                var xe = xml.Element("LinearDelta");
                if (xe != null)
                {
                    xe.Remove();
                }
            }
            if (Type != IndexMappingType.Logarithmic)
            {
                var xe = xml.Element("LogarithmicFactor");
                if (xe != null)
                {
                    xe.Remove();
                };
            }
            return xml;
        }

        public IndexMappingDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
        internal IndexMappingDescriptorGroup() { }

        /// <summary>
        /// Returns a blank group of the same closed type, built with the internal constructor.
        /// </summary>
        internal override DescriptorGroup CreateEmpty()
        {
            return new IndexMappingDescriptorGroup<T>();
        }
    }
}
