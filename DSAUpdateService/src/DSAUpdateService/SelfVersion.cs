/*
 * Reports the running assembly's version, both as a Version and as text, reading it by reflection
 * on first use and caching it in static fields.
 */
using System;
using System.Reflection;

namespace DSAUpdateService
{
    public class SelfVersion
    {
        public static string DsaUpdateServiceVersionString
        {
            get
            {
                return _dsaUpdateServiceVersionString ?? 
                       (_dsaUpdateServiceVersionString = DsaUpdateServiceVersion.ToString());
            }
        }
        
        public static Version DsaUpdateServiceVersion
        {
            get
            {
                return _dsaUpdateServiceVersion ??
                       (_dsaUpdateServiceVersion = Assembly.GetExecutingAssembly().GetName().Version);
            }
        }
        
        private static Version _dsaUpdateServiceVersion;
        private static string _dsaUpdateServiceVersionString;
    }
}
