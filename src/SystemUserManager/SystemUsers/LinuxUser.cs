/*
 * Adds the login shell, read from the seventh passwd field.
 */
using CsvHelper.Configuration;

namespace SystemUserManagerPlugin
{
    public class LinuxUser : SystemUser
    {
        public string Shell { get; set; }
    }
}
