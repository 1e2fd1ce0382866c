/*
 * Uploads each non-empty posted file as a blob at base path / Template Management / Attachments /
 * tenant / template id / name, using the connection string and container name given to the
 * constructor. A free blob name is found by adding _1, _2 and so on, then the file is uploaded
 * with its content type. It returns one attachment record per uploaded file with its name, size
 * and a read-only SAS link.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Zalmevan.ProductCore.Essentials.MailTemplates.Management.FileHandler
{
    public class TemplateAzureFileUploader: ITemplateFileUploader
    {
     
        private string basePath = "";
        private string connectionString = "";
        private string containerName = "";

        public TemplateAzureFileUploader(string path, string connectionString,  string containerName)
        {
            basePath = path;
            this.connectionString = connectionString;
            this.containerName = containerName;
        }
        public async Task<List<EmailTemplateAttachments>> UploadFile(string tenantName, int templateId, IFormFileCollection files)
        {
            List<EmailTemplateAttachments> filesInfo = new List<EmailTemplateAttachments>();

            foreach (var file in files)
            {
                // Zero-length files are skipped, so the returned list can be shorter than the
                // posted collection.
                if (file.Length > 0)
                {
                    EmailTemplateAttachments emailTemplateAttachments = new EmailTemplateAttachments();
                    // The record's fileName keeps this cleaned name without any _n suffix that the
                    // loop below may add to the blob path.
                    string fileName = GetBlobFileName(file.FileName);

                    emailTemplateAttachments.fileName = fileName;
                    emailTemplateAttachments.fileSize = file.Length;

                    BlobContainerClient containerClient = new BlobContainerClient(this.connectionString, containerName);

                    string filePath = Path.Combine(this.basePath, "Template Management", "Attachments", tenantName, templateId.ToString(), fileName);
                    string newFilePath = filePath;

                    int fileCount = 1;
                    BlobClient blobClient = containerClient.GetBlobClient(newFilePath);

                    // If "report.pdf" exists, the next try is "report_1.pdf", then "report_2.pdf",
                    // until ExistsAsync returns false.
                    while (await blobClient.ExistsAsync())
                    {
                        string fileExtension = Path.GetExtension(filePath);
                        string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filePath);

                        // The suffix is always built from the original filePath, so names go "_1",
                        // "_2" rather than "_1_2".
                        newFilePath = Path.Combine(Path.GetDirectoryName(filePath) ?? "", $"{fileNameWithoutExtension}_{fileCount}{fileExtension}");

                        blobClient = containerClient.GetBlobClient(newFilePath);
                        fileCount++;
                    }

                    // The SAS is signed for the blobClient chosen after the loop, so it points at
                    // the free name; it grants read only and expires 100 years from now.
                    var sasuri = blobClient.GenerateSasUri(BlobSasPermissions.Read, DateTimeOffset.UtcNow.AddYears(100));

                    var blobHttpHeader = new BlobHttpHeaders { ContentType = file.ContentType };
                    Azure.Response<BlobContentInfo> response;
                    // The using block disposes the upload stream once UploadAsync completes.
                    using (Stream stream = file.OpenReadStream())

                    {
                        response = await blobClient.UploadAsync(stream, new BlobUploadOptions 
                        {
                            HttpHeaders = blobHttpHeader
                        });
                    }

                    emailTemplateAttachments.urlPath = sasuri.ToString();
                    emailTemplateAttachments.type = EmailTemplateAttachmentsType.Azure;

                    filesInfo.Add(emailTemplateAttachments);

                    Dictionary<string, object> data = new Dictionary<string, object>();

                    data.Add("response", response);
                    data.Add("blob", blobClient);
                    data.Add("sasuri", sasuri);

                }
            }
            return filesInfo;
        }

        /// <summary>
        /// Keeps only the part after the last '/', '\\' or ':' and trims it; LastIndexOfAny returns
        /// -1 when none is found, so +1 keeps the whole string.
        /// </summary>
        private static string GetBlobFileName(string name)
        {
            string fileName = (name ?? "").Trim();
            // For example, " C:\\docs\\a.pdf " becomes "a.pdf".
            fileName = fileName.Substring(fileName.LastIndexOfAny(new[] { '/', '\\', ':' }) + 1).Trim();
            // Empty, "." and ".." names become "_", so the blob path never ends in a bare
            // directory step.
            if (fileName.Length == 0 || fileName == "." || fileName == "..")
            {
                fileName = "_";
            }
            return fileName;
        }
       
    }
}
