using Zalmevan.Common;
using Newtonsoft.Json;
using System.Dynamic;

namespace Zalmevan.ProductCore.Essentials.Configurations.Attributes
{
    /// <summary>
    /// Ways a group of attributes can be classified.
    /// </summary>
    public enum GroupClassificationType
    {
        PropGroup = 0,
        EntityGroup = 1 ,
        PersistentGroup = 2
    }
    /// <summary>
    /// Tells how an attribute value is interpreted when it is read or displayed.
    /// </summary>
    public enum ValueInfo
    {
        None = 0,
        DateTime = 1,
        Numeric = 2,
        Case = 3,
        DynamicValue = 4,
        BitMask = 5, //attribute value will be handled as bitmask
        UniqueMultiple = 6, // In unique items handler, instead of single / string value, we will get array of string as display value. Eg: UnInstalled Application
        Text = 7,
    }
    /// <summary>
    /// How a value stored as a JSON string is represented in the front end.
    /// </summary>
    public enum JsonStoredType
    {
        None = 0,
        ListOfString = 1 //Storing the jsonString value as an array of string representation in front-end
    }
}
