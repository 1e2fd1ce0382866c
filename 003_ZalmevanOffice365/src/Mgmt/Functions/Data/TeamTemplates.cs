/*
 * Explicit values 0 to 3; standard is the default.
 */
namespace Zalmevan.Office365.Mgmt.Functions.Data
{
    public enum TeamTemplates
    {
        standard = 0,
        educationClass = 1,
        educationStaff = 2,
        educationProfessionalLearningCommunity = 3
    }
}
