using Microsoft.AspNetCore.Http;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Zalmevan.Common.CoreHttpContext
{
	/// <summary>
	/// A replacement for the built-in HttpContextAccessor.
	/// The current HttpContext is kept in an AsyncLocal through a holder object.
	/// </summary>
	[DebuggerDisplay("HttpContext = {" + nameof(HttpContext) + "}")]
	public class HttpContextAccessorProxy : IHttpContextAccessor
	{
		/// <summary>
		/// Static so every accessor instance shares one slot; each async flow still sees only the
		/// holder captured in its own ExecutionContext.
		/// </summary>
		private static readonly AsyncLocal<HttpContextHolder> _httpContextCurrent = new AsyncLocal<HttpContextHolder>();

		public HttpContext HttpContext
		{
			get =>
				_httpContextCurrent.Value?.Context;

			set
			{
				// Clearing the old holder's field first makes the finished context read as null in
				// every flow that copied this holder, not just the current one.
				var holder = _httpContextCurrent.Value;
				if (holder != null)
				{
					// Clear current HttpContext trapped in the AsyncLocals, as its done.
					holder.Context = null;
				}

				// Setting null only clears; it leaves the emptied holder in place rather than
				// storing a new one.
				if (value != null)
				{
					// Use an object indirection to hold the HttpContext in the AsyncLocal,
					// so it can be cleared in all ExecutionContexts when its cleared.
					_httpContextCurrent.Value = new HttpContextHolder {Context = value};
				}
			}
		}

		/// <summary>
		/// Same lookup as the property getter, for callers that have no accessor instance.
		/// </summary>
		public static HttpContext GetCurrentContext()
		{
			return _httpContextCurrent.Value
			      ?.Context;
		}

		/// <summary>
		/// True when any one of the listed headers is present; header names match without case, as
		/// Request.Headers keys do.
		/// </summary>
		public static bool IsProxyHeaderFound(HttpContext context)
		{
			var header = new[] {"X-MS-Proxy", "AD-Proxy", "X-Forwarded-For", "X-Forwarded-Proto", "X-Forwarded-Host"};

			var result= header.Any(header => context.Request.Headers.ContainsKey(header));

			return result;
		}

		private sealed class HttpContextHolder
		{
			public HttpContext Context;
		}
	}
}
