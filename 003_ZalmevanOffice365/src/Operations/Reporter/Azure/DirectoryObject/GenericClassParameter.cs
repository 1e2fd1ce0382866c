namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    /// <summary>
    /// Mapping parameters for a parameterized user type: NHibernate reads the public properties of
    /// the object passed to Type&lt;T&gt;(parameters), so "type" becomes the parameter of that name.
    /// </summary>
    public class GenericClassParameter<T>
    {
        public T type { get; }

        public GenericClassParameter(T type)
        {
            this.type = type;
        }
    }
}
