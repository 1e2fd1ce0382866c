/*
 * Records one backup run as a persisted entity and keeps its file health current. BackupDB fills
 * and inserts it; DeleteBackup and UpdateBackupHealth change the health field in memory only and
 * leave saving to the caller. The latest successful run of each backup type is also written as an
 * encrypted JSON file in the database plugin's config folder, which GetLatestBackupStat reads back
 * without a database query. PgsqlBackupStatMap maps the entity to its table.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Security;
using Newtonsoft.Json;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Backup;

public class PgsqlBackupStat
{
    /// <summary>
    /// Members are virtual so NHibernate can proxy the entity.
    /// </summary>
    public virtual int id { get; set; }
    public virtual DateTime reportDate { get; set; }
    public virtual int backupType { get; set; }
    public virtual DateTime startedTime { get; set; }
    public virtual DateTime finishedTime { get; set; }
    public virtual long duration { get; set; }
    public virtual long takenBy { get; set; }
    public virtual bool resultStatus { get; set; }
    public virtual string backupFile { get; set; }
    public virtual string key { get; set; }
    public virtual long fileSize { get; set; }
    public virtual string fileCheckSum { get; set; }
    public virtual int fileHealth { get; set; } //Enum
    public virtual string errorReason { get; set; }
    public virtual int backupMethod { get; set; }
    public virtual string description { get; set; }
    public virtual DateTime? expiryDate { get; set; }
    public virtual DateTime? lastVerified { get; set; }
    public virtual bool containsOnlyData { get; set; }
    public virtual bool isEncrypted { get; set; }
    public virtual string buildVersion { get; set; }
    public virtual void DeleteBackup()
    {
        FileUtil.DeleteFile(backupFile);
        fileHealth = (int)BackupHealth.Deleted;
        Log.Info($"Backup - {backupFile} is deleted");
    }

    public virtual void UpdateBackupHealth()
    {
        var path = backupFile;
        // Only Healthy entries are checked; Deleted, NotFound and Corrupted entries stay as they
        // are and keep their old lastVerified.
        if (fileHealth == (int)BackupHealth.Healthy)
        {
            lastVerified = DateTime.UtcNow;
            // A missing file becomes NotFound; an existing file whose checksum differs from the
            // one taken at backup time becomes Corrupted.
            if (!File.Exists(path))
                fileHealth = (int)BackupHealth.NotFound;
            else if (fileCheckSum != FileUtil.GetFileChecksum(path))
                fileHealth =(int)BackupHealth.Corrupted;
        }
    }

    /// <summary>
    /// Writes '&lt;backupType&gt;_latestBackup.info', for example '3_latestBackup.info' for type 3,
    /// holding the whole stat as encrypted JSON, key field included.
    /// </summary>
    public virtual void RegisterLatestBackupStat() => Plugin.Database.CreateInitFile(backupType + "_" +latestBackupInfoFile,SecurityHelper.EncryptToString(this.ToJsonString()),false);

    static string latestBackupInfoFile = "latestBackup.info";
    /// <summary>
    /// Looks up by the enum's integer value, Full by default; returns null when the file is absent
    /// or the stored stat is not Healthy.
    /// </summary>
    public static PgsqlBackupStat GetLatestBackupStat(BackupType backupType =BackupType.Full)
    {
        var fileName = (int)backupType + "_" + latestBackupInfoFile;
        if (File.Exists(Path.Combine(Plugin.Database.configDirectory, fileName)))
        {
            var stat = JsonConvert.DeserializeObject<PgsqlBackupStat>(SecurityHelper.Decrypt(Plugin.Database.ReadInitFile(fileName)));
            if (stat.fileHealth.Equals((int)BackupHealth.Healthy))
                return stat;
        }
        return null;
    } 

    /// <summary>
    /// Matches reportDate exactly; more than one match makes SingleOrDefault throw, which is logged
    /// and returns null just like no match.
    /// </summary>
    public static PgsqlBackupStat GetStatByDate(DateTime selectedDate)
    {
        PgsqlBackupStat pgsqlBaclupInfo;
        try
        {
            pgsqlBaclupInfo = DBService.GetSession(false).QueryOver<PgsqlBackupStat>()
                .Where(x => x.reportDate == selectedDate).SingleOrDefault();
        }
        catch (Exception ex) { Log.Exception(ex); pgsqlBaclupInfo = null; }
        
        return pgsqlBaclupInfo;
    }
}

public class PgsqlBackupStatMap : ClassMapping<PgsqlBackupStat>
{
    public PgsqlBackupStatMap()
    {
        // Identity generator: the database assigns id on insert.
        Id(x => x.id, map =>
        {
            map.Generator(Generators.Identity);
        });
        Property(x => x.reportDate);
        Property(x => x.backupType);
        Property(x => x.startedTime);
        Property(x => x.finishedTime);
        Property(x => x.duration);
        Property(x => x.takenBy);
        Property(x => x.resultStatus);
        Property(x => x.backupFile);
        Property(x => x.key);
        Property(x => x.fileSize);
        Property(x => x.fileCheckSum);
        Property(x => x.fileHealth);
        // errorReason and description allow up to 4001 characters.
        Property(x => x.errorReason, mapping =>
        {
            mapping.Length(4001);
        });
        Property(x => x.backupMethod);
        Property(x => x.expiryDate);
        Property(x => x.lastVerified);
        Property(x => x.containsOnlyData);
        Property(x => x.isEncrypted);
        Property(x => x.buildVersion);
        Property(x => x.description, mapping =>
        {
            mapping.Length(4001);
        });
    }
}
