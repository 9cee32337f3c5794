using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using NUnit.Framework;
using PRIROLOR.Platform.Communication.WebXi;
using WebXiInstrumentStandIn;

namespace PRIROLOR.Platform.Communication.WebXi.Tests
{
    /// <summary>
    /// The WebXi client's requests and streams against a WebXiInstrument on 127.0.0.1.
    /// </summary>
    public class WebXiClientTests
    {
        /// <summary>
        /// Each top-level key becomes a node under /WebXi, so Device/SerialNumber is read back as
        /// /WebXi/Device/SerialNumber. Sequence 7, with DataType float32, is the one the stream
        /// tests subscribe to.
        /// </summary>
        private const string Tree = @"{
            'Device': { 'SerialNumber': '100123', 'Time': 1700000000, 'Calibrated': '2024-05-01T10:00:00Z' },
            'Applications': { 'SLM': { 'State': 'Activated', 'Gain': 3 } },
            'Sequences': { 'SLM': { '7': { 'Name': 'LAeq', 'DataType': 'float32', 'TableId': 1 } } },
            'Files': { 'Log.txt': 5 } }";

        private WebXiInstrument m_instrument;
        private IWebXiClient m_client;

        [SetUp]
        public void SetUp()
        {
            m_instrument = new WebXiInstrument(Tree).Start();
            // Metadata is keyed by the node's full path. This entry makes Gain read-only and int32
            // with one interval from 0 to 10, which the first test reads back as IsReadOnly,
            // typeof(int) and High 10.
            m_instrument.Metadata["/WebXi/Applications/SLM/Gain"] = JObject.Parse("{'DataType':'int32','Flags':'ReadOnly','Domain':{'Interval':{'Low':0,'High':10,'StepSize':1}}}");
            m_client = new WebXiClient(m_instrument.Uri, "tests", null, WebXiWebSocketScheme.Ws, m_instrument.Port);
        }

        [TearDown]
        public void TearDown()
        {
            m_client.Dispose();
            m_instrument.Dispose();
        }

        /// <summary>
        /// Task.Wait returns false after 5000 ms rather than throwing, so the timeout becomes an
        /// exception here instead of blocking on Result. A TaskCompletionSource completes once and
        /// TrySetResult ignores later calls, so a second Wait on the same source returns the first
        /// event.
        /// </summary>
        private static T Wait<T>(TaskCompletionSource<T> source) =>
            source.Task.Wait(5000) ? source.Task.Result : throw new TimeoutException("Nothing arrived");

        [Test]
        public async Task Connect_ReadsTheNodeTreeWithMetadata()
        {
            await m_client.ConnectAsync();

            Assert.That(m_client.Connected, Is.True);
            Assert.That(m_client.FindNode("/WebXi/Device/SerialNumber").Value, Is.EqualTo("100123"));
            Assert.That(m_client.FindNode("/WebXi/Device/Calibrated").Value, Is.EqualTo("2024-05-01T10:00:00Z"));
            var gain = m_client.FindNode("/WebXi/Applications/SLM/Gain");
            // Integer values come back as long, hence 3L, even though the metadata declares int32.
            Assert.That(gain.Value, Is.EqualTo(3L));
            Assert.That(gain.IsReadOnly, Is.True);
            Assert.That(gain.Metadata.DataType, Is.EqualTo(typeof(int)));
            Assert.That(gain.Metadata.Domain.Intervals.Single().High, Is.EqualTo(10L));
            Assert.That(m_client.SequenceTables.GetSequence(7).DataType, Is.EqualTo(typeof(float)));
        }

        [Test]
        public async Task Connect_SkipsASequenceOfUnknownDataType()
        {
            // The extra sequence is set before connecting so it is part of the tree the client
            // reads. Its unknown type must drop only sequence 8 and leave sequence 7 intact.
            m_instrument.Set("/WebXi/Sequences/SLM/8", JObject.Parse("{'Name': 'LXeq', 'DataType': 'float128', 'TableId': 1}"));

            await m_client.ConnectAsync();

            Assert.That(m_client.SequenceTables.GetSequence(8), Is.Null);
            Assert.That(m_client.SequenceTables.GetSequence(7).DataType, Is.EqualTo(typeof(float)));
        }

        [Test]
        public async Task SetValue_SynchronizedReachesTheInstrument()
        {
            await m_client.ConnectAsync();

            // After a synchronized set, both the instrument's stored value and a fresh Node-mode
            // read from the client must show the new time.
            await m_client.SetValueAsync("/WebXi/Device/Time", 1800000000L, synchronize: true);

            Assert.That((long)m_instrument.Get("/WebXi/Device/Time"), Is.EqualTo(1800000000L));
            Assert.That(await m_client.GetValueAsync<long>("/WebXi/Device/Time", WebXiRefreshMode.Node), Is.EqualTo(1800000000L));
        }

