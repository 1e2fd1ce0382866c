using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zalmevan.ProductCore.Essentials.MailTemplates.Management.FileHandler
{
    /// <summary>
    /// Uploads template attachment files for a tenant and returns the stored attachment records.
    /// </summary>
    public interface ITemplateFileUploader
    {
        Task<List<EmailTemplateAttachments>> UploadFile(string tenantName,int templateId, IFormFileCollection files);
    }
}
