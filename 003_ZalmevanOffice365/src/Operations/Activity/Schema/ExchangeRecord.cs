/*
 * Declares plain data holders for Exchange folders and items; they have public fields and no
 * behaviour.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

using HtmlAgilityPack;
using NHibernate.AdoNet;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

using NPOI.SS.Util;
using NPOI.XSSF.Streaming;
using NPOI.XSSF.UserModel;

using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class ExchFolder
    {
        public string Id;
        public string Path;
        public string MemberRights;
        public string MemberSid;
        public string MemberUpn;
        public string Name;
    }

    /// <summary>
    /// An item links to its folder through ParentFolder, which stays null until it is set; IsRecord
    /// and SizeInBytes default to false and 0.
    /// </summary>
    public class ExchItem
    {
        public string Id;
        public string Subject;
        public string InternetMessageId;
        public ExchFolder ParentFolder;
        public string Attachments;
        public bool IsRecord;
        public long SizeInBytes;
    }
}
