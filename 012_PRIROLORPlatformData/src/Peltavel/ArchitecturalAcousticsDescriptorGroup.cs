/*
 * Holds the ArchitecturalAcoustics descriptors: enum kinds, sample and average counts, four flags,
 * names and an optional sequence number. Each declares its default in a Descriptor attribute. The
 * sequence-bound constructor forwards to the generic base, and the parameterless one relies on the
 * base's own default construction.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    public class ArchitecturalAcousticsDescriptorGroup : DescriptorGroup<ArchitecturalAcousticsDescriptorGroup>
    {
        [Descriptor(Default = ArchitecturalAcousticsType.Undefined)]
        public ArchitecturalAcousticsType ArchitecturalAcoustics { get; set; }

        [Descriptor(Default = 0)]
        public short GeneratorOnSamples { get; set; }

        [Descriptor(Default = false)]
        public bool IsExact { get; set; }

        [Descriptor(Default = false)]
        public bool IsExcluded { get; set; }

        [Descriptor(Default = false)]
        public bool IsStatus { get; set; }

        [Descriptor(Default = false)]
        public bool IsStdDev { get; set; }

        [Descriptor(Default = 0)]
        public short NoEnsembleAverages { get; set; }

        /// <summary>
        /// Both string descriptors default to the empty string rather than null.
        /// </summary>
        [Descriptor(Default = "")]
        public string ParameterName { get; set; }

        [Descriptor(Default = "")]
        public string Position { get; set; }

        /// <summary>
        /// Nullable, so the declared default of null can stand for no QualityDataSequence at all,
        /// which a plain int could not hold.
        /// </summary>
        [Descriptor(Default = null)]
        public int? QualityDataSequence { get; set; }

        [Descriptor(Default = SourceType.Undefined)]
        public SourceType Source { get; set; }

        [Descriptor(Default = T2SequenceType.None)]
        public T2SequenceType T2Sequence { get; set; }

        public ArchitecturalAcousticsDescriptorGroup(SequenceDescription sequence) : base(sequence) { }
		
		public ArchitecturalAcousticsDescriptorGroup() {}
    }
}
