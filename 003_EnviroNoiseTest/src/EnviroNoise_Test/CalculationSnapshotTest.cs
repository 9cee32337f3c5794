/*
 * Checks how a Calculation stores its marker data through Newtonsoft.Json, and how
 * MarkerDefinition converts to and from live Marker objects. Each test builds its own Calculation
 * or MarkerDefinition objects in memory, or reads a legacy JSON string, then asserts on the
 * serialized text or on the deserialized properties. Together the tests require that a calculation
 * keeps its own marker snapshot and its own MarkerSetup list. They also require that older JSON
 * carrying only marker names still yields marker objects, and that FromMarker and ToMarker keep
 * name, type and pre-trigger. No state is shared between tests.
 */
using Newtonsoft.Json;
using NUnit.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;

namespace EnviroNoise_Test
{
    [TestFixture]
    public class CalculationSnapshotTest
    {
        [Test]
        public void Calculation_PersistsAmbientMarkerSnapshot_AndNotLegacyMarkerName()
        {
            // Marker is set as a full definition, including colour and a five-minute time range,
            // so the serialized text carries a snapshot rather than only a name.
            var calculation = new Calculation
            {
                Name = "Tonality",
                Number = 1,
                CalculationType = CalculationType.TonalityFFT,
                Marker = new MarkerDefinition
                {
                    Name = "Marker A",
                    MarkerType = BKMarkerType.Ambient,
                    Color = "10, 20, 30, 255",
                    PreTrigger = 2,
                    StartTime = new System.DateTime(2024, 1, 1, 10, 0, 0),
                    EndTime = new System.DateTime(2024, 1, 1, 10, 5, 0)
                }
            };

            var json = JsonConvert.SerializeObject(calculation);

            Assert.That(json, Does.Contain("\"Marker\""));
            Assert.That(json, Does.Contain("\"Marker A\""));
            // AnalysisResult, TonesOverTime and Frequencies are never assigned here, so these
            // checks expect the serializer to write those keys even when a calculation has no
            // results yet.
            Assert.That(json, Does.Contain("\"AnalysisResult\""));
            // The legacy MarkerName key must not be written; the name travels only inside the
            // Marker object.
            Assert.That(json, Does.Not.Contain("\"MarkerName\""));
            Assert.That(json, Does.Contain("\"TonesOverTime\""));
            Assert.That(json, Does.Contain("\"Frequencies\""));

            var roundTripped = JsonConvert.DeserializeObject<Calculation>(json);

            Assert.That(roundTripped.Marker, Is.Not.Null);
            // MarkerName was absent from the JSON, so this expects it to be read back from the
            // restored Marker's Name.
            Assert.That(roundTripped.MarkerName, Is.EqualTo("Marker A"));
            Assert.That(roundTripped.Marker.MarkerType, Is.EqualTo(BKMarkerType.Ambient));
            Assert.That(roundTripped.Marker.PreTrigger, Is.EqualTo(2));
            Assert.That(roundTripped.Marker.Color, Is.EqualTo("10, 20, 30, 255"));
        }

        [Test]
        public void Calculation_DeserializesLegacyMarkerNameAndCachedResults()
        {
            // Old-format JSON has only marker names and a cached result string, with no Marker
            // object; CalculationType is the raw enum integer, which Newtonsoft.Json maps to the
            // enum member with that value.
            var json = @"{""Name"":""Residual"",""Number"":3,""CalculationType"":8,""MarkerName"":""Ambient 1"",""ResidualMarkerName"":""Residual 1"",""AnalysisResult"":""42 %""}";

            var calculation = JsonConvert.DeserializeObject<Calculation>(json);

            // Both Marker and ResidualMarker are expected to be built from the plain name fields,
            // so neither is null after loading legacy data.
            Assert.That(calculation.Marker, Is.Not.Null);
            Assert.That(calculation.MarkerName, Is.EqualTo("Ambient 1"));
            Assert.That(calculation.ResidualMarker, Is.Not.Null);
            Assert.That(calculation.ResidualMarkerName, Is.EqualTo("Residual 1"));
            Assert.That(calculation.AnalysisResult, Is.EqualTo("42 %"));
        }

        [Test]
        public void MarkerDefinition_FromMarker_CopiesDefinitionAndTimeRange()
        {
            var marker = new Marker
            {
                Name = "Impulse",
                MarkerType = BKMarkerType.Ambient,
                PreTrigger = 5,
                StartDateTimeOffset = new System.DateTimeOffset(2024, 5, 1, 8, 0, 0, System.TimeSpan.Zero),
                EndDateTimeOffset = new System.DateTimeOffset(2024, 5, 1, 8, 1, 0, System.TimeSpan.Zero)
            };

            var definition = MarkerDefinition.FromMarker(marker);

            Assert.That(definition, Is.Not.Null);
            Assert.That(definition.Name, Is.EqualTo("Impulse"));
            Assert.That(definition.MarkerType, Is.EqualTo(BKMarkerType.Ambient));
            Assert.That(definition.PreTrigger, Is.EqualTo(5));
            // Start and end are compared with the Marker's StartTime and EndTime rather than the
            // DateTimeOffset values set above, so the definition must match whatever those
            // properties yield.
            Assert.That(definition.StartTime, Is.EqualTo(marker.StartTime));
            Assert.That(definition.EndTime, Is.EqualTo(marker.EndTime));

            // A null marker yields null rather than an exception.
            Assert.That(MarkerDefinition.FromMarker(null), Is.Null);
        }

