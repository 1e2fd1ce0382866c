/*
 * Classifies Office 365 service plan names into a fixed list of service types, and turns those
 * types into lookup tables and bit-mask selections. The static constructor creates every instance,
 * and each instance constructor registers itself in AllServiceTypes, ItemsByValue and
 * ItemsByIndex. Parse walks AllServiceTypes in construction order and returns the first type whose
 * regular expression matches the lowercased name, so that order decides any overlap, and Unknown
 * is the fallback. GetPSLicenseDisplayName, GetEnumsWithIndex and GetEnum build display text and
 * name/value tables from the same registry. GetServiceTypes picks the types whose bit is set in a
 * mask.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;

namespace Zalmevan.Office365.Constants;

public class Office365ServiceType
{
	public static Office365ServiceType Unknown;

	public static Office365ServiceType Exchange;

	public static Office365ServiceType SharePoint;

	public static Office365ServiceType Lync;

	public static Office365ServiceType RMS;

	public static Office365ServiceType Office;

	public static Office365ServiceType CRM;

	public static Office365ServiceType OneDrive;

	public static Office365ServiceType Yammer;

	public static Office365ServiceType Sway;

	public static Office365ServiceType PowerBi;

	public static Office365ServiceType MultiFactor;

	public static Office365ServiceType AadPremium;

	public static Office365ServiceType SCO;

	public static Office365ServiceType Project;

	public static Office365ServiceType NetBreeze;

	public static Office365ServiceType DynamicsMarketing;

	public static Office365ServiceType Adallom;

	public static Office365ServiceType Team;

	public static Office365ServiceType PowerApps;

	public static Office365ServiceType OfficePro;

	public static Office365ServiceType Flow;

	public static Office365ServiceType Intune;

	public static Office365ServiceType Forms;

	public static Office365ServiceType ATP;

	public static Office365ServiceType PowerBiPro;

	public static Office365ServiceType Equivio;

	public static Office365ServiceType Lockbox;

	public static Office365ServiceType ExchangeAnalytics;

	public static Office365ServiceType PstnConf;

	public static Office365ServiceType ExchangeArchive;

	public static Office365ServiceType VisioPro;

	public static Office365ServiceType ProjectPro;

	public static Office365ServiceType CloudPBX;

	public static Office365ServiceType PstnInternational;

	public static Office365ServiceType ToDo;

	public static Office365ServiceType Deskless;

	public static Office365ServiceType Stream;

	public static Office365ServiceType ThreatIntelligence;

	public static Office365ServiceType OfficeWebApps;

	public static Office365ServiceType AdvancedThreatAnalytics;

	public static Office365ServiceType InformationProtection;

	public static Office365ServiceType Whiteboard;

	public static Office365ServiceType AadPremiumP2;

	public static Office365ServiceType Planner;

	public static Office365ServiceType Bookings;

	/// <summary>
	/// Kept in construction order, and Parse relies on that order.
	/// </summary>
	public static List<Office365ServiceType> AllServiceTypes;

	/// <summary>
	/// Keyed by serviceTypeId, which the constructor sets equal to index, so it holds the same
	/// pairs as ItemsByIndex.
	/// </summary>
	public static Dictionary<int, Office365ServiceType> ItemsByValue;

	public static Dictionary<int, Office365ServiceType> ItemsByIndex;

	public string propName;

	public string service;

	public int index;

	public int serviceTypeId;

	/// <summary>
	/// Built from the lowercased match string, so matching it against a lowercased name ignores
	/// letter case.
	/// </summary>
	public Regex matchRegex;

	static Office365ServiceType()
	{
		// The three registries must exist before any instance is created, because each constructor
		// adds to them.
		AllServiceTypes = new List<Office365ServiceType>();
		ItemsByValue = new Dictionary<int, Office365ServiceType>();
		ItemsByIndex = new Dictionary<int, Office365ServiceType>();
		// CloudPBX is registered before Lync, so a name beginning with mcoev matches CloudPBX's
		// pattern rather than Lync's ^mco.
		CloudPBX = new Office365ServiceType("CloudPBX", "Cloud PBX", "MCOEV", 33);
		Lync = new Office365ServiceType("Lync", "Skype", "^(mco|voice|microsoftcommunicationsonline)", 3);
		RMS = new Office365ServiceType("RMS", "Azure Rights Mgmt", "^rms", 4);
		// OfficePro is registered long before Office, so names containing officesubscription go to
		// OfficePro. Other names containing office fall through to Office near the end.
		OfficePro = new Office365ServiceType("OfficePro", "Office Pro+", "officesubscription", 20);
		CRM = new Office365ServiceType("CRM", "CRM", "^crm", 6);
		OneDrive = new Office365ServiceType("OneDrive", "One Drive", "onedrive", 7);
		Yammer = new Office365ServiceType("Yammer", "Yammer", "^yammer", 8);
		Sway = new Office365ServiceType("Sway", "Sway", "sway", 9);
		MultiFactor = new Office365ServiceType("MultiFactor", "Multi Factor Service", "multifactorservice|mfa", 11);
		// P2 comes before AadPremium because a name such as aad_premium_p2 also contains
		// aad_premium and would otherwise be classed as P1.
		AadPremiumP2 = new Office365ServiceType("AadPremiumP2", "Azure AD Premium P2", "AAD_PREMIUM_P2", 43);
		AadPremium = new Office365ServiceType("AadPremium", "AAD Premium Service P1", "aadpremiumservice|AAD_PREMIUM", 12);
		SCO = new Office365ServiceType("SCO", "Microsoft Intune", "sco", 13);
		Project = new Office365ServiceType("Project", "Project", "^(projectworkmanagement|PROJECT_O365_)", 14);
		NetBreeze = new Office365ServiceType("NetBreeze", "NetBreeze", "^netbreeze", 15);
		DynamicsMarketing = new Office365ServiceType("DynamicsMarketing", "Dynamics Marketing", "^dynamicsmarketing", 16);
		Adallom = new Office365ServiceType("Adallom", "Cloud App Security", "adallom", 17);
		Team = new Office365ServiceType("Team", "Teams", "teams", 18);
		PowerApps = new Office365ServiceType("PowerApps", "Power Apps", "powerapps", 19);
		Flow = new Office365ServiceType("Flow", "Flow", "^(flow|processsimple)", 21);
		Intune = new Office365ServiceType("Intune", "Mobile Device Mgmt", "intune", 22);
		Forms = new Office365ServiceType("Forms", "Forms", "forms", 23);
		ATP = new Office365ServiceType("ATP", "ATP", "atp", 24);
		// Registered before PowerBi, whose pattern is tried near the end, so a name containing
		// powerbi or bi_azure_p2 resolves here.
		PowerBiPro = new Office365ServiceType("PowerBiPro", "Power BI Pro", "powerbi|bi_azure_p2", 25);
		Equivio = new Office365ServiceType("Equivio", "My Analytics", "equivio", 26);
		Lockbox = new Office365ServiceType("Lockbox", "Lockbox", "lockbox", 27);
		// These exchange-specific patterns come ahead of the broad ^exchange registered near the
		// end. For example, exchange_s_archive resolves to ExchangeArchive rather than Exchange.
		ExchangeAnalytics = new Office365ServiceType("ExchangeAnalytics", "Exch Analytics", "exchange_analytics", 28);
		PstnConf = new Office365ServiceType("PstnConf", "PSTN Conf", "mcomeetadv", 29);
		ExchangeArchive = new Office365ServiceType("ExchangeArchive", "Exch Archive", "EXCHANGE_S_ARCHIVE", 30);
		VisioPro = new Office365ServiceType("VisioPro", "Visio Pro", "VISIOCLIENT", 31);
		// Project, registered earlier, takes names starting with projectworkmanagement or
		// project_o365_. ProjectPro catches any other name that starts with project.
		ProjectPro = new Office365ServiceType("ProjectPro", "Project Pro", "^project", 32);
		PstnInternational = new Office365ServiceType("PstnInternational", "PSTN International", "MCOPSTN2", 34);
		ToDo = new Office365ServiceType("ToDo", "To-Do", "todo|to-do", 35);
		Deskless = new Office365ServiceType("Deskless", "Deskless", "deskless", 36);
		Stream = new Office365ServiceType("Stream", "Stream", "stream", 37);
		ThreatIntelligence = new Office365ServiceType("ThreatIntelligence", "Threat Intelligence", "THREAT_INTELLIGENCE", 38);
		// A name containing sharepointwac must match here before it reaches SharePoint's ^share,
		// which is registered later.
		OfficeWebApps = new Office365ServiceType("OfficeWebApps", "Office Web Apps", "SHAREPOINTWAC", 39);
		AdvancedThreatAnalytics = new Office365ServiceType("AdvancedThreatAnalytics", "Advanced Threat Analytics", "AzureAdvancedThreatAnalytics", 40);
		InformationProtection = new Office365ServiceType("InformationProtection", "Information Protection", "^MIP", 41);
		Whiteboard = new Office365ServiceType("Whiteboard", "Whiteboard", "whiteboard", 42);
		Planner = new Office365ServiceType("Planner", "Planner", "planner", 44);
		Bookings = new Office365ServiceType("Bookings", "MS Bookings", "bookings", 45);
		// The broadest patterns are registered last, so the more specific patterns above are tried
		// first.
		Exchange = new Office365ServiceType("Exchange", "Exchange", "^exchange", 1);
		SharePoint = new Office365ServiceType("SharePoint", "SharePoint", "^share", 2);
		Office = new Office365ServiceType("Office", "Office", "office", 5);
		PowerBi = new Office365ServiceType("PowerBi", "Power BI", "azureanalysis|bi_azure_p0", 10);
		// Unknown's empty pattern matches every string, so it is registered last. Parse skips it
		// by id and returns it only when no other type matched.
		Unknown = new Office365ServiceType("Unknown", "Unclassified", "", 0);
	}

	/// <summary>
	/// Returns a shared registered instance. Patterns without a leading ^ match anywhere in the
	/// name, while ^ patterns need the prefix. A null serviceName throws on ToLower.
	/// </summary>
	public static Office365ServiceType Parse(string serviceName)
	{
		foreach (Office365ServiceType allServiceType in AllServiceTypes)
		{
			if (allServiceType.serviceTypeId != Unknown.serviceTypeId && allServiceType.matchRegex.IsMatch(serviceName.ToLower()))
			{
				return allServiceType;
			}
		}
		return Unknown;
	}

	public static string GetPSLicenseDisplayName(string serviceName)
	{
		string text = Parse(serviceName).service;
		// Unclassified is Unknown's service text, so this branch runs only for names Parse could
		// not classify. The raw name is then lowercased and reshaped by the string helpers into
		// display text.
		if (text.Equals("Unclassified"))
		{
			text = StringUtil.UnderscoreToCamelCase(serviceName.ToLower()).CamelCaseToSpaceSeparated().FirstCharToUpper();
		}
		return text;
	}

	/// <summary>
	/// Maps each index to a small dictionary of name and value. Because index equals serviceTypeId,
	/// every outer key equals its inner value.
	/// </summary>
	public static object GetEnumsWithIndex()
	{
		Dictionary<int, object> dictionary = new Dictionary<int, object>();
		foreach (KeyValuePair<int, Office365ServiceType> itemsByValue in ItemsByValue)
		{
			Dictionary<string, object> dictionary2 = new Dictionary<string, object>();
			dictionary2["name"] = itemsByValue.Value.service;
			dictionary2["value"] = itemsByValue.Value.serviceTypeId;
			dictionary[itemsByValue.Value.index] = dictionary2;
		}
		return dictionary;
	}

	/// <summary>
	/// Maps each display name to its serviceTypeId. If two types share a display name, the
	/// ContainsKey guard keeps the first id instead of letting Add throw.
	/// </summary>
	public static Dictionary<string, object> GetEnum()
	{
		Dictionary<string, object> dictionary = new Dictionary<string, object>();
		foreach (KeyValuePair<int, Office365ServiceType> itemsByValue in ItemsByValue)
		{
			if (!dictionary.ContainsKey(itemsByValue.Value.service))
			{
				dictionary.Add(itemsByValue.Value.service, itemsByValue.Value.serviceTypeId);
			}
		}
		return dictionary;
	}

	/// <summary>
	/// Returns, in AllServiceTypes order, each type whose bit is set in serviceTypeIdMask.
	/// </summary>
	public static List<Office365ServiceType> GetServiceTypes(BitArray serviceTypeIdMask)
	{
		List<Office365ServiceType> list = new List<Office365ServiceType>();
		// bitArray is never written after it is created, and serves as the baseline that each
		// masked result is compared with.
		BitArray bitArray = new BitArrayDynamic<LicenseHoldingType>();
		BitArray bitArray2 = new BitArrayDynamic<LicenseHoldingType>();
		foreach (Office365ServiceType allServiceType in AllServiceTypes)
		{
			// Bits are counted from the end. With a Length of 64, Exchange (id 1) sets position 62
			// and Unknown (id 0) sets position 63.
			bitArray2.Set(bitArray2.Length - allServiceType.serviceTypeId - 1, value: true);
			// BitArray.And changes bitArray2 in place and throws if the mask has a different
			// length. A result that differs from the baseline means the mask carries this type's
			// bit.
			if (!bitArray2.And(serviceTypeIdMask).CheckBitArrayEquality(bitArray))
			{
				list.Add(allServiceType);
			}
			// Clears whatever And left behind, so the next type starts from an empty array.
			bitArray2.SetAll(value: false);
		}
		return list;
	}

	public Office365ServiceType(string propName, string service, string matchString, int index)
	{
		this.propName = propName;
		this.service = service;
		serviceTypeId = index;
		matchRegex = new Regex(matchString.ToLower());
		this.index = index;
		// A repeated index makes Add throw, which inside the static constructor makes type
		// initialisation fail.
		ItemsByValue.Add(serviceTypeId, this);
		ItemsByIndex.Add(index, this);
		AllServiceTypes.Add(this);
	}

	/// <summary>
	/// Registers nothing, so an instance made this way is absent from every lookup and has a null
	/// matchRegex.
	/// </summary>
	public Office365ServiceType()
	{
	}
}
