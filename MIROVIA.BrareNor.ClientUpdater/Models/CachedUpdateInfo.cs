/*
 * Holds a stored copy of the update-check data for one Sid, with its UTC update time.
 * CheckForUpdateAsync uses its version, URL, hash and interval instead of calling the web API.
 */
using System;

namespace MIROVIA.BrareNor.ClientUpdater.Models
{
    internal class CachedUpdateInfo
    {
        public int Id { get; set; }
        public string Sid { get; set; }
        public string LatestVersion { get; set; }
        public string InstallerUrl { get; set; }
        public string HashValue { get; set; }
        public int NotifyIntervalDays { get; set; }
        public DateTime UpdateDateUtc { get; set; }
    }
}
