/*
 * Any controller deriving from DevController throws on construction unless AppConfig.IsDevMode is
 * set.
 */
using Microsoft.AspNetCore.Mvc;
using System;

namespace Zalmevan.ProductCore.AppEnvironment
{
    public class DevController : ControllerBase
    {
        public DevController()
        {
            if (!AppConfig.IsDevMode)
                throw new Exception("UnAuthorized Access");
        }
    }
}
