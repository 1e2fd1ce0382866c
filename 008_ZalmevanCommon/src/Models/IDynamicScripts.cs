/*
 * Contract that returns JavaScript, either asynchronously or synchronously, and CSS as result
 * objects.
 */
using System.Threading.Tasks;

namespace Zalmevan.Common.Models
{
	public interface IDynamicScripts
	{
		Task<JavaScriptResult> Get();

		JavaScriptResult Compute();

		CssResult GetCss();
	}
}
