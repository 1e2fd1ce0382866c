/*
 * Recovers a local PostgreSQL server and its data files from known failures. pgsqlServer has
 * logParser scan the newest server log for configured texts. By the matched key it restarts the
 * server, removes a replication-origin checkpoint file or force-resets the write-ahead log, and
 * then starts the server again. pgsqlConnection and systemFilesHandling restore missing
 * data-directory files from PG_VERSION or from the newest system-file backup. CorruptionHandler
 * and DebugHandler map a corruption error to a relation through pg_class, then either reindex it
 * or register its table with PgsqlMaintenanceManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.DataBase.Pgsql.Maintenance;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;

using Newtonsoft.Json;

using Npgsql;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Debugger;

public class AutoDebugger
{

    //Handles Auto-Debugging of Pgsql Server process
    public static void pgsqlServer()
    {
        try
        {
            var dict = ConfigHelper.Load<Dictionary<int, string>>(ProductFolder.configRoot + "\\essentials\\Internal\\serverdebug.config");
            // The config maps an action key to a log text. Keys 1 to 3 select the cases below. The
            // -1 that logParser returns when nothing matches falls to default, as does any other
            // key.
            var matchingElement = logParser(dict);

            Log.Info("Executing PgsqlServer debugging...");
            bool executed = true;

            switch (matchingElement)
            {
                case 1:
                    Log.Info("Restarting pgsql server");
                    // This case returns at once, so the sleep-and-restart step after the switch
                    // runs only for cases 2 and 3.
                    PgsqlManager.Start(true, true);
                    return;
                case 2:
                    // File.Delete does not throw when the file is already absent and its folder
                    // exists, so a repeated run still reaches the restart.
                    File.Delete(Path.Combine(PgsqlManager.dbDataDirectory, "pg_logical","replorigin_checkpoint"));
                    Log.Info("Removing reploriginCheckpoint file");
                    Tracker.UpdateAppEvent("PgsqlDebugger", "Process: Removing corrupted reploriginCheckpoint file");
                    break;
                case 3:
                    // PostgreSQL 9.6 ships the reset tool as pg_resetxlog and later versions as
                    // pg_resetwal. Any version string other than exactly "9.6" picks pg_resetwal.
                    var pgDirName = PgsqlManager.GetPostgreSqlVersion() == "9.6" ? "pg_resetxlog.exe" : "pg_resetwal.exe";
                    // -f forces the reset and -D points it at the quoted data directory. The
                    // return code is only logged, so the restart below runs whatever it is.
                    var returnCode = ProcessUtil.ExecuteProcess(PgsqlManager.dbBinDirectory, pgDirName, " -f -D \"" + PgsqlManager.dbDataDirectory + "\" ");
                    Log.Info($"Resetting WAL files completed with returnCode:{returnCode}");
                    Tracker.UpdateAppEvent("PgsqlDebugger", "Process: Resetting WAL files");
                    break;
                default:
                    executed = false;
                    Log.Error("DbServer debugging failed");
                    break;
            }
            
            // Restarting Server
            if (executed)
            {
                Log.Info("DbServer debugging Completed.Going to start Server again...");
                // Waits five seconds between the repair and the start call.
                Thread.Sleep(5000);
                PgsqlManager.Start(true, false);
            }
        }
        catch (Exception ex)
        {
            Log.Exception(ex, "Error occurred during PgsqlServer debugging process.");
        }
    }
    
    // Parses through Pgsql log files 
    public static int logParser(Dictionary<int, string> keywords)
    {
        string directoryPath = ProductFolder.logRoot + "\\pgsql";
        
        //Get the latest log file
        FileInfo logFile = new DirectoryInfo(directoryPath).GetFiles().OrderByDescending(x => x.LastWriteTime).FirstOrDefault();
        // The newest file by last write time is read. If the folder holds no files, logFile is
        // null, this line throws and pgsqlServer's catch logs it. FileShare.ReadWrite lets the
        // file open while the server still writes to it.
        using var fileStream = File.Open(logFile.FullName , FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var stream = new StreamReader(fileStream);
        
        // The first line containing any configured text decides the result, and within one line
        // the dictionary's enumeration order decides. For example, with {1:"A", 2:"B"} a line
        // holding both texts returns 1, but an earlier line holding only "B" returns 2 first.
        while (!stream.EndOfStream)
        {
            string line = stream.ReadLine();
            foreach (var keyValuePair in keywords)
            {
                if (line.Contains(keyValuePair.Value))
                {
                    return keyValuePair.Key;
                }
            }
        }
        return -1;
    }

    //Handle Missing Pgsql meta files
    public static void pgsqlConnection(Exception ex)
    {
        try
        {
            if (ex is PostgresException)
            {
                var pgEx = (PostgresException)ex;
                Log.Info("Executing PgsqlConnection debugging...");
                // The data directory's top-level PG_VERSION is copied to the path that
                // RegExUtil.GetTextInsideQuotes takes from Detail, resolved against the data
                // directory. File.Copy does not overwrite, so an existing target throws and is
                // logged below.
                if (pgEx.Detail != null && pgEx.Detail.Contains("PG_VERSION"))
                {
                    //PGVersion file handling
                    File.Copy(PgsqlManager.dbDataDirectory + "\\PG_VERSION", Path.Combine(PgsqlManager.dbDataDirectory, (RegExUtil.GetTextInsideQuotes(pgEx.Detail))));
                    Log.Info("Replacing missing PgVersion file");
                    Tracker.UpdateAppEvent("PgsqlDebugger", "Process: PgVersion file replaced");
                }

                else if (pgEx.SqlState.Equals("58P01"))
                {
                    //PGSystem file handling
                    var filename = systemFilesHandling(RegExUtil.GetTextInsideQuotes(pgEx.Message));
                    // A null name means the backup lacked the file or the copy failed, which
                    // systemFilesHandling already logged, so nothing more is recorded here.
                    if (filename != null)
                    {
                        Log.Info("Replacing missing PgSystem file:" + filename);
                        Tracker.UpdateAppEvent("PgsqlDebugger", "Process: PgSystem file-" + filename + " replaced");
                    }
                    
                }
            }
        }
        catch (Exception error)
        {
            Log.Exception(error);
        }
    }

    // Handles Pgsql system file
    public static string systemFilesHandling(string filepath)
    {
        try
        {
            var fileName = Path.GetFileName(filepath);
            // Only the most recently written subfolder of systemFiles is searched, and only by
            // file name. With no subfolders, backupDirectory is null, the next line throws and the
            // method returns null.
            var backupDirectory = new DirectoryInfo(ProductFolder.backupRoot+"\\systemFiles").GetDirectories().OrderByDescending(x => x.LastWriteTime).FirstOrDefault();    
            var filePath= Path.Combine(backupDirectory.FullName, fileName);
            
            if (File.Exists(filePath))
            {
                // The file goes back to its original relative path under the data directory. For
                // example, "base/5/100" is looked up as 100 in the backup folder and copied to
                // base/5/100.
                File.Copy(filePath, Path.Combine(PgsqlManager.dbDataDirectory, filepath));
                return fileName;
            }
            else
                Log.Info("File doesn't exists in backupDirectory");
        }
        catch (Exception er)
        {
            Log.Exception(er);
        }

        return null;
    }

    // Handles Corruption
    public static void CorruptionHandler(Exception exception)
    {
        // The pattern binds pgException only for the branches after this one, which all read the
        // inner exception's SqlState and MessageText.
        if (exception.InnerException is not PostgresException pgException)
            Log.Exception(exception, "InnerException is not a PostgresException.");
        else if(pgException.SqlState.ContainsAnyOf(new []{"XX001","XX000"}))
        {
            //Missing pg_toast
            Match match = Regex.Match(pgException.MessageText, @"base/\d+/(\d+)");
            if (match.Success)
            {
                // The regex captures the last number of a path such as base/16384/24576, here
                // 24576, and DebugHandler looks it up as a relfilenode.
                var corruptedFile = match.Groups[1].Value;
                DebugHandler(corruptedFile);
            }
            else
            {
                Log.Exception(pgException, "Can't parse corrupted file name.");
            }
            
        }
        else if (pgException.SqlState.Equals("XX002"))
        {
            //Reindex
            var index = RegExUtil.GetTextInsideQuotes(pgException.MessageText);
            Log.Info("Corruption - Type:Index ,Name:"+index);
            // This call is outside any try, so a failing reindex propagates to the caller of
            // CorruptionHandler.
            DBService.ReIndex(index);
        }
        else
        {
            Log.Exception(pgException, "Unhandled PgsqlException");
        }
    }

    public static void DebugHandler(string corruptedFile)
    {
        try
        {
            using var session = DBService.GetSession();
            // UniqueResult yields null when no pg_class row has this relfilenode. The indexing
            // below then throws and the catch logs it.
            var result = session.CreateSQLQuery("select relkind,relname from pg_class where relfilenode=CAST(:relfilenode AS oid)").SetParameter("relfilenode", corruptedFile).UniqueResult<object[]>();
            var corruptedName = (string)result[1];
            
            // relkind 'i' marks an index, which is rebuilt in place. 't' marks a TOAST table, and
            // the next query swaps it for the table whose reltoastrelid points at it, so the
            // owning table is registered.
            if ((char)result[0] == 'i')
            {
                //Reindex
                Log.Info("Corruption - Type:Index ,Name:"+corruptedName);
                DBService.ReIndex(corruptedName);
            }
            else
            {
                //Table
                if((char)result[0] == 't')
                    corruptedName = session.CreateSQLQuery("select t1.relname from pg_class t1 inner join pg_class t2 on t1.reltoastrelid = t2.oid where t2.relname = :relname").SetParameter("relname", corruptedName).UniqueResult<string>();

                // Every non-index relation is registered here: plain tables, mapped TOAST owners
                // and any other relkind.
                PgsqlMaintenanceManager.RegisterCorruption(corruptedName);
                Log.Info("Corruption - Type:Table ,Name:"+corruptedName);
            }
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
    }
}