        [Test]
        public async Task SetValue_SynchronizedWithoutSupportStreamReturns()
        {
            await m_client.ConnectAsync(createSupportStream: false);

            // Without the support stream, the synchronized set must still finish within five
            // seconds and still write the value.
            Assert.That(m_client.SetValueAsync("/WebXi/Device/Time", 1800000000L, synchronize: true).Wait(5000), Is.True);
            Assert.That((long)m_instrument.Get("/WebXi/Device/Time"), Is.EqualTo(1800000000L));
        }

        [Test]
        public async Task ExecuteAction_ReturnsTheInstrumentsAnswer()
        {
            // The handler's answer is what ExecuteActionAsync returns, so "Start" comes back as
            // "Start done". The instrument logs each call as path:action(argument).
            m_instrument.OnAction = (path, action, argument) => action + " done";
            await m_client.ConnectAsync();

            var result = await m_client.ExecuteActionAsync("/WebXi/Applications/SLM", "Start", "now");

            Assert.That(result, Is.EqualTo("Start done"));
            Assert.That(m_instrument.ActionLog, Does.Contain("/WebXi/Applications/SLM:Start(now)"));
        }

        [Test]
        public async Task ExecuteAction_ArgumentWithBackslashArrivesWhole()
        {
            await m_client.ConnectAsync();

            // The backslash must reach the instrument unchanged, so the log shows C:\data and not
            // an escaped form.
            await m_client.ExecuteActionAsync("/WebXi/Applications/SLM", "Move", @"C:\data");

            Assert.That(m_instrument.ActionLog, Does.Contain(@"/WebXi/Applications/SLM:Move(C:\data)"));
        }

        [Test]
        public async Task Files_DownloadAndUpload()
        {
            m_instrument.Files["/WebXi/Files/Log.txt"] = Encoding.UTF8.GetBytes("hello");
            await m_client.ConnectAsync();

            using (var reader = new StreamReader(await m_client.GetFileStreamAsync("/WebXi/Files/Log.txt")))
                Assert.That(reader.ReadToEnd(), Is.EqualTo("hello"));
            // The upload gets the stream, its length of 3 bytes, the base folder, a subfolder and
            // a file name. The bytes must land at the joined path /WebXi/Files/Setups/A.xml.
            await m_client.UploadFileAsync(new MemoryStream(new byte[] { 1, 2, 3 }), 3, "/WebXi/Files", "Setups", "A.xml");
            Assert.That(m_instrument.Files["/WebXi/Files/Setups/A.xml"], Is.EqualTo(new byte[] { 1, 2, 3 }));
        }

        /// <summary>
        /// Both stream transports must deliver the same data and the same status.
        /// </summary>
        [TestCase(WebXiStreamConnectionType.WebSocket)]
        [TestCase(WebXiStreamConnectionType.Socket)]
        public async Task Stream_DeliversSequenceDataAndStatus(WebXiStreamConnectionType connectionType)
        {
            // The sequence data are two float32 values written as raw BitConverter bytes, which
            // the client must decode back to 1.5 and 2.5.
            m_instrument.SequenceData[7] = new[] { 1.5f, 2.5f }.SelectMany(BitConverter.GetBytes).ToArray();
            await m_client.ConnectAsync();
            var data = new TaskCompletionSource<SequenceDataEventArgs>();
            var status = new TaskCompletionSource<StatusEventArgs>();
            m_client.Events.StatusEvent += (s, e) => status.TrySetResult(e);

            var stream = await m_client.CreateStreamAsync("data", new[] { WebXiMessageType.SequenceData }, new[] { 7 }, connectionType: connectionType);
            stream.DataEvent += (s, e) => data.TrySetResult(e);
            stream.Open();
            m_instrument.SendStatus(WebXiStatusType.StatusEventDisk, 90, "disk");

            var values = ((SequenceDataEventArgs<float>)Wait(data)).Data;
            Assert.That(new[] { values[0], values[1] }, Is.EqualTo(new[] { 1.5f, 2.5f }));
            // The data block must carry the UniqueId that the client's sequence table holds for
            // sequence 7.
            Assert.That(Wait(data).UniqueIds.Single(), Is.EqualTo(m_client.SequenceTables.GetSequence(7).UniqueId));
            var e = Wait(status);
            Assert.That((e.StatusType, e.Value1, e.Message), Is.EqualTo((WebXiStatusType.StatusEventDisk, 90, "disk")));
        }

        [Test]
        public async Task Stream_BlockOfUnknownSequenceIsSkipped()
        {
            await m_client.ConnectAsync();
            var data = new TaskCompletionSource<SequenceDataEventArgs>();
            var stream = await m_client.CreateStreamAsync("data", new[] { WebXiMessageType.SequenceData }, new[] { 7 });
            stream.DataEvent += (s, e) => data.TrySetResult(e);
            stream.Open();

            var content = new MemoryStream();
            var writer = new BinaryWriter(content);
            // The payload starts with two ushorts, 2 and 0, followed by blocks of a ushort
            // sequence id, a uint byte length and that many bytes, all written little-endian by
            // BinaryWriter. The 3-byte block of sequence 99, which the client does not know, must
            // be stepped over by its length so that sequence 7's 2.5f is still delivered.
            writer.Write((ushort)2); writer.Write((ushort)0);
            writer.Write((ushort)99); writer.Write(3u); writer.Write(new byte[] { 1, 2, 3 });
            writer.Write((ushort)7); writer.Write(4u); writer.Write(2.5f);
            m_instrument.Send(WebXiMessageType.SequenceData, content.ToArray());

            Assert.That(((SequenceDataEventArgs<float>)Wait(data)).Data[0], Is.EqualTo(2.5f));
        }

