/*
 * Contract exposing the application's ConfigurationManager through one method.
 */
using Microsoft.Extensions.Configuration;

namespace Zalmevan.Common.Abstract
{
	public interface IAppSettings
	{
		public ConfigurationManager Configuration();
	}
}
