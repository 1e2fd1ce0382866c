/*
 * Class attribute that tags a class with an integer Id given to its constructor.
 */
using System;

namespace Zalmevan.ProductCore.Essentials.CommonSettings.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DataSourceIdentifier : System.Attribute
    {
        public int Id { get; set; }

        public DataSourceIdentifier(int id)
        {
            Id = id;
        }
    }
}
