/*
 * Wraps checks on the current web request and process: authentication state, query-string
 * matching, nested control lookup and unloading the application domain. HttpContext.Current is
 * read on each call rather than stored.
 */
using System;
using System.Web;
using System.Web.UI;

namespace Daldevel.Utils
{
    public static class AspNetUtils
    {
        public static bool IsAuthenticated
        {
            get
            {
                // Outside a request, or before a principal is attached, there is no identity to
                // ask, so the result is false instead of an exception.
                if (HttpContext.Current == null ||
                    HttpContext.Current.User == null ||
                    HttpContext.Current.User.Identity == null)
                {
                    return false;
                }

                return HttpContext.Current.User.Identity.IsAuthenticated;
            }
        }

        public static bool IsInternetConnected
        {
            get
            {
                int i;
                // The flags written to i are ignored; only the returned bool is used.
                return WinAPI.InternetGetConnectedState(out i, 0);
            }
        }

        public static bool IsRunningInAspNet
        {
            get
            {
                return SystemUtils.IsAspNetServer;
            }
        }

        public static T FindControl<T>(Control parent, params string[] names) where T : Control
        {
            if (parent == null)
            {
                return null;
            }

            // The names form a path, and each one is looked up inside the control found for the
            // previous name. For example, ("a", "b") finds b inside a. Any miss ends the search
            // with null, and with no names the parent itself is cast.
            foreach (string name in names)
            {
                Control child = parent.FindControl(name);

                if (child == null)
                {
                    return null;
                }
                else
                {
                    parent = child;
                }
            }

            // The as cast yields null when the last control found is not a T.
            return parent as T;
        }

        public static bool QueryStringIsEqual(string name, string value)
        {
            object queryStringParam = HttpContext.Current.Request.QueryString[name];

            // A null value matches an absent parameter. Otherwise the raw text must match exactly,
            // including case.
            if (value == null && queryStringParam == null)
            {
                return true;
            }
            else if (queryStringParam == null)
            {
                return false;
            }

            return queryStringParam.ToString() == value;
        }

        public static void RestartWebSite()
        {
            if (!IsRunningInAspNet)
            {
                throw new Exception("Process is not an ASP.NET process");
            }

            // Unloading the AppDomain discards all in-memory state, and ASP.NET starts a fresh
            // domain on the next request.
            HttpRuntime.UnloadAppDomain();
        }
    }
}
