/*
 * Marks a method with the name of the parameter that decides whether data validation runs; the
 * name is stored unchanged.
 */
namespace Zalmevan.ProductCore;

[AttributeUsage(AttributeTargets.Method)]
public class OptionalValidationAttribute : Attribute
{
    public string ShouldEnableDataValidationParameterName { get; }

    public OptionalValidationAttribute(string shouldEnableDataValidationParameterName)
    {
        this.ShouldEnableDataValidationParameterName = shouldEnableDataValidationParameterName;
    }
}
