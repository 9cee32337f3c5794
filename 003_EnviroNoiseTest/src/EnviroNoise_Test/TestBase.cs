/*
 * Shared NUnit fixture base that launches the app once per fixture, sets English and shuts the app
 * down afterwards, with a timeout token that all derived tests pass to api.
 */
using ScriptingAPI;

namespace EnviroNoise_Test
{
    [TestFixture, Category("UI")]
    public class TestBase
    {
        /// <summary>
        /// This is 180 s. The token timer starts in Initialize, so it bounds the whole fixture, not
        /// each test.
        /// </summary>
        private int _timeOutInms = 180000;
        protected CancellationTokenSource? _cancellationTokenSource;
        protected CancellationTokenSource? _emergencyCancellationTokenSource;
        protected IScripting? api;

        [OneTimeSetUp]
        public void Initialize()
        {
            api = new Scripting(TestHelper.InstallPath);
            _cancellationTokenSource = new CancellationTokenSource(_timeOutInms);
            // Fires 10 s after the main token and calls CloseAsync without awaiting it, as a
            // last-resort shutdown.
            _emergencyCancellationTokenSource = new CancellationTokenSource(_timeOutInms + 10000);
            _emergencyCancellationTokenSource.Token.Register(() =>
            {
                Trace($"Test time out!");
                api.CloseAsync();
            });
            Trace($"Open application and setting language to {"en-US"}");
            api.LaunchAppAsync(ScriptingApps.EnviromentalNoisePartner, _cancellationTokenSource.Token).Wait();
            api.SetLanguageAsync("en-US", _cancellationTokenSource.Token).Wait();
        }

        [OneTimeTearDown]
        public async Task TearDown()
        {
            // Disposing the emergency source first stops its timer, so the timeout callback cannot
            // run during normal shutdown.
            _emergencyCancellationTokenSource.Dispose();
            Trace($"Closing the app");
            await api.ShutDownAppAsync(_cancellationTokenSource.Token);
            await api.CloseAsync();
            await ((Scripting)api).KillProcess();
        }

        public static void Trace(string text)
        {
            Console.WriteLine($"{DateTime.Now.ToLongTimeString()} {text}");
        }
    }
}
