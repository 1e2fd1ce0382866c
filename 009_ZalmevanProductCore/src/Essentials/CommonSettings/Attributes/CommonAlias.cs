/*
 * Property attribute holding a single Alias string, set by its constructor and readable
 * afterwards.
 */
using System;

namespace Zalmevan.ProductCore.Essentials.CommonSettings.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class CommonAlias : System.Attribute
    {
        public String Alias { get; set; }

        public CommonAlias(string alias)
        {
            this.Alias = alias;
        }
    }
}
