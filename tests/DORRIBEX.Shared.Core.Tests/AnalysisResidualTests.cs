/*
 * Runs ResidualCorrection.CalculateCorrection on five ambient and residual pairs and checks the
 * status and the correction it returns for each level difference.
 */
using DORRIBEX.Shared.Core.Models;
using NUnit.Framework;

namespace DORRIBEX.Shared.Core.Tests;

// Residual correction (ISO 1996-2) with the limits the settings view sets: 3..10 dB, at most 3 dB.
public class AnalysisResidualTests
{
    /// <summary>
    /// 10 lg(10^6 - 10^5.7) = 56.98 dB, so a 3 dB difference meets the minimum and Corrected holds
    /// 3.02 dB; 2 dB gives BelowMinLevel, 11 dB exceeds the 10 dB maximum.
    /// </summary>
    [TestCase(true, 60f, 57f, ResidualCorrectionStatus.Correction, 3.02f)] // 60 dB less 57 dB residual leaves 56.98 dB
    [TestCase(true, 60f, 58f, ResidualCorrectionStatus.BelowMinLevel, 3f)]
    [TestCase(true, 60f, 49f, ResidualCorrectionStatus.NoCorrection, 0f)]
    [TestCase(true, float.NaN, 49f, ResidualCorrectionStatus.NoCorrection, 0f)]
    [TestCase(false, 60f, 57f, ResidualCorrectionStatus.NoCorrection, 0f)]
    public void CorrectionFollowsTheLevelDifference(bool active, float ambient, float residual, ResidualCorrectionStatus status, float correction)
    {
        // The limits are static, so each case sets all four before it calculates.
        ResidualCorrection.CorrectionActive = active;
        ResidualCorrection.MinLevelDifference = 3;
        ResidualCorrection.MaxLevelDifference = 10;
        ResidualCorrection.MaxCorrection = 3;
        var result = ResidualCorrection.CalculateCorrection(ambient, residual);
        Assert.That(result.Status, Is.EqualTo(status));
        Assert.That(result.Corrected, Is.EqualTo(correction).Within(0.005));
    }
}
