/*
 * Drives the GUI of the launched app through its task tabs and right-side panel in English and
 * Danish, checking only that each scripted call completes. LoadProject opens the first test
 * project and shows the Measurement task before the tests run. NUnit runs the base Initialize
 * first, so api and the token exist by then. Each test turns any exception into an assertion
 * failure and finally switches back to English, so later tests find English labels.
 */
namespace EnviroNoise_Test
{
    public class NavigationTest : TestBase
    {
        [OneTimeSetUp]
        public void LoadProject()
        {
            Trace("Navigation Test startet");
            // The async calls are blocked on with Wait because this setup method is synchronous,
            // so a failure here surfaces as an AggregateException.
            api.SetLanguageAsync("en-US", _cancellationTokenSource.Token).Wait();
            // Opens whichever .enp file the recursive TestData search lists first.
            api.OpenProjectAsync(TestHelper.TestProjects[0], _cancellationTokenSource.Token).Wait();
            api.SwitchTaskAsync("Measurement", _cancellationTokenSource.Token).Wait();
        }

        /// <summary>
        /// Switching the language and open tabs in the GUI
        /// </summary>
        /// <returns></returns>
        public async Task OpenNavigateAndShutdown()
        {
            try
            {
                Trace("OpenNavigateAndShutdown startet");
                Trace("Set language to English and navigate the GUI");
                await api.SetLanguageAsync("en-US", _cancellationTokenSource.Token);
                await api.SwitchTaskAsync("Measurement", _cancellationTokenSource.Token);
                await api.SwitchTaskAsync("Gallery", _cancellationTokenSource.Token);
                await api.SwitchTaskAsync("Map", _cancellationTokenSource.Token);
                await api.SwitchTaskAsync("Report preview", _cancellationTokenSource.Token);
                Trace("Set language to Danish and navigate the GUI again");
                // From here on the task names are given in Danish, matching the language just set.
                await api.SetLanguageAsync("da-DK", _cancellationTokenSource.Token);
                await api.SwitchTaskAsync("Måling", _cancellationTokenSource.Token);
                await api.SwitchTaskAsync("Galleri", _cancellationTokenSource.Token);
                await api.SwitchTaskAsync("Kort", _cancellationTokenSource.Token);
                await api.SwitchTaskAsync("Rapport forhåndsvisning", _cancellationTokenSource.Token);
                // Ends on Måling, so the measurement task is open again, as LoadProject left it.
                await api.SwitchTaskAsync("Måling", _cancellationTokenSource.Token);
                Trace("OpenNavigateAndShutdown ENDED successfully");
            }
            catch (Exception ex)
            {
                Trace($"Navigation Test Failed: {ex}");
                // Assert.Fail throws, so the finally block still runs and restores English before
                // the failure reaches NUnit.
                Assert.Fail(ex.Message);
            }
            finally {
                Trace("Set language to English and navigate the GUI");
                // Restores English for later tests even when navigation failed.
                await api.SetLanguageAsync("en-US", _cancellationTokenSource.Token);
            }
        }

        /// <summary>
        /// Navigate in the right side panel
        /// </summary>
        /// <returns></returns>
        public async Task RightSideNavigationTest()
        {
            try
            {
                Trace("RightSideNavigationTest startet");
                Trace("Set language to Danish and navigate the GUI again");
                // The right-panel sub-menu names below are Danish, so Danish is set first.
                await api.SetLanguageAsync("da-DK", _cancellationTokenSource.Token);
                Trace("Open right side panel and open sub menus");
                await api.ToggleRightSidePanelAsync(true, _cancellationTokenSource.Token);
                // Each sub-menu is called with true and then false, except Kort, which gets false
                // before true.
                await api.SwitchRightSideSubMenuAsync(true, "Profilsøgning", _cancellationTokenSource.Token);
                // These two helpers take no cancellation token, unlike the surrounding calls.
                await api.SubMenuPropertiesToggle(true, "Profilsøgning");
                await api.SwitchRightSideSubMenuAsync(false, "Profilsøgning", _cancellationTokenSource.Token);
                await api.SwitchRightSideSubMenuAsync(true, "Spektrum", _cancellationTokenSource.Token);
                await api.SwitchRightSideSubMenuAsync(false, "Spektrum", _cancellationTokenSource.Token);
                await api.SwitchRightSideSubMenuAsync(false, "Kort", _cancellationTokenSource.Token);
                await api.SwitchRightSideSubMenuAsync(true, "Kort", _cancellationTokenSource.Token);
                await api.SwitchRightSideSubMenuAsync(true, "Galleri", _cancellationTokenSource.Token);
                await api.SwitchRightSideSubMenuAsync(false, "Galleri", _cancellationTokenSource.Token);
                await api.SwitchRightSideSubMenuAsync(true, "Kommentarer", _cancellationTokenSource.Token);
                await api.SwitchRightSideSubMenuAsync(false, "Kommentarer", _cancellationTokenSource.Token);
                await api.SwitchRightSideSubMenuAsync(true, "Noter", _cancellationTokenSource.Token);
                await api.SwitchRightSideSubMenuAsync(false, "Noter", _cancellationTokenSource.Token);
                await api.SwitchRightSideSubMenuAsync(true, "Markør Opsætning", _cancellationTokenSource.Token);
                // Called while Markør Opsætning sits between its true and false calls.
                await api.SubMenuAddLine("Markør Opsætning");
                await api.SwitchRightSideSubMenuAsync(false, "Markør Opsætning", _cancellationTokenSource.Token);
                await api.SwitchRightSideSubMenuAsync(true, "Efterbehandlede parametre", _cancellationTokenSource.Token);
                await api.SwitchRightSideSubMenuAsync(false, "Efterbehandlede parametre", _cancellationTokenSource.Token);
                // The panel is toggled with false to match the true call at the start.
                await api.ToggleRightSidePanelAsync(false, _cancellationTokenSource.Token);
                Trace("RightSideNavigationTest ENDED successfully");
            }
            catch (Exception ex)
            {
                Trace($"Navigation Test Right panel Failed: {ex}");
                Assert.Fail(ex.Message);
            }
            finally
            {
                Trace("Set language to English and navigate the GUI");
                // Same English restore as in OpenNavigateAndShutdown.
                await api.SetLanguageAsync("en-US", _cancellationTokenSource.Token);
            }
        }
    }
}
