/*
 * Defines a fixed set of known license types, and each one registers itself under its GUID string
 * in ItemsByGuid as it is constructed. GetLicenseType resolves a GUID string to one of these
 * shared instances. For an unrecognised GUID it instead builds a copy of Unknown, whose
 * serviceTypeId is derived from the service name through Office365ServiceType.Parse.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Office365.Constants;

public class LicenseType
{
	/// <summary>
	/// Declared before the static instances because static fields initialise in textual order and
	/// each constructor adds to this dictionary. Keys are the GUID strings exactly as written, so
	/// lookup depends on letter case and format.
	/// </summary>
	private static Dictionary<string, LicenseType> ItemsByGuid = new Dictionary<string, LicenseType>();

	public static LicenseType Unknown = new LicenseType("unknown", Guid.Empty.ToString(), 0, Office365ServiceType.Unknown);

	public static LicenseType ExchangeE3 = new LicenseType("exchange3", "efb87545-963c-4e0d-99df-69c6916d9eb0", 1, Office365ServiceType.Exchange);

	public static LicenseType ExchangeE2 = new LicenseType("exchange2", "19ec0d23-8335-4cbd-94ac-6050e30712fa", 2, Office365ServiceType.Exchange);

	public static LicenseType ExchangeE1 = new LicenseType("exchange1", "4b9405b0-7788-4568-add1-99614e613b69", 3, Office365ServiceType.Exchange);

	public static LicenseType SharePointEnterprise = new LicenseType("SharePointE", "5dbe027f-2339-4123-9542-606e4d348a72", 1, Office365ServiceType.SharePoint);

	public static LicenseType SharePointWebApps = new LicenseType("SharePointWA", "e95bec33-7c88-4a70-8e19-b10bd9d0c014", 2, Office365ServiceType.SharePoint);

	public static LicenseType Lync = new LicenseType("MicrosoftCommunicationsOnline", "0feaeb32-d00e-4d66-bd5a-43b5b83db82c", 1, Office365ServiceType.Lync);

	public static LicenseType MicrosoftOffice = new LicenseType("MicrosoftOffice", "43de0ff5-c92c-492b-9116-175376d08c38", 1, Office365ServiceType.Office);

	public static LicenseType RightsManagementServiceOnline = new LicenseType("RMSOnline", "bea4c11e-220a-4e6d-8eb8-8ea15d019f90", 1, Office365ServiceType.RMS);

	public static LicenseType Sway = new LicenseType("Sway", "a23b959c-7ce8-4e57-9140-b90eb88a9e97", 1, Office365ServiceType.Sway);

	public string serviceName;

	public Guid serviceId;

	public long licenseTypeId;

	public int serviceTypeId;

	public int index;

	/// <summary>
	/// When the GUID is unknown, a null serviceName throws inside Parse as soon as Parse lowercases
	/// it.
	/// </summary>
	public static LicenseType GetLicenseType(string licenseGuid, string serviceName)
	{
		if (ItemsByGuid.ContainsKey(licenseGuid))
		{
			return ItemsByGuid[licenseGuid];
		}
		// Unknown itself is not assigned to; the serviceTypeId is set on the result of DeepCopy.
		LicenseType licenseType = Unknown.DeepCopy();
		licenseType.serviceTypeId = Office365ServiceType.Parse(serviceName).serviceTypeId;
		return licenseType;
	}

	public LicenseType(string serviceName, string serviceId, int serviceIndex, Office365ServiceType serviceType)
	{
		this.serviceName = serviceName;
		this.serviceId = new Guid(serviceId);
		index = serviceIndex;
		// Each index gives one bit: ExchangeE1, with index 3, gets 1 << 3 = 8. Indexes restart at
		// 1 within each service type, so ExchangeE3 and SharePointEnterprise both get 2. The bit
		// is therefore distinct only inside one service type.
		licenseTypeId = 1 << serviceIndex;
		serviceTypeId = serviceType.serviceTypeId;
		// A repeated GUID string makes Add throw while the static fields are being initialised.
		ItemsByGuid.Add(serviceId, this);
	}

	/// <summary>
	/// Registers nothing and leaves every field at its default value.
	/// </summary>
	public LicenseType()
	{
	}
}
