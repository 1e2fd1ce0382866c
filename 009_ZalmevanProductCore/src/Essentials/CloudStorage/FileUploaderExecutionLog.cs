/*
 * Records one file upload to a cloud storage as an execution log entry and maps it to an
 * NHibernate table. The constructor reads the local file to fill in name, extension and size, and
 * it derives the storage key from the platform and id. Get loads the first entry for a given task
 * execution and platform. Identity is the triple of TaskExecutionId, ParentExecutionLogId and
 * ExecutionLogId. That triple is the composite database id and also the basis for Equals and
 * GetHashCode, which NHibernate needs for composite keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Criterion;
namespace Zalmevan.ProductCore.Essentials.CloudStorage;

public class FileUploaderExecutionLog : IExecutionLog
{
    /// <summary>
    /// The members are virtual so NHibernate can build proxies of this class.
    /// </summary>
    public virtual Guid ParentExecutionLogId { get; set; }
    public virtual Guid ExecutionLogId { get; set; }
    public virtual int TaskExecutionId { get; set; }
    public virtual bool IsInternal { get; set; }
    public virtual DateTime StartTime { get; set; }
    public virtual DateTime EndTime { get; set; }
    /// <summary>
    /// This value is computed and not mapped. It is negative when EndTime is earlier than
    /// StartTime, including when EndTime is still at its default.
    /// </summary>
    public virtual TimeSpan TimeTaken => EndTime - StartTime;

    /// <summary>
    /// The value is fixed for this type and is not stored in the table.
    /// </summary>
    public virtual ExecutionLogType LogType => ExecutionLogType.FileUpload;

    public virtual ExecutionLogStatus Status { get; set; }
    public virtual string StatusMessage { get; set; } = string.Empty;
    public virtual CloudPlatform CloudPlatform { get; set; }
    public virtual string CloudPlatformKey { get; set; }
    public virtual int CloudPlatformId { get; set; }
    public virtual string LocalFilePath { get; set; } = string.Empty;
    public virtual string FileName { get; set; } = string.Empty;
    public virtual FileExtension FileExtension { get; set; }
    public virtual long FileSize { get; set; }
    public virtual string UploadedPath { get; set; }
    
    /// <summary>
    /// NHibernate uses this parameterless constructor to create instances when loading rows.
    /// </summary>
    public FileUploaderExecutionLog()
    {
    }
    public FileUploaderExecutionLog(CloudPlatform platform, int id, string localFilePath, string uploadedPath = null)
    {
        LocalFilePath = localFilePath;
        FileName = Path.GetFileName(localFilePath);
        // Path.GetExtension returns the extension with its leading dot, for example ".zip" for
        // report.zip. FileExtension.Empty is passed to the parser as the default value.
        FileExtension = EnumUtil.EnumParser<FileExtension>(Path.GetExtension(localFilePath), FileExtension.Empty);
        // FileInfo.Length throws when the file does not exist, so the file must be on disk when
        // this constructor runs.
        FileSize = new FileInfo(localFilePath).Length;
        CloudPlatform = platform;
        CloudPlatformId = id;
        CloudPlatformKey = CloudStorageInfo.GetKey(platform, id);
        UploadedPath = uploadedPath ?? string.Empty;
    }

    public virtual void UpdateUploadPath(string path)
    {
        UploadedPath = path;
    }

    public static FileUploaderExecutionLog Get(long taskExecutionId, CloudPlatform cloudPlatform)
    {
        // The filter names its properties as strings, so renaming TaskExecutionId or CloudPlatform
        // requires updating these literals too.
        var fileUploaderExecutionLog = DBService.FetchDatabaseFirstItem<FileUploaderExecutionLog>(Restrictions.Eq("TaskExecutionId", taskExecutionId) & Restrictions.Eq("CloudPlatform", cloudPlatform));
        return fileUploaderExecutionLog;
    }

    public override bool Equals(object obj)
    {
        // This is an exact type check, so an instance of a derived type never equals one of this
        // class.
        if (obj != null && obj.GetType() == typeof(FileUploaderExecutionLog))
        {
            var log = (FileUploaderExecutionLog)obj;
            if (log?.TaskExecutionId == TaskExecutionId && log?.ParentExecutionLogId == ParentExecutionLogId && log?.ExecutionLogId == ExecutionLogId) return true;
        }
        return false;
    }

    public override int GetHashCode()
    {
        // Joins the three key parts as text, for example "42|guidA|guidB", and hashes that string,
        // so equal keys always give equal hashes.
        return string.Join("|", new List<object> { TaskExecutionId, ParentExecutionLogId, ExecutionLogId }).GetHashCode();
    }
}

/// <summary>
/// Maps the class to its table with the three identity properties as a composite id. TimeTaken and
/// LogType are not mapped.
/// </summary>
public class FileUploaderExecutionLogMap : ClassMapping<FileUploaderExecutionLog>
{
    private string tableName;
    public FileUploaderExecutionLogMap()
    {
       // The table name is the fixed prefix followed by the class name passed through
       // CamelCaseToUnderscroreCase.
       tableName = "productcore_cloudstorage_" + nameof(FileUploaderExecutionLog).CamelCaseToUnderscroreCase();
        Table(tableName);
        ComposedId(map =>
        {
            map.Property(x => x.TaskExecutionId);
            map.Property(x => x.ParentExecutionLogId);
            map.Property(x => x.ExecutionLogId);
        });
        Property(x => x.IsInternal);
        Property(x => x.StartTime);
        Property(x => x.EndTime);
        Property(x => x.Status);
        Property(x => x.StatusMessage,mapping =>
        {
            // StatusMessage, LocalFilePath and UploadedPath all get a mapped length of 4001, while
            // the other string columns keep the mapping default.
            mapping.Length(4001);
        });
        Property(x=>x.CloudPlatform);
        Property(x=>x.CloudPlatformId);
        Property(x=>x.CloudPlatformKey);
        Property(x=>x.LocalFilePath,mapping =>
        {
            mapping.Length(4001);
        });
        Property(x=>x.FileName);
        Property(x=>x.FileExtension);
        Property(x=>x.FileSize);
        Property(x=>x.UploadedPath,mapping =>
        {
            mapping.Length(4001);
        });
    }
        
}
