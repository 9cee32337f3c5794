/*
 * Gives a data axis description a typed view for a value type T. The base group stores deltas,
 * factors, initial values and value arrays as object, and each typed property here boxes on set
 * and unboxes on get. GetXml records the element type in a DataType attribute. Load reads that
 * attribute back before passing the rest of the element to the base loader. The Setup methods
 * fill, in one call, the base fields that belong together for each axis kind.
 */
using System.Linq;
using System.Xml.Linq;

namespace PRIROLOR.Platform.Data.Peltavel
{
    public class DataAxisDescriptorGroup<T> : DataAxisDescriptorGroup where T : struct
    {
        public DataAxisDescriptorGroup(SequenceDescription sequence) : base(sequence, typeof(T))
        {
        }

        /// <summary>
        /// Adds the DataType attribute after the base has written the descriptors, so the element
        /// type travels with the axis and Load can check it.
        /// </summary>
        public override XElement GetXml(string name, bool mustIncludeDefaults = false)
        {
            var xml = base.GetXml(name, mustIncludeDefaults);
            xml.Add(new XAttribute("DataType", typeof(T).ToDescriptionString()));
            return xml;
        }

        /// <summary>
        /// Returns false when the DataType attribute is missing or blank, or when ToDataType yields
        /// null. Only then does it leave the remaining elements to base.Load. DataType is already
        /// assigned even if base.Load later returns false.
        /// </summary>
        public override bool Load(XElement element)
        {
            var dataType = element.Attribute("DataType")?.Value;
            if (string.IsNullOrWhiteSpace(dataType))
            {
                return false;
            }

            DataType = dataType.ToDataType();
            if (DataType == null)
            {
                return false;
            }

            return base.Load(element);
        }

        /// <summary>
        /// Parameterless form used by CreateEmpty; it passes typeof(T) to the base without a
        /// sequence.
        /// </summary>
        internal DataAxisDescriptorGroup() : base(typeof(T))
        {
        }

		public override System.Type DataType { get { return base.DataType; } internal set { base.DataType = value; } }
		[DescriptorAttribute(Default=DataAxisType.None)]
		public override DataAxisType Type { get { return base.Type; } set { base.Type = value; } } 
		[DescriptorAttribute(Default=1)]
		public override int Length { get { return base.Length; } set { base.Length = value; } } 
		[DescriptorAttribute(Default=null)]
		public override Unit Unit { get { return base.Unit; } set { base.Unit = value; } } 
		[DescriptorAttribute(Default=null)]
		public T? LinearDelta { get { return (T?)base.LinearDelta; } set { base.LinearDelta = value; } } 
		[DescriptorAttribute(Default=null)]
		public T? LogarithmicFactor { get { return (T?)base.LogarithmicFactor; } set { base.LogarithmicFactor = value; } } 
		[DescriptorAttribute(Default=null)]
		public T? InitialValue { get { return (T?)base.InitialValue; } set { base.InitialValue = value; } } 
		[DescriptorAttribute(Default=null)]
		public override int? CpbNumberFractions { get { return base.CpbNumberFractions; } set { base.CpbNumberFractions = value; } } 
		[DescriptorAttribute(Default=null)]
		public override int? CpbFirstBand { get { return base.CpbFirstBand; } set { base.CpbFirstBand = value; } } 
		[DescriptorAttribute(Default=null)]
		public override int? CpbBaseSystem { get { return base.CpbBaseSystem; } set { base.CpbBaseSystem = value; } } 
		[DescriptorAttribute(Default=null)]
		public override int? LogIsoNumberFractions { get { return base.LogIsoNumberFractions; } set { base.LogIsoNumberFractions = value; } } 
		[DescriptorAttribute(Default=null)]
		public override int? LogIsoFirstBand { get { return base.LogIsoFirstBand; } set { base.LogIsoFirstBand = value; } } 
		[DescriptorAttribute(Default=null)]
		public T[] Values { get { return (T[])base.Values?.Cast<T>().ToArray(); } set { base.Values = value != null ? value.Select(v=> (object)v).ToArray() : null; } } 
		[DescriptorAttribute(Default=null)]
		public T[] LowerValues { get { return (T[])base.LowerValues?.Cast<T>().ToArray(); } set { base.LowerValues = value != null ? value.Select(v=> (object)v).ToArray() : null; } } 
		[DescriptorAttribute(Default=null)]
		public T[] UpperValues { get { return (T[])base.UpperValues?.Cast<T>().ToArray(); } set { base.UpperValues = value != null ? value.Select(v=> (object)v).ToArray() : null; } } 
		[DescriptorAttribute(Default=null)]
		public override int? NoOfStatisticsCounters { get { return base.NoOfStatisticsCounters; } set { base.NoOfStatisticsCounters = value; } } 

        /// <summary>
        /// For example, SetupLinearAxis(0, 0.5, 4) sets Type Linear, InitialValue 0, LinearDelta
        /// 0.5 and Length 4.
        /// </summary>
        public void SetupLinearAxis(T initialValue, T linearDelta, int length)
        {
            Type = DataAxisType.Linear;
            InitialValue = initialValue;
            LinearDelta = linearDelta;
            Length = length;
        }

        public void SetupCpbAxis(int firstBand, int numberFractions, int length)
        {
            Type = DataAxisType.Cpb;
            CpbFirstBand = firstBand;
            CpbNumberFractions = numberFractions;
            Length = length;
        }

        /// <summary>
        /// Length counts three entries beyond the regular bins, so 10 regular bins give
        /// NoOfStatisticsCounters 10 and Length 13. The bin centre and class width reuse the
        /// InitialValue and LinearDelta fields.
        /// </summary>
        public void SetupBinsAxis(T firstBinCenterValue, T classWidth, int numberOfRegularBins)
        {
            Type = DataAxisType.Bins;
            InitialValue = firstBinCenterValue;
            LinearDelta = classWidth;
            NoOfStatisticsCounters = numberOfRegularBins;
            Length = numberOfRegularBins + 3;
        }

        /// <summary>
        /// Length multiplies the bin entry count by the CPB length. For example, 10 regular bins
        /// and cpbLength 4 give (10 + 3) * 4 = 52.
        /// </summary>
        public void SetupBinsCPBAxis(T firstBinCenterValue, T classWidth, int numberOfRegularBins, int cpbFirstBand, int cpbNumberFractions, int cpbLength)
        {
            CpbFirstBand = cpbFirstBand;
            CpbNumberFractions = cpbNumberFractions;
            NoOfStatisticsCounters = numberOfRegularBins;
            Type = DataAxisType.BinsCPB;
            InitialValue = firstBinCenterValue;
            LinearDelta = classWidth;
            Length = (numberOfRegularBins + 3) * cpbLength;
        }

        /// <summary>
        /// Returns a blank instance of the same closed generic type, built with the internal
        /// constructor.
        /// </summary>
        internal override DescriptorGroup CreateEmpty()
        {
            return new DataAxisDescriptorGroup<T>();
        }
	}
}
