using System;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Zalmevan.Common.CoreHttpContext;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.Authentication;

namespace Zalmevan.Tests.Start
{
    /// <summary>
    /// The next request of an account that signed in the product's way: AppAuthenticator.CreateSession issues the
    /// forms cookie (AddFormsAuthentication, as 007 Program.cs adds it) on one request, and this request carries it,
    /// so the product reads the account from it. Disposing ends the request.
    /// </summary>
    public sealed class SignedInRequest : IDisposable
    {
        private readonly HttpContextAccessorProxy proxy;

        public SignedInRequest(long accountId)
        {
            var services = new ServiceCollection().AddLogging().AddFormsAuthentication().BuildServiceProvider();
            proxy = new HttpContextAccessorProxy { HttpContext = new DefaultHttpContext { RequestServices = services.CreateScope().ServiceProvider } };
            Assert.True(AppAuthenticator.CreateSession(accountId));
            var request = new DefaultHttpContext { RequestServices = services.CreateScope().ServiceProvider };
            request.Request.Headers.Cookie = proxy.HttpContext.Response.Headers.SetCookie.ToString().Split(';')[0];
            request.User = request.AuthenticateAsync().Result.Principal;
            proxy.HttpContext = request;
        }

        public void Dispose() => proxy.HttpContext = null;
    }
}
