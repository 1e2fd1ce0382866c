/*
 * Tags a class, at most once, with an integer scope type set by the constructor and exposed
 * read-only through ScopeType.
 */
using System;

namespace Zalmevan.Configurations.Entities
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ScopeAttribute : Attribute
    {
        private int _scopeType { get; set; }

        public int ScopeType => _scopeType;

        public ScopeAttribute(int scopeType) => this._scopeType = scopeType;
    }
}
