/*
 * Table cell recording whether a function at a position is included and visible, optionally tied
 * to a partition. Its properties raise no change notifications, and its text form is the localized
 * "Included" text or an empty string. The text provider is resolved from the MvvmCross IoC
 * container when the class is first used, so it must be registered before then.
 */
using MvvmCross;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

namespace DORRIBEX.Shared.WPF.Models
{
    public class IncludedBool : BaseCell
    {
        private static readonly IMvxTextProvider TextProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();

        public bool Included { get; set; }

        public bool Visible { get; set; }

        public SuppFunc Function { get; set; }

        public string Position { get; set; }

        public Partition Partition { get; set; }

        public IncludedBool(bool included, bool visible, SuppFunc function, string position, Partition partition = null)
        {
            Included = included;
            Visible = visible;
            Function = function;
            Position = position;
            Partition = partition;
        }

        public override string ToString()
        {
            return Included ? TextProvider.GetText("", "", "Included") : string.Empty;
        }
    }
}
