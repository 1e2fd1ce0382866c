/*
 * Models a SharePoint file upload. SPOFileUploadSessionData holds the session name, expiry and
 * upload URL, and SPOFileUploadStatusInfo holds the uploaded item's state with its creators, file
 * system times and the ranges still expected. ItemGuid is computed from CTag by GetGuidFromTag,
 * which SiteItem also uses. Its setter discards assigned values, so a JSON ItemGuid has no effect
 * on deserialization.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

using Zalmevan.Common.Utils;
namespace Zalmevan.Office365.Mgmt.ManagementObjects
{
    public class SPOFileUploadSessionData
    {
        public string Name { get; set; }
        public DateTime ExpirationDateTime { get; set; }
        public string UploadUrl { get; set; }
    }

    public class SPOFileUploadStatusInfo
    {
        public DateTime ExpirationDateTime { get; set; }
        public List<string> NextExpectedRanges { get; set; }     
        public Accounts CreatedBy { get; set; }
        public string Name { get; set; }
        public string CTag { get; set; }
        public string ETag { get; set; }
        public string CreatedDateTime { get; set; }
        public Accounts LastModifiedBy { get; set; }
        public DateTime LastModifiedDateTime { get; set; }
        public string Id { get; set; }
        public Guid ItemGuid { get { return GetGuidFromTag(CTag); } set { } }
        public FileSystemInfo FileSystemInfo { get; set; }
        public string WebUrl { get; set; }
        public string WebLocation { get; set; }
        public long Size { get; set; }
        /// <summary>
        /// Extracts the first brace-enclosed GUID from a tag and returns Guid.Empty for null input,
        /// missing braces or text that does not parse; parse failures are logged, not thrown.
        /// </summary>
        public static Guid GetGuidFromTag(string input)
        {
            try
            {
                if (input != null)
                {
                    int start = input.IndexOf('{');
                    // The closing brace is searched from start, so the one found never precedes
                    // the opening brace.
                    int end = input.IndexOf('}', start);

                    if (start != -1 && end != -1)
                    {
                        // A length of end - start + 1 keeps both braces, which Guid.Parse accepts;
                        // for "{11111111-2222-3333-4444-555555555555},1" start is 0, end is 37,
                        // and the 38-character substring parses to that GUID.
                        return Guid.Parse(input.Substring(start, end - start + 1));
                    }
                }                
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
            }

            return Guid.Empty;
        }
    }

    public class Accounts
    {
        public Account Application { get; set; }
        public Account User { get; set; }
    }

    public class Account
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
    }
    public class FileSystemInfo
    {
        public DateTime CreatedDateTime { get; set; }
        public DateTime LastModifiedDateTime { get; set; }
    }
}
