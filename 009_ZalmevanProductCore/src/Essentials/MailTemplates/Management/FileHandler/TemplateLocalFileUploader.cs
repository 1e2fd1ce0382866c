/*
 * Saves each posted file under base path / Template Management / Attachments / template id on
 * local disk, choosing a free name by adding _1, _2 and so on. It returns one record per file with
 * the final name, the full disk path as urlPath, and the size. With no path argument, the base
 * path is the host's content root.
 */
using Zalmevan.Configurations;
using static Zalmevan.Configurations.AppHostedEnvironment;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Zalmevan.ProductCore.Essentials.MailTemplates.Management.FileHandler
{
    public class TemplateLocalFileUploader : ITemplateFileUploader
    {
        private string basePath = "";

        public TemplateLocalFileUploader(string path = null)
        {
            basePath = path ?? HostEnvironment.ContentRootPath;
        }

        public async Task<List<EmailTemplateAttachments>> UploadFile(string tenantName, int templateId, IFormFileCollection files)
        {
            List<EmailTemplateAttachments> filesInfo = new List<EmailTemplateAttachments>();

            // Unlike the Azure uploader, zero-length files are not skipped, so each posted file
            // yields an empty or full file on disk and a record.
            foreach (var file in files)
            {
                EmailTemplateAttachments emailTemplateAttachments = new EmailTemplateAttachments();
                IFormFile postedFile = file;

                // The folder is keyed by template id only and is created on first use.
                string folderPath = Path.Combine(this.basePath, "Template Management", "Attachments", templateId.ToString());


                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                // Every character other than ASCII letters, digits, whitespace and '.' becomes
                // '_', so "a(1)/b.pdf" becomes "a_1__b.pdf".
                string fileName = Regex.Replace(file.FileName, @"[^a-zA-Z0-9\s.]", "_");
                string filePath = Path.Combine(folderPath, fileName);
                string newFilePath = filePath;

                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filePath);
                string fileExtension = Path.GetExtension(filePath);

                int fileCount = 1;
                // Names are rebuilt from the original name each pass, giving "x_1.pdf", "x_2.pdf",
                // and so on.
                while (File.Exists(newFilePath))
                {
                    newFilePath = Path.Combine(folderPath, $"{fileNameWithoutExtension}_{fileCount}{fileExtension}");
                    fileCount++;
                }

                // The loop has already picked a path that did not exist, so OpenOrCreate creates a
                // new file here.
                using (Stream fileStream = new FileStream(newFilePath, FileMode.OpenOrCreate))
                {
                    await file.CopyToAsync(fileStream); 
                }

                // This reports the name actually written, including any suffix.
                emailTemplateAttachments.fileName = Path.GetFileName(newFilePath);
                emailTemplateAttachments.urlPath = newFilePath;
                emailTemplateAttachments.fileSize = file.Length;
                emailTemplateAttachments.type = EmailTemplateAttachmentsType.Local;

                filesInfo.Add(emailTemplateAttachments);
            }
            return filesInfo;
        }
    }
}
