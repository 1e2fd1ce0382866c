/*
 * Keeps a process-wide list of environment modes, replaced wholesale by
 * RegisterEnvironmentConstants, and answers mode queries against it. The build-mode and
 * settings-file properties are all derived from those membership checks. Before registration the
 * list is empty, so IsDebugBuild is false.
 */
namespace Zalmevan.Common.Utils;


public class EnvironmentConstants
{
	private const string SessionKey = "AspNetCore_SessionId";
	public static string GetSessionKey() => SessionKey;

	private static List<Zalmevan.Common.Constants.EnvironmentMode> environmentConstants = new List<Zalmevan.Common.Constants.EnvironmentMode>();

	/// <summary>
	/// Stores the caller's list reference, so later changes the caller makes to that list show up
	/// in every query.
	/// </summary>
	public static void RegisterEnvironmentConstants(List<Zalmevan.Common.Constants.EnvironmentMode> environmentModes) => environmentConstants = environmentModes;

	public static bool Has(Zalmevan.Common.Constants.EnvironmentMode environmentMode) => environmentConstants.Contains(environmentMode);

	public static bool IsDebugBuild
	{
		get
		{
			return environmentConstants.Contains(Zalmevan.Common.Constants.EnvironmentMode.Development);
		}
	}
	public static bool IsProductionBuild
	{
		get
		{
			return environmentConstants.Contains(Zalmevan.Common.Constants.EnvironmentMode.Production);
		}
	}
	public static string CurrentBuildMode
	{
		// Anything other than Development reports "Production", even when Production was never
		// registered.
		get { return IsDebugBuild ? "Development" : "Production"; }
	}
	
	public static bool IsWindowsKestrelBuild
	{
		get
		{
			return environmentConstants.Contains(Zalmevan.Common.Constants.EnvironmentMode.Windows_Kestrel);
		}
	}
	public static string GetSettingsFileName
	{
		get { return IsDebugBuild ? "appsettings.Development.json" : "appsettings.json"; }
	}

	public static string GetSettingsFilePath
	{
		// Windows_Kestrel also selects the Development file here, while GetSettingsFileName checks
		// only Development, so the two can name different files.
		get { return IsDebugBuild || IsWindowsKestrelBuild ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.Development.json") : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json"); }
	}
}
