using NUnit.Framework;
using ScriptingAPI;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BuildingAcoustics_Test
{
    [TestFixture, Category("UI")]
    public class TestBase
    {
        protected CancellationTokenSource _cancellationTokenSource;
        protected CancellationTokenSource _emergencyCancellationTokenSource;

        protected IScripting api;

        /// <summary>
        /// Overall timeout for one fixture, 360000 ms, which is six minutes; the emergency source
        /// fires 10 s after it.
        /// </summary>
        private int _timeOutInms = 360000;

        private bool _isCancelled;

        /// <summary>
        /// inistiates the test container to start the app and set the language
        /// </summary>
        /// <returns></returns>
        [OneTimeSetUp]
        public async Task Initialize()
        {
            api = new Scripting(TestHelper.InstallPath);
            // One token is shared by every call in the fixture, so the six minutes cover all tests
            // together, not each test on its own.
            _cancellationTokenSource = new CancellationTokenSource(_timeOutInms);
            MakeEmergencyCancellationToken();

            Trace("Open application and setting language to en-US");
            await api.LaunchAppAsync(ScriptingApps.BuildingAcousticsPartner, _cancellationTokenSource.Token);
            await api.SetLanguageAsync("en-US", _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Teardown of the test
        /// </summary>
        /// <returns></returns>
        [OneTimeTearDown]
        public async Task TearDown()
        {
            Trace("Closing the app");
            // The emergency source is disposed before shutdown so its kill callback cannot run
            // during a normal close.
            _emergencyCancellationTokenSource.Dispose();
            _emergencyCancellationTokenSource = null;
            await api.ShutDownAppAsync(_cancellationTokenSource.Token);
            await api.CloseAsync();
            // The process is killed even after a regular shutdown so that no instance stays
            // running into the next fixture.
            await ((Scripting)api).KillProcess();
            Trace("App closed");
        }

        private void MakeEmergencyCancellationToken()
        {
            if (_emergencyCancellationTokenSource != null)
            {
                _emergencyCancellationTokenSource.Dispose();
                _emergencyCancellationTokenSource = null;
            }
            // At 370000 ms the callback closes the connection and kills the app, which also fires
            // if the regular token's own calls hang.
            _emergencyCancellationTokenSource = new CancellationTokenSource(_timeOutInms + 10000);
            _emergencyCancellationTokenSource.Token.Register(async () =>
            {
                // Code to handle cancellation when it occurs
                if (_emergencyCancellationTokenSource != null && _emergencyCancellationTokenSource.IsCancellationRequested)
                {
                    Trace("Test time out!");
                    await api.CloseAsync();
                    await ((Scripting)api).KillProcess();
                }
            });
        }

        /// <summary>
        /// Extreme cancelling method that is used to forcefuly kill the app in the event of important dialog windows apearing in the app
        /// </summary>
        public async Task CancelAsync()
        {
            await api.CloseAsync();
            await ((Scripting)api).KillProcess();
            _isCancelled = true;
        }

        /// <summary>
        /// In the event of Cancel method being called this ment to return the application to a working state after forceful cancelling
        /// </summary>
        public async Task ResumeAsync()
        {
            // Does nothing unless CancelAsync ran before, so calling it on a running app will not
            // launch a second instance.
            if (_isCancelled)
            {
                // A fresh token source is needed because the old one may already have timed out or
                // been cancelled.
                _cancellationTokenSource = new CancellationTokenSource(_timeOutInms);
                MakeEmergencyCancellationToken();
                Trace("Restart application and setting language to en-US");
                await api.LaunchAppAsync(ScriptingApps.BuildingAcousticsPartner, _cancellationTokenSource.Token);
                await api.SetLanguageAsync("en-US", _cancellationTokenSource.Token);
                _isCancelled = false;
            }
        }

        /// <summary>
        /// Prints the string in the console
        /// </summary>
        /// <param name="text">string that will be printed in console window</param>
        public static void Trace(string text)
        {
            Console.WriteLine(DateTime.Now.ToLongTimeString() + " " + text);
        }
    }
}
