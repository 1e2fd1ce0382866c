using System;

namespace Zalmevan.Office365.Helpers.Patch;

/// <summary>
/// The key columns of the SharePoint resource tables (site, web, list, group, member), by the
/// names that the patches give to their primary keys.
/// </summary>
public class ResourceKeyDTO
{
    public long partitionId { get; set; }
    public int siteType { get; set; }
    public int tenantId { get; set; }
    public Guid siteId { get; set; }
    public Guid webId { get; set; }
    public int groupId { get; set; }
    public Guid id { get; set; }
}
