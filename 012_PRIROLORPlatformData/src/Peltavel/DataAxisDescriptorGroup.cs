/*
 * Forms the abstract, non-generic base for data-axis descriptor groups. It records the element
 * Type the axis carries and exposes overridable axis properties, from length and unit to spacing,
 * Cpb and LogIso band settings and value arrays. Only the constructors set DataType, since its
 * setter is internal.
 */
using System;
using System.Reflection;

namespace PRIROLOR.Platform.Data.Peltavel
{
    public abstract class DataAxisDescriptorGroup : DescriptorGroup
    {
        public virtual Type DataType { get; internal set; }

        public virtual DataAxisType Type { get; set; }

        public virtual int Length { get; set; }

        public virtual Unit Unit { get; set; }

        public virtual object LinearDelta { get; set; }
        public virtual object LogarithmicFactor { get; set; }
        public virtual object InitialValue { get; set; }
        public virtual int? CpbNumberFractions { get; set; }
        public virtual int? CpbFirstBand { get; set; }
        public virtual int? CpbBaseSystem { get; set; }
        public virtual int? LogIsoNumberFractions { get; set; }
        public virtual int? LogIsoFirstBand { get; set; }
        public virtual object[] Values { get; set; }
        public virtual object[] LowerValues { get; set; }
        public virtual object[] UpperValues { get; set; }
        public virtual int? NoOfStatisticsCounters { get; set; }
		
		public DataAxisDescriptorGroup(SequenceDescription sequence, Type dataType)
            : base(sequence)
        {
            DataType = dataType;
        }

        protected DataAxisDescriptorGroup(Type dataType)
            : base()
        {
            DataType = dataType;
        }

        /// <summary>
        /// GetType gives the runtime subclass, so that subclass's VersionAttribute decides the
        /// result. A class without one yields null, which falls back to 1; an attribute reporting 3
        /// yields 3.
        /// </summary>
        public override int Version => GetType().GetCustomAttribute<VersionAttribute>()?.Version ?? 1;
    }
}
