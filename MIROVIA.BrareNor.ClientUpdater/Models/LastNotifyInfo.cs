/*
 * Records, for one Sid, the UTC time of the last notification.
 */
using System;

namespace MIROVIA.BrareNor.ClientUpdater.Models
{
    internal class LastNotifyInfo
    {
        public int Id { get; set; }
        public string Sid { get; set; }
        public DateTime LastNotifyDateUtc { get; set; }
    }
}
