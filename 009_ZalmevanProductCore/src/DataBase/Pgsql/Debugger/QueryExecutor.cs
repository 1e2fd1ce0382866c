/*
 * Runs signed debug queries against the product database and packs their results into a zip.
 * ValidateQueryFile splits a query file into JSON and a signature block and checks product name,
 * installation id and the pinned trust certificate. Once the signature verifies, it starts
 * ExecuteDebugQuery on a new thread. ExecuteDebugQuery executes or exports each QueryHandler into
 * a temp folder, writes executionLog.txt and zips the folder into debugInfo under the given name.
 * SignQueryFile produces the suffix ValidateQueryFile parses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;

using Newtonsoft.Json;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Debugger;

public class QueryExecutor
{
    /// <summary>
    /// These properties are filled only by deserializing a query file's JSON. productName must
    /// equal InstallationConfig.productName, and installationId must be "*" or this installation's
    /// id.
    /// </summary>
    public virtual string productName { get; set; }
    
    public virtual string installationId { get; set; }

    public virtual List<QueryHandler> queryHandler { get; set; }

    public static readonly string destinationFolder = ProductFolder.installedRoot + "\\debugInfo";

    
    public static bool VerifySignature(string data, byte[] signature, RSACng rsa)
    {
            var signedData = Encoding.UTF8.GetBytes(data);
            var matchesSignature = rsa.VerifyData(signedData, signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            return matchesSignature;
    }
        
    public static bool ValidateQueryFile(string contents,string fileName)
    {
        try
        {
            // The last ';' separates JSON from the signature block, so the JSON may itself contain
            // semicolons. For example, '{...};\n---Begin Signature block---\nQUJD\n---End
            // Signature block---' gives data '{...}' and the capture '\nQUJD\n', whose newlines
            // Convert.FromBase64String ignores. Without any ';' the index is -1, Substring throws
            // and the method returns false.
            var separatorIndex = contents.LastIndexOf(';');
            var values = new[] { contents.Substring(0, separatorIndex), contents.Substring(separatorIndex + 1) };
            var data = values[0];

            string pattern = Regex.Escape("---Begin Signature block---") + "(.*?)" + Regex.Escape("---End Signature block---");
            var output = Regex.Match(values[1], pattern, RegexOptions.Singleline).Groups[1].Value;
            var config = JsonConvert.DeserializeObject<QueryExecutor>(data);
            var localInstallationId = ((ProductSettings)CacheManager.Get("product-settings")).installationId;
            // A product name mismatch returns false without logging. A null productName throws and
            // the catch logs it.
            if (config.productName.Equals(InstallationConfig.productName))
            {
                if (config.installationId.Equals("*") || config.installationId.Equals(localInstallationId))
                {
                    X509Certificate2 cert = new X509Certificate2(Plugin.Essentials.configDirectory + "\\Internal\\trustcert.cert");
                
                    // The certificate is accepted only when its thumbprint equals this fixed
                    // value, compared case-insensitively.
                    if(!cert.Thumbprint.Equals("e499d50466a6eaee1de037a491aad361ece62455",StringComparison.OrdinalIgnoreCase))
                        return false;
                
                    RSACng rsa = (RSACng)cert.PublicKey.Key;
                    // Verification covers exactly the text before the last ';', so signing that
                    // same JSON with SignQueryFile and appending the result yields a file this
                    // method accepts.
                    var verify = VerifySignature(data, Convert.FromBase64String(output), rsa);
                    
                    if (verify)
                    {
                        // The queries run on a separate thread and true returns at once. True
                        // therefore means the file was accepted, not that its queries succeeded,
                        // and ExceptionUtil.Try handles errors inside.
                        new Thread(() =>
                        {
                            ExceptionUtil.Try((() =>
                            {
                                ExecuteDebugQuery(config.queryHandler,fileName);
                            }));
                        }).Start();
                        return true;
                    }
                    
                    Log.Error("Error occurred when verifying signature");
                    Tracker.UpdateUserEvent("QueryExecutor-Error","Signature mismatched");
                }
                else
                {
                    Log.Error("Error occurred when verifying installtionId");
                    Tracker.UpdateUserEvent("QueryExecutor-Error","InstallationId mismatched");
                }
            }
        }
        catch (Exception exception)
        {
            Log.Exception(exception,"Error occurred when validating the queryFile");
        }
        
        return false;
    }

    public static void ExecuteDebugQuery(List<QueryHandler> items,string fileName)
    {
        if (items == null)
            return;
        
        StringBuilder outputBuilder = new StringBuilder();
        // Path.GetFileName of destinationFolder is "debugInfo", so files are staged in
        // tempRoot\debugInfo before zipping.
        var tempExportpath = Path.Combine(ProductFolder.tempRoot, Path.GetFileName(destinationFolder));
     
        DirectoryUtil.CreateDirectoryIfNotExist(tempExportpath);
        DirectoryUtil.CreateDirectoryIfNotExist(destinationFolder);
        
        foreach (var item in items)
        {
            try
            {
                using var session = DBService.GetSession();
                // An export item without a format falls through to ExecuteUpdate.
                if (item.export && item.format != null)
                {
                    // Export to format specified
                    var exportPath = Path.ChangeExtension(Path.Combine(tempExportpath, item.fileName), item.format);
                    var exportQuery = session.CreateSQLQuery(item.query).SetResultTransformer(new DataTableTransformer());
                    var dataTable = (System.Data.DataTable)exportQuery.List()[0];
                    if (item.format == "html")
                        dataTable.ToHtml(exportPath);
                    else
                        dataTable.ToCsv(exportPath);
                    outputBuilder.AppendLine($"{item.fileName} Exported Successfully");
                }
                else
                {
                    // Execute Query
                    var result = session.CreateSQLQuery(item.query).SetTimeout(0).ExecuteUpdate();
                    outputBuilder.AppendLine($"Query:{item.query}. Result:{result}");
                }
            }
            catch (Exception ex)
            {
                // A failing item is recorded in the log text and the loop goes on with the next
                // item, each in its own session.
                outputBuilder.AppendLine($"Error occurred -{ex.ToString()}");
            }
        }
        
        File.WriteAllText(Path.Combine(tempExportpath, "executionLog.txt"), outputBuilder.ToString());
        //ZIP files
        ZipFile.CreateFromDirectory(tempExportpath, Path.Combine(destinationFolder, fileName));
        DirectoryUtil.DeleteDirectoryWithRetry(tempExportpath, 3, false);
    }

    public static string SignQueryFile(string contents)
    {
        // The private key of trustcert.pfx signs the contents, and ValidateQueryFile checks them
        // against the public certificate under Essentials.
        X509Certificate2 cert = new X509Certificate2(Plugin.Security.configDirectory + "\\trustcert.pfx", "<certificate-password>");
        RSACng rsa = (RSACng)cert.PrivateKey;
        byte[] signedData = SignData(contents, rsa);

        // The leading ';' makes the appended block the part after the last ';' that
        // ValidateQueryFile splits off.
        return ";\n"+ "---Begin Signature block---\n" + Convert.ToBase64String(signedData)+"\n---End Signature block---";
    }
    public static byte[] SignData(string data, RSACng rsa)
    {
        var dataToSign = Encoding.UTF8.GetBytes(data);
        var signature = rsa.SignData(dataToSign, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        return signature;
    }
    private string CheckAndUpdateMappingQuery(string query)
    {
        string selectedCols , tableName;
        List<string> colsList = new List<string>();
        string columnQuery = "";
        string pattern = @"SELECT\s+(.*?)\s+FROM\s+(\w+)";
        // Group 1 is the select list and group 2 the first word after FROM. For example, "SELECT
        // a, b FROM t" gives "a, b" and "t".
        Match queryMatch = Regex.Match(query, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        
        if (!queryMatch.Success)
        {
            Log.Error("Incorrect query format");
            return null;
        }

        selectedCols = queryMatch.Groups[1].Value;
        tableName = queryMatch.Groups[2].Value;
        // With '*' no column filter is added, so information_schema returns every column of the
        // table.
        if(!selectedCols.Equals("*"))
            columnQuery = " AND column_name IN("+selectedCols+")";

        using var session = DBService.GetSession();
        
        var result = session.CreateSQLQuery($"SELECT column_name,data_type FROM information_schema.columns WHERE table_name = :tableName{columnQuery} ").SetParameter("tableName", tableName).List<object[]>();

        foreach (var value in result)
        {
            var colname = value[0].ToString();
            var datatype = value[1];
            // Columns whose data_type is in SqlHelper's list keep their name, and the others are
            // cast to VARCHAR. If a's type is listed and b's is not, the example becomes "SELECT
            // a,CAST(b AS VARCHAR) FROM t".
            colsList.Add(SqlHelper.GetAvailableTypes().Contains(datatype) ? colname : $"CAST({colname} AS VARCHAR)");
        }

        // string.Replace swaps every occurrence of the select-list text in the query, not only the
        // first.
        query = query.Replace(selectedCols, string.Join(',', colsList));

        return query;
    }
}
