/*
 * Exposes DataPreserver.Get over GET or POST at api/DataPreserver/v1/get; a null result, from a
 * missing id, a failed read or a stored null, becomes an error response.
 */
using Zalmevan.Configurations.Entities;
using Zalmevan.Configurations.Enums;
using Microsoft.AspNetCore.Mvc;

namespace Zalmevan.ProductCore.Essentials.DataPreserver
{
    [Route("api/DataPreserver")]
    [ApiController]
    public class DataPreserverController : ControllerBase
    {
        [AcceptVerbs("GET", "POST")]
        [Route("v1/get")]
        public object Get(string id)
        {
            var result = DataPreserver.Get<object>(id);
            if (result == null)
            {
                return ApiResponse.Error("Some error occurred upon creating url");
            }
            return ApiResponse.Success("Success", result);
        }
    }
}
