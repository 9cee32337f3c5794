/*
 * Extension methods that let callers navigate by a Uri instead of a string path. Each overload
 * converts the Uri to its string form and forwards the call to the matching Navigate method of
 * BKNavigationService.
 */
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using System;
using System.Threading;
using System.Threading.Tasks;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.Core.Helpers
{
    public static class MvxNavigationExtensions
    {
        public static Task Navigate<TResult>(this IMvxNavigationService navigationService, Uri path, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default) where TResult : class
        {
            // Requires the navigation service to be a BKNavigationService. With any other
            // implementation, the as-cast yields null and the call throws NullReferenceException.
            return (navigationService as BKNavigationService).Navigate<TResult>(path.ToString(), presentationBundle, cancellationToken);
        }

        /// <summary>
        /// Same forwarding as above, and it also passes the typed navigation parameter through.
        /// </summary>
        public static Task Navigate<TParameter, TResult>(this IMvxNavigationService navigationService, Uri path, TParameter param, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default) where TResult : class
        {
            return (navigationService as BKNavigationService).Navigate<TParameter, TResult>(path.ToString(), param, presentationBundle, cancellationToken);
        }
    }
}
