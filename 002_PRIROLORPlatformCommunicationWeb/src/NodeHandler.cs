/*
 * Applies node-tree change messages to the client. A 4-byte header gives the change count. Each
 * change is an 8-byte header with flags and a path length, then the node path, an int JSON length
 * and the JSON text. Depending on the flags, the node is created or updated from the JSON,
 * disconnected, or updated in place, and a NodeEventArgs is raised. All of this happens while the
 * client's node-event semaphore is held.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PRIROLOR.Platform.Communication.WebXi {
    internal class NodeHandler : HandlerBase {
        [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 4)]
        private struct Header1 {
            [FieldOffset(0)]
            public ushort NChanges;
            [FieldOffset(2)]
            public short Reserved;
        }

        [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 8)]
        private struct Header2 {
            [FieldOffset(0)]
            public ushort Flags;
            [FieldOffset(2)]
            public short Reserved;
            [FieldOffset(4)]
            public int PathLength;
        }

        public NodeHandler(WebXiClient client, StreamingEvents streamingEvents)
            : base(client, streamingEvents) {

        }

        public override void Process(ulong time, BufferReader reader, int contentLength) {
            m_time = time;
            if(!reader.Read(out Header1 header1))
                throw new DataFormatException("Could not read Header1");
            // Each change is read in full before the client check, so with no client the reader
            // still moves past the whole message.
            for(int i = 0; i < header1.NChanges; i++) {
                if(!reader.Read(out Header2 header2))
                    throw new DataFormatException("Could not read Header2");
                if(!reader.ReadString(header2.PathLength, out var nodepath))
                    throw new DataFormatException("Could not read the nodepath");

                if(!reader.Read(out int jsonStringLength))
                    throw new DataFormatException("Could not read the jsonStringLength of the '" + nodepath + "' node.");
                if(!reader.ReadString(jsonStringLength, out var jsonString))
                    throw new DataFormatException($"Could not read the jsonString of the '{nodepath}' node. Length of the jsonString was shorter than {jsonStringLength}");
                var flags = (WebXiNodeEventFlags)header2.Flags;
                if(m_client != null) {
                    // The semaphore serialises tree changes and their events with other holders of
                    // it; subscribers to the node event run while it is still held.
                    m_client.NodeEventLockSemaphore.Wait();
                    try {
                        WebXiClientNode node;
                        // Only a flags value exactly equal to Created takes this path; any other
                        // value, including Created combined with other bits, looks up an existing
                        // node.
                        if(flags == WebXiNodeEventFlags.Created) {
                            node = (WebXiClientNode)m_client.CreateOrUpdateNode(nodepath, jsonString);
                        } else {
                            node = (WebXiClientNode)m_client.FindNode(nodepath);
                            if(node == null) {
                                Trace.WriteLine("Node event on Unknown node: " + nodepath);
                                // An unknown node skips only this change; the continue passes
                                // through the finally, so the semaphore is still released.
                                continue;
                            }
                            if(flags == WebXiNodeEventFlags.Deleted) {
                                node.DisconnectNode();
                            } else {
                                node.Update(jsonString);
                                // When a node named Challenge directly under the Access path
                                // changes, the client recomputes its security response after the
                                // node holds the new JSON.
                                if(node.Name == "Challenge" && node.Parent.Path == Paths.Access)
                                    m_client.UpdateSecurityResponse();
                            }
                        }
                        var args = new NodeEventArgs(m_time, m_client.DeviceId, node, flags);
                        ((WebXiEvents)m_client.Events).SendNodeEvent(this, args);
                    } finally {
                        m_client.NodeEventLockSemaphore.Release();
                    }
                }
            }
        }
    }
}
