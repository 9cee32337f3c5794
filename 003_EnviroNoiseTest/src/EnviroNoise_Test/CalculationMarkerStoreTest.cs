/*
 * Tests for the path helpers of CalculationMarkerStore, which build a project's Calculations
 * folder and one subfolder per calculation from its Number. Each test calls the static methods
 * with a fixed project root and compares the returned strings. The tests also pin down that
 * missing input yields null rather than a path.
 */
using NUnit.Framework;

using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Models.PostProcessing;

using System.IO;

namespace EnviroNoise_Test
{
    [TestFixture]
    public class CalculationMarkerStoreTest
    {
        /// <summary>
        /// Expected values are built with Path.Combine, so the comparisons hold whatever separator
        /// the platform uses.
        /// </summary>
        private const string ProjectRoot = "/projects/P1";

        // ---------------- calculation folder ----------------

        [Test]
        public void CalculationsRoot_IsUnderProjectRoot()
        {
            string calculationsRoot = CalculationMarkerStore.GetCalculationsRoot(ProjectRoot);

            Assert.That(calculationsRoot, Is.EqualTo(Path.Combine(ProjectRoot, "Calculations")), "root");
        }

        [Test]
        public void CalculationsRoot_NullOrEmptyRoot_ReturnsNull()
        {
            // Both null and empty roots must give null, so callers need one null check before
            // using the result.
            Assert.That(CalculationMarkerStore.GetCalculationsRoot(null), Is.Null, "CalculationMarkerStore.GetCalculationsRoot(null)");
            Assert.That(CalculationMarkerStore.GetCalculationsRoot(string.Empty), Is.Null, "CalculationMarkerStore.GetCalculationsRoot(string.Empty)");
        }

        [Test]
        public void CalculationFolder_IsNamedAfterCalculationId()
        {
            Calculation calculation = new Calculation { Number = 7 };

            string calculationFolder = CalculationMarkerStore.GetCalculationFolder(ProjectRoot, calculation);

            // Worked example: Number 7 is padded to two digits as "07", giving
            // /projects/P1/Calculations/07 when the separator is "/".
            Assert.That(calculationFolder, Is.EqualTo(Path.Combine(ProjectRoot, "Calculations", "07")), "folder");
        }

        [Test]
        public void DifferentCalculations_OwnDistinctFolders()
        {
            Calculation first = new Calculation { Number = 1 };
            Calculation second = new Calculation { Number = 2 };

            string firstFolder = CalculationMarkerStore.GetCalculationFolder(ProjectRoot, first);
            string secondFolder = CalculationMarkerStore.GetCalculationFolder(ProjectRoot, second);

            // Besides distinctness, the EndWith checks confirm the same two-digit padding for
            // single digits: 1 becomes "01" and 2 becomes "02".
            Assert.That(firstFolder, Is.Not.EqualTo(secondFolder), "firstFolder");
            Assert.That(firstFolder, Does.EndWith(Path.Combine("Calculations", "01")), "firstFolder");
            Assert.That(secondFolder, Does.EndWith(Path.Combine("Calculations", "02")), "secondFolder");
        }

        [Test]
        public void CalculationFolder_WithoutId_ReturnsNull()
        {
            Calculation calculation = new Calculation();

            // A calculation with Number left unset and a null calculation both return null instead
            // of throwing.
            Assert.That(CalculationMarkerStore.GetCalculationFolder(ProjectRoot, calculation), Is.Null, "CalculationMarkerStore.GetCalculationFolder(ProjectRoot, calculation)");
            Assert.That(CalculationMarkerStore.GetCalculationFolder(ProjectRoot, null), Is.Null, "CalculationMarkerStore.GetCalculationFolder(ProjectRoot, null)");
        }

    }
}
