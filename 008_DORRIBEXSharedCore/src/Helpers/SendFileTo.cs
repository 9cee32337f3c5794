using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Cheesebaron.MvxPlugins.DeviceInfo;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.Plugin.WebBrowser;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.Core.Helpers
{
    /// <summary>
    /// Class to send a file as an email
    /// </summary>
    public static class SendFileTo
    {
        /// <summary>
        /// One shared client for every request, so each short link call does not open a new
        /// connection.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// These are resolved once, when the class is first used, so the IoC container must already
        /// hold every one of these services by then.
        /// </summary>
        private static readonly IMvxTextProvider textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
        private static readonly IMvxWebBrowserTask webBrowserTask = Mvx.IoCProvider.Resolve<IMvxWebBrowserTask>();
        private static readonly IDeviceInfo deviceInfo = Mvx.IoCProvider.Resolve<IDeviceInfo>();
        private static readonly IPlatformHelperService platformHelperService = Mvx.IoCProvider.Resolve<IPlatformHelperService>();

        /// <summary>
        /// Empty namespace and type id, so the key is looked up on its own.
        /// </summary>
        private static string GetText(string text) => textProvider.GetText("", "", text);

        /// <summary>
        /// Opens the email app on an android or iOS device
        /// </summary>
        /// <param name="applicationName"></param>
        /// <param name="projectName"></param>
        /// <param name="pathToProject"></param>
        /// <returns>A bool indicating if it was successful or not</returns>
        public static async Task<bool> SendMailAsync(string applicationName, string projectName, string pathToProject)
        {
            // Returns before any network call, so no link is created when data sharing is not
            // allowed.
            if (!ItPolicies.IsDataSharingAllowed)
                return false;

            // A failure here is only tracked; the mail still goes out with the long link.
            Uri shortUrl = null;
            try
            {
                //Create short url
                shortUrl = await GenerateShortUrlAsync(pathToProject).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AnalyticsHelper.AnalyticsService?.TrackException(new Exception("FailedToGenerateShortUrl", ex));
            }

            //Hvis linket ikke bliver kort brug det lange link
            string url = shortUrl?.ToString() ?? pathToProject;

            //Avoid none when returning to this page
            url ??= "";
            try
            {
                // Phones use the device name as the sender; other device types use the operating
                // system user name.
                var userName = deviceInfo.DeviceType == DeviceType.Phone ? deviceInfo.Name : Environment.UserName;
                AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "SendMail",
                    new { projectName, pathToProject } ));

                string subject = String.Format(GetText("ProjectTransferSubject"), userName, applicationName, projectName);

                // Build mailBody text
                StringBuilder sb = new StringBuilder();
                sb.Append(string.Format(GetText("ProjectTransferHeader"), userName, applicationName, projectName));
                sb.Append("\r\n\r\n");
                // The expiry date shown is 30 days from now on the phone's clock, in its short
                // date format, and matches the 30 passed to the disclaimer.
                sb.Append(string.Format(GetText("ProjectTransferDownloadLink"), DateTime.Now.AddDays(30).ToShortDateString()));
                sb.Append("\r\n\r\n");
                sb.Append(url);
                sb.Append("\r\n\r\n");  
                sb.Append(string.Format(GetText("ProjectTransferDisclaimer"), 30));

                string mailBody = sb.ToString();

                // Web builds open a mailto link in the browser; other builds use the platform
                // share sheet.
                if (deviceInfo.DeviceType == DeviceType.Web)
                {
                    // Subject and body are escaped separately, so an '&' or '?' in either stays
                    // part of its own value.
                    string mailInfo = "mailto:?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(mailBody);
                    webBrowserTask.ShowWebPage(mailInfo);
                }
                else
                {
                    // Mail.ShareRequest NEEDS to be on the main thread
                    var mainThreadAsyncDispatcher = MvvmCross.Mvx.IoCProvider.Resolve<MvvmCross.Base.IMvxMainThreadAsyncDispatcher>();
                    // The dispatcher is awaited, so exceptions from the share request reach the
                    // catch below.
                    await mainThreadAsyncDispatcher.ExecuteOnMainThreadAsync(async () =>
                    {
                        await platformHelperService.ShareRequestAsync(mailBody, subject).ConfigureAwait(false);
                    }).ConfigureAwait(false);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any failure while building or showing the mail is tracked and reported as false,
                // not thrown.
                AnalyticsHelper.AnalyticsService?.TrackException(new Exception("FailedToSendMail", ex));
                return false;
            }
        }

        /// <summary>
        /// Generate a shorter url
        /// </summary>
        /// <param name="pathToProject"></param>
        /// <returns></returns>
        private static async Task<Uri> GenerateShortUrlAsync(string pathToProject)
        {
            StringBuilder apiUrl = new StringBuilder();
            // pathToProject is escaped before it goes into the query, so its own '&' or '#'
            // characters stay part of the href value.
            apiUrl.AppendFormat("https://sharedata.example/api/Set?href={0}&code={1}", Uri.EscapeDataString(pathToProject),
                "SHORT_URL_API_CODE");
            string res = await GetResponseTextAsync(new Uri(apiUrl.ToString())).ConfigureAwait(false);


            StringBuilder shortUrl = new StringBuilder();
            // The response body is used as the path of the short link as is, so any surrounding
            // whitespace becomes part of the URI.
            shortUrl.AppendFormat("https://sharedata.example/{0}", res);

            return new Uri(shortUrl.ToString());
        }

        public static async Task<string> GetResponseTextAsync(Uri address)
        {
            return await httpClient.GetStringAsync(address).ConfigureAwait(false);
        }
    }
}
