using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.MicrosoftTeam.TeamsEntities;

/// <summary>
/// NHibernate mapping for TeamsUserEntity; every mapped member becomes a column of the table named
/// below, so renaming a property renames its column.
/// </summary>
public class TeamsUserEntityMap : EntityTrackingMapping<TeamsUserEntity>
{
    // Teams User Entity
    public static string tableName = "ms_teams_entity_" + typeof(TeamsUserEntity).Name.CamelCaseToUnderscroreCase();

    public TeamsUserEntityMap()
        : base(true, true) /* If you want to use the provided auto-sync mapping template, you should explicitly call the base constructor like this. If you don't want to use and want to be created dynamically during query execution, leave it as default constructor */
    {
        Table(tableName); /* Set table name for the entity */

        // Setting an identifier
        ComposedId(map =>
        {
            // userId alone forms the composed key, so two records with the same userId are the
            // same row.
            map.Property(x => x.userId);
        });

        // Setting a property
        Property(x => x.userPrincipalName);

        // Setting a special property that involves custom NHibernate mapping
        Property(x => x.licenseMask, mapping =>
        {
            // This indicates that BitArrayUserType should be used as the User Type to generate SQL queries for this column. See more details on ProductCore/BitArrayCustomUserType to understand why dynamic bit arrays were used
            mapping.Type<BitArrayUserType>(new { clazz = typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName });

            // This defines the SQL column type, see https://www.npgsql.org/doc/types/bit-string.html for more details
            mapping.Column(col => col.SqlType("varbit"));
        });

        // Records when shift analysis last ran for this user.
        Property(x => x.shiftAnalysisProccessedDateTime);

        // The PreviousShift columns describe one shift together and are read as a set, so change
        // them together.
        Property(x => x.isPreviousShiftPredictionCompleted);
        Property(x => x.PreviousShiftStartTime);
        Property(x => x.PreviousShiftEndTime);
        Property(x => x.PreviousShiftId);
        Property(x => x.PreviousShiftDate);
        Property(x => x.isPreviousShiftEnded);

        Property(x => x.firstAvailableToday);

        Property(x => x.userDisplayName);
        Property(x => x.isGuestUser);
        Property(x => x.userDomain);

        Property(x => x.department);
        Property(x => x.jobTitle);
        Property(x => x.city);
        Property(x => x.country);
        Property(x => x.state);
        Property(x => x.companyName);


        // Holds the position reached by chat sync; it is stored per user so sync can resume from
        // it rather than start again.
        Property(x => x.chatDeltaLink);
        Property(x => x.isNewToTheTable_byChatSyncContext);

        // These columns describe a single chat window for the user and belong together.
        Property(x => x.recentChatWindowOfUser);
        Property(x => x.recentChatWindowType);
        Property(x => x.recentChatWindowCustomTopic);
        Property(x => x.recentChatWindowTopic);
        Property(x => x.recentChatWindowLastMsgDateTime);

        // Together with isInitialSyncExecuted and messageCollectionStartTime, decides when and
        // from where chat sync continues.
        Property(x => x.nextSyncDateTime_exp);
        Property(x => x.chatContentVisibility);
        Property(x => x.isInitialSyncExecuted);
        Property(x => x.messageCollectionStartTime);
    }


}
