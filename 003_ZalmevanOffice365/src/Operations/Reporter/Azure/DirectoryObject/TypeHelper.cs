namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    /// <summary>
    /// Mapping parameters that name the class T to a parameterized user type (its "type" parameter,
    /// as GenericClassParameter passes it).
    /// </summary>
    public static class TypeHelper<T>
    {
        public static GenericClassParameter<string> TypeInfo => new GenericClassParameter<string>(typeof(T).AssemblyQualifiedName);
    }
}
