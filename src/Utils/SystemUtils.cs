using System.Web.Hosting;

namespace Daldevel.Utils
{
    public static class SystemUtils
    {
        /// <summary>
        /// True inside an ASP.NET host.
        /// </summary>
        public static bool IsAspNetServer
        {
            get
            {
                return HostingEnvironment.IsHosted;
            }
        }
    }
}
