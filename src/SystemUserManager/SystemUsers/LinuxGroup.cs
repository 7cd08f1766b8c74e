/*
 * Holds one /etc/group record. Members is the raw comma-separated field, and Users is filled later
 * by LinuxUserManager.RefreshGroups.
 */
using CsvHelper.Configuration;
using System.Collections.Generic;

namespace SystemUserManagerPlugin
{
    public class LinuxGroup
    {
        public string                    Name  { get; set; }
        public string                 GroupId { get; set; }
        public string                 Members { get; set; }
        public IEnumerable<LinuxUser>   Users { get; set; }
    }
}
