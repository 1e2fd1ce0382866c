/*
 * Copies Active Directory objects that carry service principal names into stored SPNAccountInfo
 * rows, one row per object and SPN string, and maps that entity to its table with NHibernate.
 * UpdateSPNDetails pages through a directory search and splits each SPN into service type, host
 * and optional port. It then loads or inserts the row keyed by tenant, object GUID and SPN, fills
 * its fields, and passes it through updateObjectClassValueDB for the remaining attribute values.
 * It also marks the owning user or computer as a service account and records a change-tracking
 * delta against a copy taken before the edits. At the end it bulk-saves the collected rows and
 * stamps sync completion for the domain, and SPNAccountInfoMap's composite id matches the three
 * restrictions the lookup query uses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ActiveDirectory.AD.Operations.Sync;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using static Zalmevan.ActiveDirectory.Constants.ADCommonFunctions;

namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
	/// <summary>
	/// One instance stands for one SPN string on one directory object: TenantId and ObjectGuid, set
	/// in UpdateSPNDetails, together with servicePrincipalName form the composite key declared in
	/// SPNAccountInfoMap.
	/// </summary>
	public class SPNAccountInfo: ADDirectoryObject
	{
        public virtual string AdsPath { get; set; }
        public virtual string ObjectSid { get; set; }
        public virtual string OU { get; set; }
        public virtual string OUParent { get; set; }
        public virtual string SamAccountName { get; set; }
        /// <summary>
        /// serviceType, hostName and port come from parsing servicePrincipalName, and spnUseCase
        /// comes from the ServiceTypeUseCases lookup or falls back to the raw service type.
        /// </summary>
        public virtual string serviceType { get; set; }
        public virtual string hostName { get; set; }
        public virtual string spnUseCase { get; set; }
        public virtual string SchemaClassName { get; set; }
        public virtual string port { get; set; }
        public virtual string Cn { get; set; }
        public virtual string Description { get; set; }
        public virtual string DistinguishedName { get; set; }
        public virtual string ObjectClass { get; set; }
        public virtual string ObjectCategory { get; set; }
        public virtual string servicePrincipalName { get; set; }
        public virtual DateTime? WhenCreated { get; set; }
        public virtual DateTime? whenChanged { get; set; }
        public virtual DateTime? PwdLastset { get; set; }
        public virtual int PrimaryGroupid { get; set; }
        public virtual int msDS_SupportedEncryptionTypes { get; set; }
        public virtual string primaryGroupName { get; set; }
        public virtual bool DES_CBC_CRC { get; set; }
        public virtual bool DES_CBC_MD5 { get; set; }
        public virtual bool RC4 { get; set; }
        public virtual bool AES_128 { get; set; }
        public virtual bool AES_256 { get; set; }
        public SPNAccountInfo(){}
		/// <summary>
		/// Keys must match the SPN's service type exactly, because the default Dictionary comparer
		/// is case-sensitive: "MSSQLSvc" maps to its description, while "mssqlsvc" misses and is
		/// stored as-is in spnUseCase.
		/// </summary>
		private static readonly Dictionary<string, string> ServiceTypeUseCases = new Dictionary<string, string> { { "MSSQLSvc", "Microsoft SQL Server Kerberos Authentication" }, { "OracleDB", "Oracle Database Access" }, { "MySQL", "MySQL Database Access" }, { "PostgreSQL", "PostgreSQL Database Access" }, { "MongoDB", "MongoDB Database Access" }, { "Redis", "Redis Caching and Data Store" }, { "Cassandra", "Apache Cassandra NoSQL Database" }, { "MariaDB", "MariaDB Database Access" }, { "DB2", "IBM DB2 Database Access" }, { "ElasticSearch", "ElasticSearch Search and Analytics" }, { "Couchbase", "Couchbase NoSQL Database" }, { "HTTP", "Web Services, Single Sign-On (SSO)" }, { "IIS", "Microsoft Internet Information Services (Web Server)" }, { "Apache", "Apache HTTP Server" }, { "Nginx", "Nginx Web Server and Reverse Proxy" }, { "Tomcat", "Apache Tomcat Java Servlet Container" }, { "GlassFish", "Java Application Server" }, { "JBoss", "JBoss Application Server" }, { "WildFly", "Java Application Server" }, { "W3SVC", "World Wide Web Publishing Service" }, { "LDAP", "Directory and Identity Services" }, { "Kerberos", "Kerberos Authentication" }, { "KDC", "Kerberos Key Distribution Center" }, { "kadmin", "Kerberos Administrative Access" }, { "RADIUS", "Remote Authentication Dial-In User Service" }, { "RadiusAuth", "RADIUS Authentication and Authorization" }, { "NTDS", "Active Directory Domain Services" }, { "Okta", "Okta Identity Management" }, { "OneLogin", "OneLogin Identity and Access Management" }, { "Duo", "Duo Two-Factor Authentication" }, { "CIFS", "Common Internet File System" }, { "NFS", "Network File System" }, { "SMB", "Server Message Block (File Sharing)" }, { "afpserver", "Apple Filing Protocol Server" }, { "DFS", "Distributed File System" }, { "Dfsr-12F9A27C-BF97-4787-9364-D31B6C55EB04", "Distributed File System Replication" }, { "iSCSI", "Internet Small Computer Systems Interface" }, { "SAN", "Storage Area Network Services" }, { "RDP", "Remote Desktop Protocol" }, { "SSH", "Secure Shell Access" }, { "TELNET", "Telnet Remote Access" }, { "VNC", "Virtual Network Computing" }, { "TeamViewer", "Remote Support and Access" }, { "tapinego", "Telephony Application Programming Interface (TAPI) Negotiation" }, { "PowerShell", "PowerShell Remote Management" }, { "SMTP", "Simple Mail Transfer Protocol" }, { "POP", "Post Office Protocol" }, { "IMAP", "Internet Message Access Protocol" }, { "Exchange", "Microsoft Exchange Server (Email)" }, { "EWS", "Exchange Web Services" }, { "Lync", "Microsoft Lync (Unified Communications)" }, { "Skype", "Skype for Business" }, { "SIP", "Session Initiation Protocol (VoIP)" }, { "SNMP", "Simple Network Management Protocol" }, { "WMI", "Windows Management Instrumentation" }, { "SCCM", "System Center Configuration Manager" }, { "SCOM", "System Center Operations Manager" }, { "Nagios", "Nagios Monitoring and Alerting" }, { "Zabbix", "Zabbix Monitoring" }, { "NewRelic", "Application Performance Monitoring" }, { "Dynatrace", "Application Performance Monitoring" }, { "Firewall", "Firewall Services" }, { "VPN", "Virtual Private Network Services" }, { "NAC", "Network Access Control" }, { "SymantecAV", "Symantec Antivirus" }, { "McAfeeAV", "McAfee Antivirus" }, { "CrowdStrike", "Endpoint Detection and Response" }, { "SentinelOne", "Endpoint Detection and Response" }, { "Sophos", "Sophos Antivirus and Endpoint Protection" }, { "TrendMicro", "Trend Micro Security Services" }, { "CheckPoint", "CheckPoint Firewall and VPN" }, { "PaloAlto", "Palo Alto Networks Firewall" }, { "Fortinet", "Fortinet Firewall and Security" }, { "SAP", "SAP Enterprise Resource Planning" }, { "SAPHana", "SAP HANA Database" }, { "PeopleSoft", "PeopleSoft ERP System" }, { "OracleERP", "Oracle Enterprise Resource Planning" }, { "JD Edwards", "JD Edwards ERP" }, { "Workday", "Workday Human Capital Management" }, { "Salesforce", "Salesforce CRM" }, { "Docker", "Containerized Application Management" }, { "K8S", "Kubernetes Orchestration and Management" }, { "OpenShift", "Red Hat OpenShift Container Platform" }, { "Nomad", "HashiCorp Nomad Orchestration" }, { "Hyper-V", "Microsoft Hyper-V Virtualization" }, { "VMM", "Virtual Machine Management" }, { "VMware", "VMware vSphere and ESXi" }, { "Xen", "Xen Hypervisor" }, { "AWS", "Amazon Web Services" }, { "Azure", "Microsoft Azure Cloud Services" }, { "GCP", "Google Cloud Platform" }, { "IBMCloud", "IBM Cloud Services" }, { "MSMQ", "Microsoft Message Queuing" }, { "Kafka", "Apache Kafka Message Brokering" }, { "RabbitMQ", "RabbitMQ Message Queue" }, { "ActiveMQ", "Apache ActiveMQ Message Queue" }, { "Zookeeper", "Apache Zookeeper Coordination Service" }, { "Jenkins", "Continuous Integration and Deployment" }, { "GitLab", "Source Control and CI/CD" }, { "GitHub", "GitHub Source Control and CI/CD" }, { "Bitbucket", "Bitbucket Source Control and CI/CD" }, { "TravisCI", "Continuous Integration" }, { "CircleCI", "Continuous Integration and Deployment" }, { "DNS", "Domain Name System (DNS) Resolution" }, { "DHCP", "Dynamic Host Configuration Protocol" }, { "NTP", "Network Time Protocol Synchronization" }, { "ACME", "Automatic Certificate Management Environment (e.g., Let's Encrypt)" }, { "SSO", "Single Sign-On (Generic)" }, { "BigIP", "F5 BIG-IP Load Balancer" }, { "ASA", "Cisco Adaptive Security Appliance (Firewall)" } };
		/// <summary>
		/// Works on a deep copy of the cached domain, so edits never touch the TableCache entry.
		/// Any exception outside the per-object block is logged and swallowed, and in that case
		/// neither the bulk save nor the completion stamp runs.
		/// </summary>
		public static void UpdateSPNDetails(int domainid) {
			ADDomains adDomain = TableCache.Get<ADDomains>(domainid.ToString()).DeepCopy();
			// Keys are lower-cased to line up with the lower-case property names the search
			// results use, such as "serviceprincipalname". Two attribute names that differ only by
			// case would make ToDictionary throw here, before the search starts.
			Dictionary<string, Attributes> spnAttributesMap = AttributesCache.GetAttributesesByNameMap(ActiveDirectorySync.activeDirectoryEntities["servicePrincipalName"]).ToDictionary(pair => pair.Key.ToLower(), pair => pair.Value);
			try {
				using (DirectoryEntry domainEntry = rootEntry(adDomain, null, null))
				using (DirectorySearcher mySearcher = new DirectorySearcher(domainEntry)) {
					// Matches every object that has at least one value in servicePrincipalName,
					// whether user, computer or another class.
					mySearcher.Filter = "(servicePrincipalName=*)";
					// With PageSize set the results are paged, and a SizeLimit of 0 leaves the total
					// returned uncapped.
					mySearcher.PageSize = 1000;
					mySearcher.SizeLimit = 0;
					using (SearchResultCollection results = mySearcher.FindAll()) {
						List<SPNAccountInfo> spnAccountInfoList = new List<SPNAccountInfo>();
						Guid oguid = new Guid();
						foreach (SearchResult result in results) {
							// The GUID is read before the per-object try, so a result without that
							// attribute ends the whole loop through the outer catch rather than
							// skipping one object.
							oguid = new Guid((byte[])result.Properties[oguidAttri][0]);
							bool isNew = false;
							try {
								List<string> servicePrincipalNames = null;
								if (result.Properties.Contains("serviceprincipalname") && ((ICollection)result.Properties["serviceprincipalname"]).Count > 0) {
									// The attribute is multi-valued, so each SPN on the object
									// becomes its own string and later its own row.
									servicePrincipalNames = result.Properties["serviceprincipalname"].Cast<string>().ToList();
								}
								foreach (String servicePrincipalName in servicePrincipalNames) {
									// Example: "MSSQLSvc/db01.corp.local:1433" splits into
									// "MSSQLSvc" and "db01.corp.local:1433". Any segment after a
									// second slash, as in "ldap/host/domain", is ignored.
									string[] spnParts = servicePrincipalName.Split('/');

									// A value with no slash has no host part and is skipped
									// without creating a row.
									if (spnParts.Length < 2) {
										continue;
									}
									var serviceType = spnParts[0];
									var hostNamePart = spnParts[1];

									string? port = null;
									string hostName;
									// Only the first two colon pieces are used: "db01:1433" gives
									// host "db01" and port "1433". Any text after the colon, not
									// only digits, lands in port.
									if (hostNamePart.Contains(":")) {
										var hostAndPort = hostNamePart.Split(':');
										hostName = hostAndPort[0];
										port = hostAndPort[1];
									}
									else {
										hostName = hostNamePart;
									}

									// Filters on all three composite-key columns, so at most one
									// row can match.
									SPNAccountInfo detailToPersis = DBService.GetSession().CreateCriteria<SPNAccountInfo>()
									 .Add(Restrictions.And(Restrictions.And(Restrictions.Eq(TenantID, adDomain.id), Restrictions.Eq(oguidAttri, oguid)), Restrictions.Eq("servicePrincipalName", servicePrincipalName))).List<SPNAccountInfo>().FirstOrDefault();
									bool isNewObject = false;
									if (detailToPersis == null) {
										isNewObject = true;
										SPNAccountInfo adSPNInfo = new SPNAccountInfo {
											TenantId = adDomain.id,
											ObjectGuid = oguid,
											servicePrincipalName = servicePrincipalName
										};

										// After the insert, the row is read back so the rest of
										// the loop handles a new row exactly like one that already
										// existed.
										DBService.Insert(adSPNInfo, false);
										isNew = true;
										detailToPersis = DBService.GetSession().CreateCriteria<SPNAccountInfo>()
									 .Add(Restrictions.And(Restrictions.And(Restrictions.Eq(TenantID, adDomain.id), Restrictions.Eq(oguidAttri, oguid)), Restrictions.Eq("servicePrincipalName", servicePrincipalName))).List<SPNAccountInfo>().FirstOrDefault();
									}
									using (DirectoryEntry entryObject = result.GetDirectoryEntry()) {
										// The snapshot must come before any field is assigned,
										// since it is the before-state for change tracking. Taken
										// later, the delta would show no change.
										SPNAccountInfo old = detailToPersis.DeepCopy();

										// Element 0 becomes OU and element 1 becomes OUParent.
										var defaultPathSplit = (string[])PrepereOUwithADSPathHelp(result.Path.ToString(), adDomain.DistinguishedName);

										detailToPersis.hostName = hostName;
										detailToPersis.serviceType = serviceType;
										if (ServiceTypeUseCases.TryGetValue(serviceType, out string useCase)) {
											detailToPersis.spnUseCase = useCase;
										}
										else {
											detailToPersis.spnUseCase = serviceType;
										}

										detailToPersis.SchemaClassName = entryObject.SchemaClassName;
										// When the SPN has no colon, port is set to null, which
										// clears any port stored by an earlier sync.
										detailToPersis.port = port ?? null!;
										detailToPersis.OU = defaultPathSplit[0];
										detailToPersis.OUParent = defaultPathSplit[1];
										// Fills the remaining attribute-backed fields from the
										// search result through the lower-cased attribute map. The
										// same instance is returned and cast back.
										var sPNAccountInfo = (SPNAccountInfo)updateObjectClassValueDB(result, spnAttributesMap, detailToPersis, domainid, "servicePrincipalName", true);
										// The owning user is found by tenant and object GUID, and
										// it is written only when its flag is still false, so
										// repeat syncs cause no extra updates.
										if (sPNAccountInfo.SchemaClassName == "user") {
											ADUsers user = DBService.GetSession().CreateCriteria<ADUsers>().Add(Restrictions.And(Restrictions.Eq(TenantID, adDomain.id), Restrictions.Eq(oguidAttri, oguid))).List<ADUsers>().FirstOrDefault();
											if (user.isServiceAccount == false) {
												user.isServiceAccount = true;
												DBService.Update(user, true);
											}
										}
										// Same rule for computer accounts: set the flag once and
										// write only on change.
										if (sPNAccountInfo.SchemaClassName == "computer") {
											ADComputers computer = DBService.GetSession().CreateCriteria<ADComputers>().Add(Restrictions.And(Restrictions.Eq(TenantID, adDomain.id), Restrictions.Eq(oguidAttri, oguid))).List<ADComputers>().FirstOrDefault();
											if (computer.isServiceAccount == false) {
												computer.isServiceAccount = true;
												DBService.Update(computer, true);
											}
										}
										// Rows are collected here and persisted together after the
										// loop, so the field changes above reach the database at
										// that point.
										spnAccountInfoList.Add(sPNAccountInfo);

										// isNewObject lets change tracking tell a freshly inserted
										// row from an update of an existing one.
										ChangeTrackPuRule.TriggerChangeTrackForDeltaPersistent(new Dictionary<string, object>(),
											old, detailToPersis, typeof(SPNAccountInfo), Zalmevan.ProductCore.Essentials.PropertyUpdateRules.AuditDataModule.AD, isNewObject);
									}
								}
							}
							catch (Exception ex) {
								// One object's failure is logged and the loop moves on. Rows
								// already added to the list for that object's earlier SPNs are
								// still saved.
								Log.Exception(ex);
							}
						}
						// Only reached once the whole result set has been enumerated.
						DBService.BulkInsertOrUpdate(spnAccountInfoList, true);
						// Records "spnSyncDone" for this domain only after the bulk save has been
						// issued.
						updateSyncCompletedTime(adDomain, "spnSyncDone");
					}
				}
			}
			catch (Exception ex) {
				Log.Exception(ex);
			}
		}
	}
	/// <summary>
	/// Maps SPNAccountInfo to its table, keyed so that one object can own many SPN rows.
	/// </summary>
	public class SPNAccountInfoMap : NHibernate.Mapping.ByCode.Conformist.ClassMapping<SPNAccountInfo>
	{
		/// <summary>
		/// The table name is resolved once from the entity type through the ADDirectoryObject
		/// helper.
		/// </summary>
		public static string tableName = ADDirectoryObject.GetTableName(typeof(SPNAccountInfo));
		public SPNAccountInfoMap() {
			Table(tableName);
			// The composite key mirrors the lookup in UpdateSPNDetails: tenant, object GUID and
			// the full SPN string.
			ComposedId(map => {  
				map.Property(p => p.TenantId);
				map.Property(p => p.ObjectGuid);
				map.Property(p => p.servicePrincipalName);
			});
			// The longer text columns get an explicit length, and unlisted properties keep
			// NHibernate's default column size.
			Property(p => p.OU, mapping => { mapping.Length(4001); });
			Property(p => p.OUParent, mapping => { mapping.Length(4001); });
			Property(p => p.ObjectClass);
			Property(p => p.SchemaClassName);
			Property(p => p.hostName);
			Property(p => p.serviceType);
			Property(p => p.port);
			Property(p => p.spnUseCase);
			Property(p => p.Description, mapping => { mapping.Length(4001); });
			Property(p => p.AdsPath, mapping => { mapping.Length(4001); });
			Property(p => p.SamAccountName, mapping => { mapping.Length(4001); });
			Property(p => p.DistinguishedName, mapping => { mapping.Length(4001); });
			Property(p => p.ObjectCategory);
			Property(p => p.ObjectSid);
			Property(p => p.Cn, mapping => { mapping.Length(4001); });
			Property(p => p.whenChanged);
			Property(p => p.WhenCreated);
			Property(p => p.PrimaryGroupid);
			Property(p => p.PwdLastset);
			Property(p => p.msDS_SupportedEncryptionTypes);
			Property(p => p.AES_128);
			Property(p => p.AES_256);
			Property(p => p.DES_CBC_CRC);
			Property(p => p.DES_CBC_MD5);
			Property(p => p.RC4);
			Property(p => p.primaryGroupName);
		}
	}
}