        [Test]
        public async Task Stream_DisposedFromItsDataEvent_EndsTheReceiveThread()
        {
            m_instrument.SequenceData[7] = BitConverter.GetBytes(1.5f);
            await m_client.ConnectAsync();
            var receiver = new TaskCompletionSource<Thread>();
            var stream = await m_client.CreateStreamAsync("data", new[] { WebXiMessageType.SequenceData }, new[] { 7 });
            // Disposing from inside the handler runs on the receive thread, which is captured
            // here. Join returning true within five seconds shows that this thread then ended.
            stream.DataEvent += (s, e) => { stream.Dispose(); receiver.TrySetResult(Thread.CurrentThread); };
            stream.Open();

            Assert.That(Wait(receiver).Join(5000), Is.True);
        }

        [Test]
        public async Task DebugMessage_CarriesTheMessageTime()
        {
            await m_client.ConnectAsync();
            var message = new TaskCompletionSource<MessageEventArgs>();
            m_client.Events.MessageEvent += (s, e) => message.TrySetResult(e);

            // The debug payload is the four bytes of the int 2 followed by the UTF-8 bytes of
            // "hi". The third argument, 1234, must come back as the message's Time.
            m_instrument.Send(WebXiMessageType.Debug, BitConverter.GetBytes(2).Concat(Encoding.UTF8.GetBytes("hi")).ToArray(), 1234);

            Assert.That((Wait(message).Message, Wait(message).Time), Is.EqualTo(("hi", 1234UL)));
        }

        [Test]
        public async Task StateMessage_UpdatesTheStateNodeAndRaisesTheEvent()
        {
            await m_client.ConnectAsync();
            var changed = new TaskCompletionSource<ApplicationStateChangedEventArgs>();
            m_client.Events.StateChangedEvent += (s, e) => changed.TrySetResult(e);

            // One state message must both update the State node in the client's tree and raise
            // StateChangedEvent.
            m_instrument.SendState("SLM", "Running");

            Assert.That(Wait(changed).State, Is.EqualTo("Running"));
            Assert.That(m_client.FindNode("/WebXi/Applications/SLM/State").Value, Is.EqualTo("Running"));
        }

        [Test]
        public async Task Disconnect_ClosesAndDeletesTheStreams()
        {
            await m_client.ConnectAsync();
            // ConnectAsync with its default arguments leaves exactly one stream on the instrument,
            // and disconnecting must delete it there.
            Assert.That(((JObject)m_instrument.Get("/WebXi/Streams")).Count, Is.EqualTo(1));

            await m_client.DisconnectAsync();

            Assert.That(m_client.Connected, Is.False);
            Assert.That(((JObject)m_instrument.Get("/WebXi/Streams")).Count, Is.EqualTo(0));
        }

        [Test]
        public async Task MissingNode_GivesFrontendExceptionNotFound()
        {
            await m_client.ConnectAsync();

            // A path missing from the tree surfaces as a FrontendException carrying HTTP 404.
            var e = Assert.ThrowsAsync<FrontendException>(() => m_client.GetNodeAsync("/WebXi/Nothing", WebXiRefreshMode.Node));

            Assert.That(e.StatusCode, Is.EqualTo(HttpStatusCode.NotFound));
        }

        [Test]
        public void WrongPassword_GivesFrontendExceptionUnauthorized()
        {
            // Once the instrument has a password, connecting with a different one must fail with
            // 401 in a FrontendException, so this test makes no earlier connection.
            m_instrument.Password = "secret";

            var e = Assert.ThrowsAsync<FrontendException>(() => m_client.ConnectAsync("admin", "wrong"));

            Assert.That(e.StatusCode, Is.EqualTo(HttpStatusCode.Unauthorized));
        }

        [Test]
        public async Task MalformedMessage_IsReportedAsLocalMessage()
        {
            await m_client.ConnectAsync();
            var message = new TaskCompletionSource<MessageEventArgs>();
            m_client.Events.MessageEvent += (s, e) => message.TrySetResult(e);

            // Three bytes are too few for a status header, and the client must report this as a
            // message of Local origin naming the header.
            m_instrument.Send(WebXiMessageType.Status, new byte[] { 1, 2, 3 });

            Assert.That(Wait(message).Origin, Is.EqualTo(WebXiMessageOrigin.Local));
            Assert.That(Wait(message).Message, Does.Contain("Could not read the header of the status message"));
        }
    }
}
