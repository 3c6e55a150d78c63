/*
 * Accepts only versions equal to 1.0 or 1.1. Version equality counts components, so 1.1.0 does not
 * match 1.1.
 */
using System;
using System.Collections.Generic;

namespace DSARestService
{
    public class VersionController
    {
        private readonly List<Version> _supportedVersions = new List<Version>
        {
            new Version("1.0"),
            new Version("1.1")
        };

        public bool ValidVersion(Version version)
        {
            return _supportedVersions.Contains(version);
        }
    }
}
