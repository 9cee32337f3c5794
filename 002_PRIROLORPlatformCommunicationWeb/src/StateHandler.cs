/*
 * Tracks application states and reacts to state-change messages. The constructor caches each
 * application's State node value. Each message carries an application name and a new state, each
 * sent as an int byte count followed by the text. The handler replaces the cached state, updates
 * the State node in the client's tree, updates or removes sequences depending on the transition,
 * and raises an ApplicationStateChangedEventArgs.
 */
using System.Diagnostics;
using System.Collections.Generic;

namespace PRIROLOR.Platform.Communication.WebXi {
    internal class StateHandler : HandlerBase {
        private BufferReader m_reader;
        private readonly IDictionary<string, string> m_states;
        /// <summary>
        /// Unlike the base class, this constructor needs a non-null client whose tree has the
        /// Applications node; children without a State node are traced and left out of the cache.
        /// </summary>
        public StateHandler(WebXiClient client, StreamingEvents streamingEvents) 
            : base(client, streamingEvents) {
            m_states = new Dictionary<string, string>();
            var applications = client.FindNode(Paths.Applications);
            foreach(var child in applications.Children) {
                var statenode = child["State"];
                if(statenode != null)
                    m_states.Add(child.Name, statenode.Value.ToString());
                else
                    Trace.WriteLine("StateHandler: " + child.Name + " does not have a state");
            }
        }
        public override void Process(ulong time, BufferReader reader, int contentLength) {
            m_time = time;
            m_reader = reader;

            if(!m_reader.Read(out int applicationNameByteCount))
                throw new DataFormatException("Could not read the applicationNameByteCount");
            if(!m_reader.ReadString(applicationNameByteCount, out var applicationName))
                throw new DataFormatException("Could not read the applicationName");
            if(!m_reader.Read(out int stateByteCount))
                throw new DataFormatException("Could not read the stateByteCount for the '" + applicationName + "' application");
            if(!m_reader.ReadString(stateByteCount, out var newState))
                throw new DataFormatException("Could not read the state for the '" + applicationName + "' application");

            OnStateChangedEvent(applicationName, newState);
        }

        private void OnStateChangedEvent(string applicationName, string newState) {
            // An application not yet cached gets an old state of "", so a first report of
            // Activated updates no sequences on either path below.
            if(!m_states.TryGetValue(applicationName, out var oldState)) {
                oldState = "";
            }
            if(oldState != newState) {
                if(m_states.ContainsKey(applicationName))
                    m_states[applicationName] = newState;
                else
                    m_states.Add(applicationName, newState);
            }

            if(m_client != null) {
                var stateNode = (WebXiClientNode)m_client.FindNode("/WebXi/Applications/" + applicationName + "/State");
                if(stateNode != null)
                    stateNode.Value = newState;

                var applications = m_client.FindNode("/WebXi/Applications");
                // If AcqControl or PulseControl is present, sequences follow the per-application
                // rules of HandleDaqhStateChange. Otherwise only a Deactivated-to-Activated
                // change, compared case-insensitively, reloads all sequences by passing null.
                if(applications.Children.Contains("AcqControl") 
                    || applications.Children.Contains("PulseControl")) {
                    HandleDaqhStateChange(applicationName, oldState, newState);
                } else {
                    if(oldState.ToLowerInvariant() == "deactivated" && newState.ToLowerInvariant() == "activated") {
                        m_client.UpdateSequences(null); // this happens in HandleDaqhStateChange for DAQ handler
                    }
                }

                // Whenever a client exists, the event is raised, even when the new state repeats
                // the cached one.
                var args = new ApplicationStateChangedEventArgs(m_time, m_client.DeviceId, applicationName, newState);
                ((WebXiEvents)m_client.Events).SendApplicationStateEvent(this, args);
            }
        }

        private void HandleDaqhStateChange(string applicationName, string oldState, string newState) {
            // For example, "Activating" then "Activated" calls UpdateSequences with the
            // application name, while a repeated "Activated" falls to default and does nothing.
            // "Deactivated" removes the application's sequences whatever the old state was.
            if(newState.ToLowerInvariant() == "deactivated") {
                m_client.RemoveSequences(applicationName);
            } else if(newState.ToLowerInvariant() == "activated") {
                switch(oldState.ToLowerInvariant()) {
                    case "activating":
                    case "modulematch":
                    case "deactivated":
                        m_client.UpdateSequences(applicationName);
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
