// Stands in for Microsoft.SharePoint.Client (SharePoint Online CSOM lists, items, fields, folders and files), which is
// not served. Only the members the callers use; the content is kept in memory (and across a restart: FarmState.cs),
// and a file added is recorded in the stand-in program's Graph drives too (SharePointOnlineFarm.RecordInGraph), as the
// service keeps one store behind both.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    public enum ListTemplateType { InvalidType = -1, NoListTemplate = 0, GenericList = 100, DocumentLibrary = 101, Survey = 102, Links = 103, Announcements = 104, Contacts = 105, Events = 106, Tasks = 107, PictureLibrary = 109 }

    public enum BaseType { UnspecifiedBaseType = -1, GenericList = 0, DocumentLibrary = 1, Unused = 2, DiscussionBoard = 3, Survey = 4, Issue = 5 }

    public enum FieldType { Invalid = 0, Integer = 1, Text = 2, Note = 3, DateTime = 4, Counter = 5, Choice = 6, Lookup = 7, Boolean = 8, Number = 9, Currency = 10, URL = 11, Guid = 14, User = 20 }

    [Flags]
    public enum AddFieldOptions { DefaultValue = 0, AddToDefaultContentType = 1, AddToNoContentType = 2, AddToAllContentTypes = 4, AddFieldInternalNameHint = 8, AddFieldToDefaultView = 16, AddFieldCheckDisplayName = 32 }

    public enum DraftVisibilityType { Reader, Author, Approver }

    public enum BrowserFileHandling { Permissive, Strict }

    public enum ListExperience { Auto, NewExperience, ClassicExperience }

    public enum MoveOperations { None = 0, Overwrite = 1, AllowBrokenThickets = 2, BypassApprovePermission = 4, RetainEditorAndModifiedOnMove = 8, BypassSharedLock = 16 }

    public class ListCreationInformation
    {
        public string Description { get; set; }
        public int TemplateType { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
    }

    public class ListCollection : ClientObjectCollection<List>
    {
        internal Web ParentWeb { get; set; }

        public List Add(ListCreationInformation parameters)
        {
            if (Items.Any(l => string.Equals(l.Title, parameters.Title, StringComparison.OrdinalIgnoreCase)))
            {
                // Refused when the query is sent, as the server refuses it.
                var refused = new ServerException($"A list, survey, discussion board, or document library with the specified title already exists in this Web site.  Please choose another title.", -2130575342);
                if (Context == null)
                    throw refused;
                Context.Enqueue(() => throw refused);
                return new List { ParentWeb = ParentWeb, Title = parameters.Title, Context = Context };
            }
            var template = parameters.TemplateType == 0 ? (int)ListTemplateType.GenericList : parameters.TemplateType;
            var list = new List
            {
                ParentWeb = ParentWeb,
                Title = parameters.Title,
                Description = parameters.Description,
                BaseTemplate = template,
                BaseType = template == (int)ListTemplateType.DocumentLibrary || template == (int)ListTemplateType.PictureLibrary ? BaseType.DocumentLibrary : BaseType.GenericList,
            };
            list.RootFolder.Name = (parameters.Url ?? parameters.Title).Trim('/');
            list.RootFolder.ServerRelativeUrl = ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/" + list.RootFolder.Name;
            list.RootFolder.ParentList = list;
            // Every list has its Title column.
            list.Fields.AddFieldAsXml("<Field Type=\"Text\" DisplayName=\"Title\" Name=\"Title\" />", true, AddFieldOptions.DefaultValue);
            return AddItem(list);
        }

        /// <summary>A list the web lacks is refused when a query loads or changes it, as the server refuses it.</summary>
        public List GetByTitle(string title)
        {
            var list = Bind(Items.FirstOrDefault(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase)));
            if (list != null)
                return list;
            list = Lacking(new List { ParentWeb = ParentWeb, Title = title }, new ServerException($"List '{title}' does not exist at site with URL '{ParentWeb?.Url}'.", -2130575322));
            list.RootFolder.Missing = list.Missing;
            return list;
        }

        /// <summary>The "Site Assets" library of the web, created the first time.</summary>
        public List EnsureSiteAssetsLibrary() =>
            Bind(Items.FirstOrDefault(l => l.IsSiteAssetsLibrary)) ?? AddItem(Add(new ListCreationInformation { Title = "Site Assets", Url = "SiteAssets", TemplateType = (int)ListTemplateType.DocumentLibrary }).MarkSiteAssets());

        public List GetById(Guid id) => Bind(Items.FirstOrDefault(l => l.Id == id))
            ?? throw new ServerException($"List does not exist at site with URL '{ParentWeb?.Url}'.", -2130575322);
    }

    public class List : SecurableObject
    {
        public List()
        {
            RootFolder = new Folder { ParentList = this };
            Fields = new FieldCollection { ParentList = this };
            Created = DateTime.UtcNow;
        }

        internal readonly List<ListItem> items = new List<ListItem>();

        public Web ParentWeb { get; internal set; }
        public Guid Id { get; } = Guid.NewGuid();
        public string Title { get; set; }
        public string Description { get; set; }
        public Folder RootFolder { get; }
        public FieldCollection Fields { get; }
        public int BaseTemplate { get; set; }
        public BaseType BaseType { get; set; }
        public DateTime Created { get; set; }
        public int ItemCount => items.Count + RootFolder.CountFiles();
        public DateTime LastItemDeletedDate { get; set; }
        public DateTime LastItemModifiedDate { get; set; }
        public DateTime LastItemUserModifiedDate { get; set; }
        public string ParentWebUrl => ParentWeb?.ServerRelativeUrl;
        public Guid WebId => ParentWeb?.Id ?? Guid.Empty;
        public bool AllowContentTypes { get; set; }
        public bool AllowDeletion { get; set; } = true;
        public BrowserFileHandling BrowserFileHandling { get; set; }
        public bool ContentTypesEnabled { get; set; }
        public bool CrawlNonDefaultViews { get; set; }
        public Guid DefaultContentApprovalWorkflowId { get; set; }
        public string DefaultDisplayFormUrl { get; set; }
        public string DefaultEditFormUrl { get; set; }
        public bool DefaultItemOpenUseListSetting { get; set; }
        public string DefaultNewFormUrl { get; set; }
        public string DefaultViewUrl { get; set; }
        public string DescriptionResource { get; set; }
        public string Direction { get; set; } = "none";
        public bool DisableGridEditing { get; set; }
        public string DocumentTemplateUrl { get; set; }
        public DraftVisibilityType DraftVersionVisibility { get; set; }
        public bool EnableAssignToEmail { get; set; }
        public bool EnableAttachments { get; set; }
        public bool EnableFolderCreation { get; set; } = true;
        public bool EnableMinorVersions { get; set; }
        public bool EnableModeration { get; set; }
        public bool EnableVersioning { get; set; }
        public bool EnforceDataValidation { get; set; }
        public string EntityTypeName => (Title ?? "").Replace(" ", "_x0020_") + (BaseType == BaseType.DocumentLibrary ? "" : "List");
        public bool ExcludeFromOfflineClient { get; set; }
        public bool ExemptFromBlockDownloadOfNonViewableFiles { get; set; }
        public bool FileSavePostProcessingEnabled { get; set; }
        public bool ForceCheckout { get; set; }
        public bool HasExternalDataSource { get; set; }
        public bool Hidden { get; set; }
        public string ImageUrl { get; set; }
        public bool IrmEnabled { get; set; }
        public bool IrmExpire { get; set; }
        public bool IrmReject { get; set; }
        public bool IsApplicationList { get; set; }
        public bool IsCatalog { get; set; }
        public bool IsPrivate { get; set; }
        public bool IsSiteAssetsLibrary { get; set; }
        public bool IsSystemList { get; set; }
        public ListExperience ListExperienceOptions { get; set; }
        public string ListItemEntityTypeFullName => "SP.Data." + EntityTypeName + "Item";
        public int MajorVersionLimit { get; set; }
        public int MajorWithMinorVersionsLimit { get; set; }
        public bool MultipleDataList { get; set; }
        public bool NoCrawl { get; set; }
        public bool OnQuickLaunch { get; set; }
        public bool ParserDisabled { get; set; }
        public int ReadSecurity { get; set; } = 1;
        public string SchemaXmlWithResourceTokens { get; set; }
        public string SendToLocation { get; set; }
        public bool ServerTemplateCanCreateFolders { get; set; } = true;
        public Guid TemplateFeatureId { get; set; }
        public string TitleResource { get; set; }
        public string ValidationFormula { get; set; }
        public string ValidationMessage { get; set; }
        public VersionPolicyManager VersionPolicies { get; } = new VersionPolicyManager();
        public BasePermissions EffectiveBasePermissions { get; set; } = new BasePermissions();
        public int WriteSecurity { get; set; } = 1;

        protected override SecurableObject ParentSecurable => ParentWeb;

        internal override Web OwnerWeb => ParentWeb;

        internal List MarkSiteAssets()
        {
            IsSiteAssetsLibrary = true;
            return this;
        }

        int keptMajorVersionLimit;

        /// <summary>A major version limit over 50000 is refused when the query is sent, and the list keeps its limit.</summary>
        public void Update()
        {
            LastItemModifiedDate = DateTime.UtcNow;
            var limit = MajorVersionLimit;
            Context?.Enqueue(() =>
            {
                ThrowIfMissing();
                if (limit is < 0 or > 50000)
                {
                    MajorVersionLimit = keptMajorVersionLimit;
                    throw new ServerException("The major version limit must be between 0 and 50000.", -2146233086, "System.ArgumentOutOfRangeException");
                }
                keptMajorVersionLimit = limit;
            });
        }

        public void DeleteObject() => Context?.Enqueue(() =>
        {
            ThrowIfMissing();
            ParentWeb.Lists.RemoveItem(this);
        });

        public ClientResult<Guid> Recycle()
        {
            var result = new ClientResult<Guid>();
            Context?.Enqueue(() =>
            {
                ThrowIfMissing();
                ParentWeb.Lists.RemoveItem(this);
                var item = new RecycleBinItem { ItemType = RecycleBinItemType.List, ItemState = RecycleBinItemState.FirstStageRecycleBin, Title = Title, DirName = ParentWeb.ServerRelativeUrl, LeafName = RootFolder.Name, DeletedDate = DateTime.UtcNow, Tag = this };
                ParentWeb.RecycleBin.AddItem(item);
                result.Value = item.Id;
            });
            return result;
        }

        public ViewCollection Views { get; } = new ViewCollection();

        /// <summary>The view marked default; a list starts with "All Items".</summary>
        public View DefaultView => Bind(Views.Items.FirstOrDefault(v => v.DefaultView) ?? Views.AddItem(new View { Title = "All Items", DefaultView = true }));

        public ListItem AddItem(ListItemCreationInformation parameters)
        {
            var item = new ListItem { ParentList = this, Id = items.Count == 0 ? 1 : items.Max(i => i.Id) + 1, Context = Context };
            items.Add(item);
            LastItemModifiedDate = DateTime.UtcNow;
            return item;
        }

        /// <summary>Runs the query: a &lt;RowLimit&gt; and &lt;Eq&gt;/&lt;Neq&gt; conditions on fields are honoured.</summary>
        public ListItemCollection GetItems(CamlQuery query)
        {
            var result = new ListItemCollection { Context = Context };
            IEnumerable<ListItem> rows = items;
            if (!string.IsNullOrWhiteSpace(query?.ViewXml))
            {
                var view = XElement.Parse(query.ViewXml);
                foreach (var cond in view.Descendants().Where(e => e.Name.LocalName == "Eq" || e.Name.LocalName == "Neq"))
                {
                    var field = cond.Descendants().FirstOrDefault(e => e.Name.LocalName == "FieldRef")?.Attribute("Name")?.Value;
                    var value = cond.Descendants().FirstOrDefault(e => e.Name.LocalName == "Value")?.Value;
                    var eq = cond.Name.LocalName == "Eq";
                    rows = rows.Where(r => string.Equals(Convert.ToString(r[field]), value, StringComparison.OrdinalIgnoreCase) == eq);
                }
                var limit = view.Descendants().FirstOrDefault(e => e.Name.LocalName == "RowLimit")?.Value;
                if (int.TryParse(limit, out var n))
                    rows = rows.Take(n);
            }
            foreach (var row in rows.ToList())
                result.AddItem(row);
            return result;
        }

        public ListItem GetItemById(int id) => Bind(items.FirstOrDefault(i => i.Id == id)) ?? throw new ServerException("Item does not exist. It may have been deleted by another user.", -2147024809);
    }

    public class ViewFieldCollection : ClientObject
    {
        internal readonly List<string> names = new List<string>();

        public void Add(string strField)
        {
            if (!names.Contains(strField))
                names.Add(strField);
        }

        public void Remove(string strField) => names.Remove(strField);
    }

    public class View : ClientObject
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Title { get; set; }
        public bool DefaultView { get; set; }
        public ViewFieldCollection ViewFields { get; } = new ViewFieldCollection();
        public uint RowLimit { get; set; } = 30;

        /// <summary>The view as CAML: its fields and row limit.</summary>
        public string ListViewXml => new XElement("View",
            new XElement("ViewFields", ViewFields.names.Select(n => new XElement("FieldRef", new XAttribute("Name", n)))),
            new XElement("RowLimit", RowLimit)).ToString(SaveOptions.DisableFormatting);

        public void Update() { }
    }

    public class ViewCollection : ClientObjectCollection<View>
    {
    }

    public class ListItemCreationInformation
    {
        public string FolderUrl { get; set; }
        public string LeafName { get; set; }
    }

    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
    }

    public class ListItemUpdateParameters
    {
        public bool NewDocumentUpdate { get; set; }
    }

    public class ListItem : SecurableObject
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public int Id { get; internal set; }
        public List ParentList { get; internal set; }
        public Dictionary<string, object> FieldValues => values;

        public object this[string fieldName]
        {
            get => fieldName == "ID" ? Id : values.TryGetValue(fieldName, out var v) ? v : null;
            set => values[fieldName] = value;
        }

        protected override SecurableObject ParentSecurable => ParentList;

        internal override Web OwnerWeb => ParentList?.ParentWeb;

        public void Update()
        {
            if (ParentList != null)
                ParentList.LastItemModifiedDate = DateTime.UtcNow;
        }

        public void DeleteObject() => Context?.Enqueue(() => ParentList?.items.Remove(this));
    }

    public class CamlQuery
    {
        public string ViewXml { get; set; }
        public string FolderServerRelativeUrl { get; set; }
    }

    public class Field : ClientObject
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string InternalName { get; set; }
        public string Title { get; set; }
        public FieldType FieldTypeKind { get; set; }
        public string TypeAsString => FieldTypeKind.ToString();
        public bool Required { get; set; }
        public string SchemaXml { get; set; }
        internal FieldCollection Owner { get; set; }

        public void Update() => Context?.Enqueue(ThrowIfMissing);

        public void DeleteObject() => Context?.Enqueue(() => { ThrowIfMissing(); Owner?.RemoveItem(this); });
    }

    public class FieldCollection : ClientObjectCollection<Field>
    {
        internal List ParentList { get; set; }

        /// <summary>Adds a field from its schema: &lt;Field Type="Text" DisplayName="..." Name="..." /&gt;.</summary>
        public Field AddFieldAsXml(string schemaXml, bool addToDefaultView, AddFieldOptions options)
        {
            var x = XElement.Parse(schemaXml);
            var name = (string)x.Attribute("Name") ?? (string)x.Attribute("DisplayName");
            var type = Enum.TryParse<FieldType>((string)x.Attribute("Type"), true, out var t) ? t : FieldType.Text;
            return AddItem(new Field { InternalName = name, Title = (string)x.Attribute("DisplayName") ?? name, FieldTypeKind = type, SchemaXml = schemaXml, Owner = this });
        }

        /// <summary>A column the list lacks is refused when a query loads or changes it, as the server refuses it.</summary>
        public Field GetByInternalNameOrTitle(string strName)
        {
            Context ??= ParentList?.Context;
            return Bind(Items.FirstOrDefault(f => string.Equals(f.InternalName, strName, StringComparison.OrdinalIgnoreCase) || string.Equals(f.Title, strName, StringComparison.OrdinalIgnoreCase)))
                ?? Lacking(new Field { Owner = this }, ParentList?.Missing ?? new ServerException($"Column '{strName}' does not exist. It may have been deleted by another user.", -2147024809));
        }

        public Field GetByTitle(string title) => GetByInternalNameOrTitle(title);
    }

    public class FileCreationInformation
    {
        public byte[] Content { get; set; }
        public Stream ContentStream { get; set; }
        public bool Overwrite { get; set; }
        public string Url { get; set; }
    }

    public class Folder : ClientObject
    {
        public Folder()
        {
            Folders = new FolderCollection { Parent = this };
            Files = new FileCollection { Parent = this };
        }

        public string Name { get; set; }
        public string ServerRelativeUrl { get; set; }
        public Guid UniqueId { get; } = Guid.NewGuid();
        public int ItemCount => Folders.Count + Files.Count;
        public FolderCollection Folders { get; }
        public FileCollection Files { get; }
        public Folder ParentFolder { get; internal set; }
        internal List ParentList { get; set; }

        /// <summary>On a folder the web lacks: makes it and the missing folders above it (null outside a library).</summary>
        internal Func<Folder> Make { get; set; }

        internal Folder FindFolder(string serverRelativeUrl)
        {
            if (string.Equals(ServerRelativeUrl?.TrimEnd('/'), serverRelativeUrl?.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                return this;
            return Folders.Items.Select(f => f.FindFolder(serverRelativeUrl)).FirstOrDefault(f => f != null);
        }

        internal int CountFiles() => Files.Count + Folders.Items.Sum(f => 1 + f.CountFiles());

        public void Update() { }

        public void DeleteObject() => Context?.Enqueue(() => ParentFolder?.Folders.RemoveItem(this));

        public void AddSubFolder(string leafName, ListItemUpdateParameters parameters) => Folders.Add(leafName);

        public void MoveTo(string newUrl)
        {
            Context?.Enqueue(() =>
            {
                Name = newUrl.TrimEnd('/').Split('/').Last();
                ServerRelativeUrl = newUrl.StartsWith("/") ? newUrl : (ParentFolder?.ServerRelativeUrl ?? "") + "/" + Name;
            });
        }
    }

    public class FolderCollection : ClientObjectCollection<Folder>
    {
        internal Folder Parent { get; set; }

        public Folder Add(string url)
        {
            if (Parent.Make?.Invoke() is Folder made)
                return made.Folders.Add(url);
            var name = url.TrimEnd('/').Split('/').Last();
            var existing = Items.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                return Bind(existing);
            return AddItem(new Folder { Name = name, ServerRelativeUrl = Parent.ServerRelativeUrl.TrimEnd('/') + "/" + name, ParentFolder = Parent, ParentList = Parent.ParentList });
        }

        public Folder GetByUrl(string url)
        {
            var name = url.TrimEnd('/').Split('/').Last();
            return Bind(Items.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
                ?? throw new ServerException("File Not Found.", -2147024894, "System.IO.FileNotFoundException");
        }
    }

    public class File : ClientObject
    {
        internal MemoryStream content = new MemoryStream();
        readonly Dictionary<Guid, MemoryStream> uploads = new Dictionary<Guid, MemoryStream>();

        public string Name { get; set; }
        public string ServerRelativeUrl { get; set; }
        public Guid UniqueId { get; } = Guid.NewGuid();
        public long Length => content.Length;
        internal Folder ParentFolder { get; set; }

        public void DeleteObject() => Context?.Enqueue(() => ParentFolder?.Files.RemoveItem(this));

        public void MoveTo(string newUrl, MoveOperations flags)
        {
            Context?.Enqueue(() =>
            {
                Name = newUrl.TrimEnd('/').Split('/').Last();
                ServerRelativeUrl = newUrl.StartsWith("/") ? newUrl : (ParentFolder?.ServerRelativeUrl ?? "") + "/" + Name;
            });
        }

        public ClientResult<long> StartUpload(Guid uploadId, Stream stream)
        {
            var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            uploads[uploadId] = buffer;
            return new ClientResult<long>(buffer.Length);
        }

        public ClientResult<long> ContinueUpload(Guid uploadId, long fileOffset, Stream stream)
        {
            var buffer = Upload(uploadId, fileOffset);
            stream.CopyTo(buffer);
            return new ClientResult<long>(buffer.Length);
        }

        public File FinishUpload(Guid uploadId, long fileOffset, Stream stream)
        {
            var buffer = Upload(uploadId, fileOffset);
            stream.CopyTo(buffer);
            uploads.Remove(uploadId);
            content = new MemoryStream(buffer.ToArray());
            return this;
        }

        MemoryStream Upload(Guid uploadId, long fileOffset)
        {
            if (!uploads.TryGetValue(uploadId, out var buffer))
                throw new ServerException($"Upload {uploadId} was not started.");
            if (buffer.Length != fileOffset)
                throw new ServerException($"The offset {fileOffset} does not match the uploaded length {buffer.Length}.");
            return buffer;
        }

    }

    public class FileCollection : ClientObjectCollection<File>
    {
        internal Folder Parent { get; set; }

        public File Add(FileCreationInformation parameters)
        {
            var name = parameters.Url.TrimEnd('/').Split('/').Last();
            var existing = Items.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing != null && !parameters.Overwrite)
                throw new ServerException($"A file with the name {existing.ServerRelativeUrl} already exists.", -2130575257);
            var file = existing ?? AddItem(new File { Name = name, ServerRelativeUrl = Parent.ServerRelativeUrl.TrimEnd('/') + "/" + name, ParentFolder = Parent });
            file.content = new MemoryStream();
            if (parameters.Content != null)
                file.content.Write(parameters.Content, 0, parameters.Content.Length);
            else
                parameters.ContentStream?.CopyTo(file.content);
            Parent.Context?.Enqueue(() => SharePointOnlineFarm.RecordInGraph(new Uri(new Uri(Parent.ParentList?.ParentWeb.Url ?? Parent.Context.Url), file.ServerRelativeUrl).AbsoluteUri, file.Length));
            return Bind(file);
        }

        public File GetByUrl(string url)
        {
            var name = url.TrimEnd('/').Split('/').Last();
            return Bind(Items.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
                ?? throw new ServerException("File Not Found.", -2147024894, "System.IO.FileNotFoundException");
        }
    }

    public class MoveCopyOptions
    {
        public bool KeepBoth { get; set; }
        public bool RetainEditorAndModifiedOnMove { get; set; }
        public bool ShouldBypassSharedLocks { get; set; }
    }

    public static class MoveCopyUtil
    {
        /// <summary>Moves the folder with its content to the destination (both absolute urls of one tenant).</summary>
        public static void MoveFolder(ClientRuntimeContext context, string srcUrl, string destUrl, MoveCopyOptions options)
        {
            context.Enqueue(() =>
            {
                var srcWeb = SharePointOnlineFarm.FindWeb(srcUrl) ?? throw new ServerException("File Not Found.", -2147024894);
                var destWeb = SharePointOnlineFarm.FindWeb(destUrl) ?? throw new ServerException("File Not Found.", -2147024894);
                var folder = srcWeb.GetFolderByServerRelativeUrl(new Uri(srcUrl).AbsolutePath);
                var destPath = new Uri(destUrl).AbsolutePath.TrimEnd('/');
                var parentPath = destPath.Substring(0, destPath.LastIndexOf('/'));
                var destParent = destWeb.GetFolderByServerRelativeUrl(parentPath);
                folder.ParentFolder?.Folders.RemoveItem(folder);
                folder.Name = destPath.Split('/').Last();
                if (options?.KeepBoth == true && destParent.Folders.Items.Any(f => string.Equals(f.Name, folder.Name, StringComparison.OrdinalIgnoreCase)))
                    folder.Name += " 1";
                Rebase(folder, destParent.ServerRelativeUrl.TrimEnd('/') + "/" + folder.Name);
                folder.ParentFolder = destParent;
                destParent.Folders.AddItem(folder);
            });
        }

        static void Rebase(Folder folder, string url)
        {
            folder.ServerRelativeUrl = url;
            foreach (var f in folder.Files.Items)
                f.ServerRelativeUrl = url + "/" + f.Name;
            foreach (var sub in folder.Folders.Items)
                Rebase(sub, url + "/" + sub.Name);
        }
    }

    public enum RecycleBinItemState { None, FirstStageRecycleBin, SecondStageRecycleBin }

    public enum RecycleBinItemType { None, File, FileVersion, ListItem, List, Folder, FolderWithLists, Attachment, ListItemVersion, CascadeParent, Web }

    public class RecycleBinItem : ClientObject
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public RecycleBinItemState ItemState { get; set; }
        public RecycleBinItemType ItemType { get; set; }
        public string DeletedByEmail { get; set; }
        public string DeletedByName { get; set; }
        public string Title { get; set; }
        public string DirName { get; set; }
        public string LeafName { get; set; }
        public long Size { get; set; }
        public DateTime DeletedDate { get; set; }
    }

    public class RecycleBinItemCollection : ClientObjectCollection<RecycleBinItem>
    {
        /// <summary>Puts every recycled list back in its web and empties the bin.</summary>
        public void RestoreAll() => Context?.Enqueue(() =>
        {
            foreach (var item in Items.ToList())
                if (item.Tag is List list)
                {
                    list.ParentWeb.Lists.AddItem(list);
                    list.ParentWeb.RecycleBin.RemoveItem(item);
                }
            Items.Clear();
        });
    }

}
