using Zalmevan.Common.Constants;
using Zalmevan.Configurations.Entities;
using Microsoft.AspNetCore.Http;

namespace Zalmevan.ProductCore.Essentials.MailTemplates.Management.FileHandler
{

    /// <summary>
    /// Local is the zero value, so an unset uploader reads as local.
    /// </summary>
    public enum FileUploaderEnum
    {
        Local = 0,
        AzureBlob = 1
    }
}
