/*
 * Holds the time weighting, its noise bandwidth and Tau. Setting TimeWeighting also sets
 * NoiseBandwidth for five of the weighting types.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class TimeWeightingDescriptorGroup : DescriptorGroup<TimeWeightingDescriptorGroup>
    {
		private TimeWeightingType m_weighting;
		[DescriptorAttribute(Default = TimeWeightingType.None)]
		public TimeWeightingType TimeWeighting
		{
			get { return m_weighting; }
			set
			{
				// Types without a case, such as None, leave NoiseBandwidth unchanged. Because this
				// setter overwrites NoiseBandwidth, assign TimeWeighting before any custom
				// bandwidth: setting Hanning after NoiseBandwidth = 2.0 leaves 1.5.
				switch (value)
				{
					case TimeWeightingType.Blackman:
						NoiseBandwidth = 1.9762f;
						break;
					case TimeWeightingType.Flattop:
						NoiseBandwidth = 3.77f;
						break;
					case TimeWeightingType.Hanning:
						NoiseBandwidth = 1.5000f;
						break;
					case TimeWeightingType.Hamming:
						NoiseBandwidth = 1.3677f;
						break;
					case TimeWeightingType.KaiserBessel:
						NoiseBandwidth = 1.7952f;
						break;
				}
				m_weighting = value;
			}
		} 

		[DescriptorAttribute(Default=1.0f)]
		public float NoiseBandwidth { get; set; } 

		[DescriptorAttribute(Default=0.0f)]
		public float Tau { get; set; }

		public TimeWeightingDescriptorGroup(){}
		public TimeWeightingDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
	}
}
