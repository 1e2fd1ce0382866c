/*
 * Holds a single domain string for host settings.
 */
namespace Zalmevan.Common.Models;

public class HostConfiguration
{
    public string Domain { get; set; }
}