        [Test]
        public void Calculation_MarkerSnapshotIsIsolatedFromLaterRename()
        {
            var calculation = new Calculation { MarkerName = "Original" };
            var snapshot = calculation.Marker;

            var liveMarker = new Marker { Name = "Renamed", MarkerType = BKMarkerType.Ambient };
            // The returned definition is not stored; the asserts check that building one from a
            // renamed live marker neither changes the calculation's name nor replaces its Marker
            // instance.
            MarkerDefinition.FromMarker(liveMarker);

            Assert.That(calculation.MarkerName, Is.EqualTo("Original"));
            // SameAs checks reference identity, so a fresh object with equal content would fail.
            Assert.That(calculation.Marker, Is.SameAs(snapshot));
        }

        [Test]
        public void Calculation_MarkerSetup_RoundTripsThroughJson()
        {
            var calculation = new Calculation
            {
                Name = "Tonality",
                Number = 1,
                CalculationType = CalculationType.TonalityFFT,
                MarkerSetup = new List<MarkerDefinition>
                {
                    new MarkerDefinition
                    {
                        Name = "Ambient 1",
                        MarkerType = BKMarkerType.Ambient,
                        Color = "1, 2, 3, 255",
                        PreTrigger = 2
                    },
                    new MarkerDefinition
                    {
                        Name = "Exclude 1",
                        MarkerType = BKMarkerType.Exclude,
                        Color = "4, 5, 6, 255",
                        PreTrigger = 0
                    }
                }
            };

            var json = JsonConvert.SerializeObject(calculation);

            Assert.That(json, Does.Contain("\"MarkerSetup\""));

            var roundTripped = JsonConvert.DeserializeObject<Calculation>(json);

            Assert.That(roundTripped.MarkerSetup, Is.Not.Null);
            // Order is kept: index 0 is still the Ambient entry and index 1 the Exclude entry
            // after the round trip.
            Assert.That(roundTripped.MarkerSetup.Count, Is.EqualTo(2));
            Assert.That(roundTripped.MarkerSetup[0].Name, Is.EqualTo("Ambient 1"));
            Assert.That(roundTripped.MarkerSetup[0].MarkerType, Is.EqualTo(BKMarkerType.Ambient));
            Assert.That(roundTripped.MarkerSetup[0].PreTrigger, Is.EqualTo(2));
            Assert.That(roundTripped.MarkerSetup[1].Name, Is.EqualTo("Exclude 1"));
            Assert.That(roundTripped.MarkerSetup[1].MarkerType, Is.EqualTo(BKMarkerType.Exclude));
        }

        [Test]
        public void Calculation_WithoutMarkerSetup_DeserializesAsNull_ForLazyInheritance()
        {
            var json = @"{""Name"":""Tonality"",""Number"":1,""CalculationType"":1}";

            var calculation = JsonConvert.DeserializeObject<Calculation>(json);

            // Null.Or.Empty accepts either a null list or an empty one when the JSON has no
            // MarkerSetup key.
            Assert.That(calculation.MarkerSetup, Is.Null.Or.Empty);
        }

        [Test]
        public void Calculation_MarkerSetups_AreIndependentBetweenCalculations()
        {
            var projectMarkers = new List<Marker>
            {
                new Marker { Name = "Marker 1", MarkerType = BKMarkerType.Ambient },
                new Marker { Name = "Marker 2", MarkerType = BKMarkerType.Exclude }
            };

            // Each Select call builds a new list of new definitions, so calc1 and calc2 start with
            // equal content but share no list or element.
            var calc1 = new Calculation
            {
                MarkerSetup = projectMarkers.Select(MarkerDefinition.FromMarker).ToList()
            };
            var calc2 = new Calculation
            {
                MarkerSetup = projectMarkers.Select(MarkerDefinition.FromMarker).ToList()
            };

            // Adding an entry takes calc1 from 2 to 3 entries, and renaming its first entry must
            // leave calc2[0] as "Marker 1" and the source Marker unchanged.
            calc1.MarkerSetup.Add(new MarkerDefinition { Name = "Only in calc 1", MarkerType = BKMarkerType.Misc });
            calc1.MarkerSetup[0].Name = "Renamed in calc 1";

            Assert.That(calc1.MarkerSetup.Count, Is.EqualTo(3));
            Assert.That(calc2.MarkerSetup.Count, Is.EqualTo(2));
            Assert.That(calc2.MarkerSetup[0].Name, Is.EqualTo("Marker 1"));
            Assert.That(projectMarkers[0].Name, Is.EqualTo("Marker 1"));
            Assert.That(projectMarkers.Count, Is.EqualTo(2));
        }

        [Test]
        public void Calculation_MarkerSetup_MaterializesToMarkersAndBack()
        {
            var definitions = new List<MarkerDefinition>
            {
                new MarkerDefinition
                {
                    Name = "Ambient 1",
                    MarkerType = BKMarkerType.Ambient,
                    Color = "10, 20, 30, 255",
                    PreTrigger = 3
                }
            };

            // ToMarker turns a stored definition into a live Marker and FromMarker below turns it
            // back; Name, MarkerType and PreTrigger must survive both steps.
            var liveMarkers = definitions.Select(d => d.ToMarker()).ToList();

            Assert.That(liveMarkers[0].Name, Is.EqualTo("Ambient 1"));
            Assert.That(liveMarkers[0].MarkerType, Is.EqualTo(BKMarkerType.Ambient));
            Assert.That(liveMarkers[0].PreTrigger, Is.EqualTo(3));

            var snapshot = liveMarkers.Select(MarkerDefinition.FromMarker).ToList();

            Assert.That(snapshot[0].Name, Is.EqualTo("Ambient 1"));
            Assert.That(snapshot[0].MarkerType, Is.EqualTo(BKMarkerType.Ambient));
            Assert.That(snapshot[0].PreTrigger, Is.EqualTo(3));
        }
    }
}
