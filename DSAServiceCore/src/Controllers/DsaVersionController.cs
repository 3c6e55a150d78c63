using System;

namespace DSAServiceCore.Controllers
{
    public static class DsaVersionController
    {
        /// <summary>
        /// True when the current version is the latest or newer.
        /// </summary>
        public static bool IsUpToDate(Version latest, Version current) => current >= latest;
    }
}
