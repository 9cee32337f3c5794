/*
 * Root of the measurement configuration: owns the frames and signals, each of which keeps a
 * reference back to this chain, and converts the whole tree to and from a MeasurementChain XML
 * element. Create accepts only version 1 and builds frames and signals through Frame.Create and
 * Signal.Create. Xml always writes the nested layout of Configuration holding Frontend and
 * Signals, while Create also accepts flatter layouts.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace PRIROLOR.Platform.Data.Peltavel {
    public class MeasurementChain {
        /// <summary>
        /// The only Version attribute text that Create accepts.
        /// </summary>
        const string ValidVersion = "1";

        private List<Frame> m_frames = new List<Frame>();
        private List<Signal> m_signals = new List<Signal>();

        internal MeasurementChain(Storage storage, string version = ValidVersion) {
            Storage = storage;
            Version = version;
        }

        public Storage Storage { get; }

        public string Version { get; }

        #region Frames

        public IReadOnlyList<Frame> Frames { get { return m_frames; } }

        /// <summary>
        /// Adds a new front end to the measurement chain
        /// </summary>
        /// <param name="name">The name of the front end</param>
        public Frame AddFrame(string name) {
            var frame = new Frame(this, name);
            m_frames.Add(frame);
            return frame;
        }

        #endregion

        #region Signals

        public IReadOnlyList<Signal> Signals { get { return m_signals; } }

        /// <summary>
        /// Adds a new signal to the measurement chain
        /// </summary>
        /// <param name="name">The name of the signal.</param>
        public Signal AddSignal(string name) {
            var signal = new Signal(this, name);
            m_signals.Add(signal);
            return signal;
        }

        #endregion

        internal static MeasurementChain Create(Storage storage, XElement xml) {
            string version = xml.Attribute("Version")?.Value ?? string.Empty;
            // A missing or different Version attribute yields null rather than an exception, so
            // callers must check the result.
            if (version != ValidVersion) return null;
            var measurementChain = new MeasurementChain(storage, version);

            var configurationXml = xml.Element("Configuration");
            // Each wrapper is optional: when Configuration, Frontend or Signals is absent the
            // search falls back to the enclosing element, so Frame and Signal children placed
            // directly under the root are still found.
            if (configurationXml == null) configurationXml = xml;
            var frontendXml = configurationXml.Element("Frontend");
            if (frontendXml == null) frontendXml = configurationXml;
            foreach (var frameXml in frontendXml.Elements("Frame")) {
                measurementChain.m_frames.Add(Frame.Create(measurementChain, frameXml));
            }
            // The variable is reused for the Signals container; frames are always read before
            // signals.
            frontendXml = configurationXml.Element("Signals");
            if (frontendXml == null) frontendXml = configurationXml;
            foreach (var signalXml in frontendXml.Elements("Signal")) {
                measurementChain.m_signals.Add(Signal.Create(measurementChain, signalXml));
            }
            return measurementChain;
        }

        internal XElement Xml {
            get {
                //Frontend
                var cConfiguration = new XElement("Frontend");
                foreach (var frame in Frames)
                {
                    cConfiguration.Add(frame.Xml);
                }
                //Signals
                var xSignals = new XElement("Signals");
                foreach (var signal in Signals)
                {
                    xSignals.Add(signal.Xml);
                }

                var xConfiguration = new XElement("Configuration", cConfiguration, xSignals);

                // Writes the version this instance was created with, which for a chain loaded by
                // Create is always 1.
                return new XElement("MeasurementChain", new XAttribute("Version", Version), xConfiguration);
            }
        }
    }
}
