/*
 * Builds two static lookups from the configured TeamsChatReactions items: one keyed by trimmed,
 * NFC-normalized emoji text, and one keyed by reaction type for values 1 to 6. Both start empty,
 * so until Initialize succeeds, Parse yields other, GetEmojiName yields null for emoji text, and
 * the scoring methods add nothing. Input with any char above 255 is treated as emoji text and
 * looked up in the emoji table; other input is parsed as an enum name. Scoring adds each matched
 * entry's sentimentScore to positive totals when it is above zero and to negative totals
 * otherwise.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.Chat.Data;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.Helpers;

public static class TeamsReactionsHelper
{
    /// <summary>
    /// Set to true only when RegisterReactions returns true, so a failed load is retried on the
    /// next Initialize call.
    /// </summary>
    public static bool IsInitialized = false;
    /// <summary>
    /// If two entries share the same emoji, the first one stays.
    /// </summary>
    public static Dictionary<string, TeamsEmojiDetail> AllReactions = new();
    /// <summary>
    /// Holds only reaction values 1 to 6, and a later entry with the same value replaces the
    /// earlier one.
    /// </summary>
    public static Dictionary<TeamsChatReactions, TeamsEmojiDetail> enumByReactionType = new();

    public static void Initialize(bool forceInitilize = false)
    {
        if (!IsInitialized || forceInitilize)
        {
            IsInitialized = RegisterReactions();
        }
    }

    public static TeamsChatReactions Parse(string data)
    {
        try
        {
            // A plain ASCII name has no char above 255 and goes to enum-name parsing, while emoji
            // text goes to the emoji table.
            if (ContainsUnicodeCharacter(data))
            {
                return Find(data);
            }
            else
            {
                return data.EnumParser<TeamsChatReactions>(TeamsChatReactions.other);
            }
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }

        // Reached only after an exception has been caught and logged.
        return TeamsChatReactions.other;
    }

    private static TeamsChatReactions Find(string data)
    {
        try
        {
            // A missing key throws KeyNotFoundException, which is logged only in dev mode before
            // the fallback below.
            return (TeamsChatReactions)Convert.ToInt32(AllReactions[NormalizeEmoji(data)].value);
        }
        catch (KeyNotFoundException ex)
        {
            if (AppConfig.IsDevMode) Log.Exception(ex, data + " emoji not found");
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
        
        return data.EnumParser<TeamsChatReactions>(TeamsChatReactions.other);
    }

    /// <summary>
    /// Returns the entry's title for emoji text, the input unchanged for non-emoji text, and null
    /// when the emoji is unknown or a lookup fails.
    /// </summary>
    public static string? GetEmojiName(string emoji)
    {
        try
        {
            if (ContainsUnicodeCharacter(emoji))
            {
                return AllReactions[NormalizeEmoji(emoji)].title;
            }
            else
            {
                return emoji;
            }
        }
        catch (KeyNotFoundException ex)
        {
            Log.Exception(ex, emoji + " not found");
        }
        catch (Exception ex)
        {
            Log.Info(emoji);
            Log.Exception(ex);
        }

        return null;
    }

    public static string NormalizeEmoji(string input)
    {
        // NFC makes composed and decomposed forms of the same text map to the same key, and keys
        // are stored in the same form.
        return input.Normalize(NormalizationForm.FormC);
    }
    public static bool ContainsUnicodeCharacter(string input)
    {
        // Compares UTF-16 code units, so the surrogate halves of an emoji count, and so does any
        // non-Latin-1 letter.
        return input.Any(c => c > 255);
    }

    public static bool RegisterReactions()
    {
        try
        {
            var filePath = Plugin.Office365.configDirectory + "\\o365Enums.xls";

            // A failed cast here skips AddToCache's own catch and returns false, leaving the
            // tables partly filled.
            foreach (var item in ReportEnums.enumsObjectByEnumName[nameof(TeamsChatReactions)])
            {
                AddToCache((TeamsEmojiDetail)item.Value);
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
            return false;
        }
    }

    private static bool AddToCache(TeamsEmojiDetail teamsEmojiDetail)
    {
        try
        {
            if (teamsEmojiDetail != null)
            {
                // A null title becomes empty, so GetEmojiName returns "" rather than null for a
                // known emoji that has no title.
                if (teamsEmojiDetail.title == null) teamsEmojiDetail.title = "";
                if (teamsEmojiDetail.emoji.IsNotNullOrNonEmpty())
                {
                    if (!AllReactions.ContainsKey(NormalizeEmoji(teamsEmojiDetail.emoji.Trim())))
                    {
                        AllReactions[NormalizeEmoji(teamsEmojiDetail.emoji.Trim())] = teamsEmojiDetail;
                    }
                }
                var reactionType = (TeamsChatReactions)Convert.ToInt32(teamsEmojiDetail.value);

                if (reactionType != 0 && (int)reactionType < 7) enumByReactionType[reactionType] = teamsEmojiDetail;
            }
        }
        catch (Exception ex)
        {
            // Logs the entry but still returns true, so one bad entry does not stop registration.
            Log.Error(teamsEmojiDetail.ToJsonString());
            Log.Exception(ex);
        }

        return true;
    }

    internal static void ParseEmojiSentimentScore(Messages msg, Reactions reaction)
    {
        // A score of 0 goes to the negative branch and adds nothing; for example, 3 adds 3 to both
        // positive totals, and -2 lowers both negative totals by 2.
        Action<TeamsEmojiDetail> CheckScore = new Action<TeamsEmojiDetail>(emoji =>
        {
            if (emoji.sentimentScore > 0)
            {
                msg.reactions_PositiveScore += emoji.sentimentScore;
                reaction.positiveScore += emoji.sentimentScore;
            }
            else
            {
                msg.reactions_NegativeScore += emoji.sentimentScore;
                reaction.negativeScore += emoji.sentimentScore;
            }
        });

        // Named reactions are scored by their numeric reactionType, so only types 1 to 6 can
        // score; emoji reactions use the emoji table.
        if (!ContainsUnicodeCharacter(reaction.reactionTypeString))
        {
            if (enumByReactionType.ContainsKey((TeamsChatReactions)reaction.reactionType)) CheckScore.Invoke(enumByReactionType[(TeamsChatReactions)reaction.reactionType]);
        }
        else
        {
            if (AllReactions.ContainsKey(NormalizeEmoji(reaction.reactionTypeString))) CheckScore.Invoke(AllReactions[NormalizeEmoji(reaction.reactionTypeString)]);
        }
    }

    internal static void ParseEmojiSentimentScore(Messages msg)
    {
        if (msg?.body_content == null) return;
        // Captures the alt attribute of emoji and img tags; each pattern is scanned separately, so
        // each matching tag scores once.
        string pattern1 = @"<emoji\s+(?:[^>]*?\s+)?alt=""([^""]+)""\s*";
        string pattern2 = @"<img\s+(?:[^>]*?\s+)?alt=""([^""]+)""\s*";

        Action<string> CalculateSentiment = new Action<string>(x =>
                    {
                        // The key is safe to index directly because SearchRegex checked it before
                        // calling back.
                        var data = AllReactions[x];
                        if (data.sentimentScore > 0) msg.body_content_PositiveScore += data.sentimentScore;
                        else msg.body_content_NegativeScore += data.sentimentScore;
                    });

        SearchRegex(pattern1, msg.body_content, CalculateSentiment);
        SearchRegex(pattern2, msg.body_content, CalculateSentiment);
    }

    private static void SearchRegex(string pattern1, string msg, Action<string> callBack)
    {
        Regex regex1 = new Regex(pattern1);
        var emojiName_List1 = regex1.Matches(msg);
            foreach (Match match in emojiName_List1)
            {
                // Group 1 is the alt text, which is trimmed and normalized to match the form of
                // the stored keys.
                string altValue = match.Groups[1].Value;
                if (AllReactions.ContainsKey(NormalizeEmoji(altValue.Trim()))) callBack.Invoke(NormalizeEmoji(altValue.Trim()));
            }
    }
}
