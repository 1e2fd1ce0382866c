/*
 * Keeps one process-wide registry of template file uploaders keyed by FileUploaderEnum. AddConfig
 * registers an uploader only when its key is not yet present, so the first registration for a key
 * wins.
 */
using System.Collections.Concurrent;

namespace Zalmevan.ProductCore.Essentials.MailTemplates.Management.FileHandler
{
    public class EmailTemplateFileHandler
    {
        public static Dictionary<FileUploaderEnum, ITemplateFileUploader> uploaderConfig = new Dictionary<FileUploaderEnum, ITemplateFileUploader>();
        public static void AddConfig(FileUploaderEnum value, ITemplateFileUploader uploader)
        {
            if (!uploaderConfig.ContainsKey(value))
            {
                uploaderConfig.Add(value, uploader);
            }
        }
    }
}
