/*
 * None through PostWeight take 0 to 8; ConstantSubtract is set to 11, leaving 9 and 10 unnamed.
 */
namespace DORRIBEX.Shared.Core.Models.PostProcessing;

public enum CalculationOperator
{
    None,
    AddArithmetic,
    AddEnergetic, 
    SubtractArithmetic,
    SubtractEnergetic,
    AverageArithmetic,
    AverageEnergetic,
    BackgroundCorrection,
    PostWeight,
    ConstantSubtract = 11
}
