/*
 * Runs a named value generator, such as a password generator, on a settings dictionary. The static
 * constructor fills the name table before any member runs, and it registers only
 * "PasswordGenerate". PrepareByGlobalId reads the generator name from the attribute definition
 * found by ManagementObjectManager.GetInfo and passes it to GenerateValue. A failure at either
 * step is logged and gives null.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Utils;
using Npgsql;
using NpgsqlTypes;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Configuration
{
    public class GeneratorFunctions
    {
        /// <summary>
        /// Keys are exact generator names. Lookups use the default string comparer, so they are
        /// case-sensitive.
        /// </summary>
        private static Dictionary<string, Func<Dictionary<string, object>, object>> generatorFunctions;

        static GeneratorFunctions()
        {
            generatorFunctions = new Dictionary<string, Func<Dictionary<string, object>, object>>();
            RegisterGeneratorFunction("PasswordGenerate", PasswordGenerate);
        }
        public static object PrepareByGlobalId(string globalId, Dictionary<string, object> settings)
        {
            try
            {
                // GetInfo returns null for an unknown global id, so reading the generator name
                // throws and the catch returns null.
                var info = ManagementObjectManager.GetInfo(globalId);
                return GenerateValue(info.managementRuntimeGenerator, settings);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }
        public static object GenerateValue(string functionName, Dictionary<string, object> settings)
        {
            // An unknown name is logged as an error and gives null, which is the same result as a
            // generator that throws.
            if (generatorFunctions.ContainsKey(functionName))
            {
                try
                {
                    return generatorFunctions[functionName](settings);

                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
            else
            {
                Log.Error("Given generator function does not exist", functionName);
            }
            return null;
        }
        private static void RegisterGeneratorFunction(string functionName, Func<Dictionary<string, object>, object> validatorFunction)
        {
            // The first registration wins. A repeated name is only logged at info level.
            if (!generatorFunctions.ContainsKey(functionName))
            {
                generatorFunctions.Add(functionName, validatorFunction);
            }
            else
            {
                Log.Info("A generator function with name {0} already registered".FormatWith(functionName));
            }
        }
        public static object PasswordGenerate(Dictionary<string, object> settings) {
            return DeveloperUtil.RandomPasswordGenerator.GeneratePassword(settings);
        }
    }
}
