/*
 * Links a microservice id to the audit log workload name it enables.
 */
using Zalmevan.ProductCore.MicroserviceManagement.Data;

namespace Zalmevan.Office365.Office365Microservices.Data;

public class AuditLogWorkloadConfig : IMicroserviceId
{
    public int ServiceId { get; set; }
    public string WorkloadType { get; set; }
}
