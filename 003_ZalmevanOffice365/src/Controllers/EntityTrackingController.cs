/*
 * Exposes the add-on list held in O365LicenseComponents.AddOnPack through one GET endpoint, with
 * no filtering in this code.
 */
using Microsoft.AspNetCore.Mvc;
using NHibernate;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Microsoft.VisualBasic;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Configurations;
using Zalmevan.ProductCore.Essentials.License;

namespace Zalmevan.Office365.Controllers;

[Route("api/o365Entity")]
[ApiController]
public class EntityTrackingController : ControllerBase
{
    [AcceptVerbs("GET")]
    [Route("getEntityTrackingStats")]
    public List<AddOn> GetEntityTrackingStats()
    {
        // The list is returned as it is, so the response shows its contents at serialization time.
        return O365LicenseComponents.AddOnPack.addOns;
    }
}
