namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public partial class BACalculation
    {
        /// <summary>
        /// How the background spectra of the positions in a room are combined
        /// (RoomBckCalculations.Average). The setup lists name the three choices One, Two and
        /// Three. The ISO names are offered by the room-background setup page.
        /// </summary>
        public enum RoomBackgroundResult
        {
            CalculationArithmeticAverage,
            CalculationEnergeticAverage,
            CalculateHighestLevel,
            ISO140_4_DnT,
            ISO140_4_Dn,
            ISO16283,
            One = CalculationArithmeticAverage,
            Two = CalculationEnergeticAverage,
            Three = CalculateHighestLevel,
        }

        /// <summary>
        /// The rating shown for a room-background measurement: a noise criterion curve (NC, NCB,
        /// NR, RC and the look-up-table variants) or a broadband level.
        /// </summary>
        public enum RoomBackgroundResultParameter
        {
            NR,
            NC,
            NCB,
            RC,
            LAeq,
            LA,
            LC,
            LZeq,
            LAeqAvg,
            LAeqLUT,
            LAeqExt1820_NR,
            NRS88,
            _15NC,
            _25NC,
            _CurveWithAdaption60,
            _CurveWithAdaption70,
        }

        /// <summary>
        /// Loudspeaker method of a facade measurement: the element method (index 0) or the global
        /// method (index 1). The project setup page names the same two choices Axisymetrisk and
        /// Prismatisk.
        /// </summary>
        public enum OutDoorMethod
        {
            ElementLoudspeaker,
            GlobalLoudspeaker,
            Axisymetrisk = ElementLoudspeaker,
            Prismatisk = GlobalLoudspeaker,
        }
    }
}
