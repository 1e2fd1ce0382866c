/*
 * Reflection and runtime-configuration helpers: trimming an assembly's full name, finding a class
 * by name, collecting base-class names, and adjusting the process's allowed TLS protocols while
 * writing registry values.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Common.Utils;

public static class DotNetUtil
{
	/// <summary>
	/// Gets an Assembly name in full syntax
	/// </summary>
	public static string GetAssemblyName(Assembly assembly)
	{
		return ParseUtil.SubstringBeforeMatchingFirstCharacter(assembly.FullName, ',');
	}

	/// <summary>
	/// Changes the process-wide ServicePointManager.SecurityProtocol, then writes
	/// SchUseStrongCrypto = 1 under both the plain and the WOW6432Node .NET Framework keys in HKLM.
	/// The protocol changes stay in effect whatever the registry writes return.
	/// </summary>
	public static bool UseStrongCrypto()
	{
		Log.Enabled("Runtime: " + FileVersionInfo.GetVersionInfo(typeof(int).Assembly.Location).ProductVersion);
		Log.Enabled("Enabled protocols:   " + ServicePointManager.SecurityProtocol);

		//check whether the platform supports tls1.2
		var tls12Included = false;
		// tls12Included becomes true when any member of the enum has a hash code equal to 3072.
		foreach (SecurityProtocolType flag in Enum.GetValues(typeof(SecurityProtocolType)))
		{
			Log.Info(flag.GetHashCode().ToString());
			if (flag.GetHashCode() == 3072)
			{
				tls12Included = true;
			}
		}

		Log.Enabled("Is Tls12 enabled: " + ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Tls12));

		//now apply tls12
		if (!ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Tls12))
		{
			if (tls12Included)
			{
				Log.Enabled("Platform supports Tls12, but it is not enabled. Enabling it now.");
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
			}
			else
			{
				Log.Enabled("Platform does not supports Tls12.");
			}
		}

		//disable  support for ssl3
		if (ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Ssl3))
		{
			Log.Enabled("Ssl3SSL3 is enabled. Disabling it now.");
			ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Ssl3;
		}

		Log.Enabled("Enabled protocols:   " + ServicePointManager.SecurityProtocol);

		var updatedTls12Value = false;
		try
		{
			updatedTls12Value = RegistryUtil.SetRegPropValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\.NETFramework\v4.0.30319", "SchUseStrongCrypto", 1, RegistryValueKind.DWord);
			// &= keeps the result false if the first write failed, even when this second write
			// succeeds; the second write runs either way.
			updatedTls12Value &= RegistryUtil.SetRegPropValue(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\.NETFramework\v4.0.30319", "SchUseStrongCrypto", 1, RegistryValueKind.DWord);
		}
		catch (Exception e)
		{
			Log.Exception(e);
			updatedTls12Value = false;
		}

		return updatedTls12Value;
	}
	/// <summary>
	/// Load a match type from an assembly.
	/// </summary>
	/// <param name="assembly"></param>
	/// <param name="TypeName"></param>
	/// <param name="fullTypeName"></param>
	/// <returns></returns>
	public static Type LoadType(Assembly assembly, string TypeName, string fullTypeName = null, bool printLog = true)
	{
		// When given, fullTypeName takes precedence: the first class with that full name is
		// returned, or null without a log. Otherwise the simple name must match exactly one class,
		// so two same-named classes in different namespaces give null.
		if (fullTypeName != null)
		{
			var classType = assembly.GetTypes().FirstOrDefault(t => t.IsClass && t.FullName == fullTypeName);
			return classType;
		}
		var classList = assembly.GetTypes().Where(t => t.IsClass && t.Name == TypeName).ToList();
		if (classList.Count == 1)
		{
			return classList[0];
		}
		if (printLog)
			Log.Error($"Unable to load type {TypeName} in assembly {assembly.FullName}: Match:{classList.Count}");
		return null;
	}

	/// <summary>
	/// Get the type name of all the parents in an inheritance chain.
	/// It will repeatedly get the parent till the root class 'Object'
	/// </summary>
	/// <param name="classType"></param>
	public static void GetParentClassNames(this Type classType, List<string> typeName, bool removeObjectClass = true)
	{
		// Appends base-class full names from the nearest base outward by recursing until BaseType
		// is null, then removes System.Object's name when removeObjectClass is set.
		var baseType = classType.BaseType;
		if (baseType != null && baseType.IsClass)
		{
			typeName.Add(baseType.FullName);
			GetParentClassNames(baseType, typeName);
		}

		if (removeObjectClass) typeName.Remove(typeof(object).FullName);
	}
}
