namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    /// <summary>
    /// Mapping parameters for BitArrayUserType: NHibernate reads the public properties of the
    /// object passed to Type&lt;T&gt;(parameters), so "type" carries the assembly-qualified name
    /// of the BitArrayDynamic wrapper that the column is read into.
    /// </summary>
    public class TypeNameParameters
    {
        public string type { get; }

        public TypeNameParameters(string type)
        {
            this.type = type;
        }
    }
}
