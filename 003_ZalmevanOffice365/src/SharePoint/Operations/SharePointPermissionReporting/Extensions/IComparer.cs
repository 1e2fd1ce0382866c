/*
 * Generic contract that takes one property selector per call as an expression tree.
 */
using System;
using System.Linq.Expressions;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;

public interface IComparer<TContainer>
{
    void Property<TProperty>(Expression<Func<TContainer, TProperty>> property);
}
