namespace Zalmevan.Common.Utils
{
    /// <summary>
    /// Type parameters for NHibernate custom user types that take the mapped type's name, e.g.
    /// mapping.Type&lt;BitArrayUserType&gt;(TypeHelper&lt;BitArrayDynamic&lt;X&gt;&gt;.TypeInfo).
    /// </summary>
    public static class TypeHelper<T>
    {
        /// <summary>
        /// The parameter object { type = assembly-qualified name of T }.
        /// </summary>
        public static readonly object TypeInfo = new { type = typeof(T).AssemblyQualifiedName };
    }
}
