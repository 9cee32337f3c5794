using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using NUnit.Framework;

namespace DORRIBEX.Shared.Core.Tests;

/// <summary>
/// The check that runs when a measurement is loaded (PELTAVELStorageService.GetSignature with 013's Signature and License).
/// The app licence is BZ-7300 and the known firmware BZ7300 up to 4.7 (Core.Wire). No test signs with a certificate: a file
/// without a certificate signature never passes, and the licence in each file is the one the test writes.
/// </summary>
public class SignatureTests
{
    [SetUp] public void SetUp() => Core.Wire(BkApplication.Noise);
    [TearDown] public void TearDown() => Core.Unwire();

    [TestCase("BZ-7300-1", "2099-12-31", "4.7", SignatureCheck.StructureNotValid, TestName = "Licensed, known firmware, no certificate signature (as a broken one)")]
    [TestCase(null, null, "4.7", SignatureCheck.LicenseMissing, TestName = "No licence")]
    [TestCase("BZ-7300-1", "disabled", "4.7", SignatureCheck.LicenseMissing, TestName = "Disabled licence")]
    [TestCase("BZ-7300-1", "2099-12-31", "4.8", SignatureCheck.WrongVersion, TestName = "Firmware newer than supported")]
    public void LoadedMeasurement_GetsTheSignatureResultOfItsTotalFile(string licence, string expires, string firmware, SignatureCheck expected)
    {
        var project = new Project(Core.Files) { Name = "Signatures", Active = true };
        var measurement = Core.AddMeasurement(project, s => { if (licence != null) s.AddLicense(licence, "1", expires); }, firmware);
        Assert.That(measurement.Signature, Is.EqualTo(expected));
    }
}
