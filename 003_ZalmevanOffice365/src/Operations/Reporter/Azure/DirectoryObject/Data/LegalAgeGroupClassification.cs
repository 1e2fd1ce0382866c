/*
 * Legal age classes are numbered 0 to 6 in declaration order; None 0 is the default and is
 * distinct from Undefined 1.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    public enum LegalAgeGroupClassification
    {
        None,
        Undefined,
        MinorWithoutParentalConsent,
        MinorWithParentalConsent,
        MinorNoParentalConsentRequired,
        NotAdult,
        Adult
    }
}
