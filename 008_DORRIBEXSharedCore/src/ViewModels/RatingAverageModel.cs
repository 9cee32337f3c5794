/*
 * Gives ratings their own type, inheriting everything from OverviewAverageModel unchanged.
 */
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class RatingAverageModel : OverviewAverageModel
    {
    }
}
