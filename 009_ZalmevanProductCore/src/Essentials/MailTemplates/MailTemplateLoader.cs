/*
 * Loads mail template fragments from a folder into one shared static dictionary and builds mail
 * text from them by plain placeholder replacement. Initialize must run first, because
 * CreateTemplate and GetGreetingsTemplate index AllTemplates directly and throw
 * KeyNotFoundException when 'Header' or 'TextColumn' is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZalmeVan.Essentials.Core;
using Zalmevan.ProductCore.AppEnvironment;

namespace Zalmevan.ProductCore.Essentials.MailTemplates
{
    public class MailTemplateLoader
    {
        public static Dictionary<string, string> AllTemplates = new Dictionary<string, string>();

        public static string CreateTemplate(string bodyTemplate)
        {
            return AllTemplates["Header"].Replace("{content}", bodyTemplate);
        }

        public static string GetGreetingsTemplate()
        {
            return AllTemplates["TextColumn"].Replace("{content}", "Hello {greetingsName},");
        }

        public static void Initialize(string path)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(path);

            foreach (FileInfo file in directoryInfo.EnumerateFiles())
            {
                // The key is the file name up to its first dot, so 'Header.html' becomes 'Header';
                // a later file with the same stem overwrites an earlier one.
                AllTemplates[file.Name.Substring(0, file.Name.IndexOf("."))] = File.ReadAllText(file.FullName);
            }
        }

        public static string ReplaceContents(string templateContent, Dictionary<string, string> contents)
        {
            // Entries are applied in dictionary order, so a value that itself contains '{key}'
            // text can be replaced again by a later entry.
            foreach (var content in contents)
            {
                templateContent = templateContent.Replace("{"+content.Key+"}", content.Value);
            }

            return ProductConfig.ReplaceProductName(templateContent);
        }

        public static string Get(string fileName)
        {
            if (AllTemplates.ContainsKey(fileName))
                return ProductConfig.ReplaceProductName(AllTemplates[fileName]);
            return "";
        }

    }
}
