/*
 * Describes one Teams reaction as an enum configuration entry: the emoji text, a display title and
 * a signed sentiment score. The reactions helper casts configured enum items to this type and
 * builds its lookups from these fields.
 */
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using System;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.Data
{
    public class TeamsEmojiDetail: EnumConfig
    {
        public string emoji { get; set; }

        public string title { get; set; }

        public long sentimentScore { get; set; }

        [Obsolete("Codepoint is not needed as modern emoji contains multiple emoji in it. AKA multip codepoint value")]
        public string? Category { get; set; }

        public string? CodePoint { get; set; }

        public TeamsEmojiDetail() { }

        /// <summary>
        /// Stores emojiId as the inherited name and value as the inherited value, which the helper
        /// converts to a TeamsChatReactions member; Category and CodePoint are left unset.
        /// </summary>
        public TeamsEmojiDetail(int value, string emojiId, string emoji, long sentimentScore, string title)
        {
            this.value = value;
            this.name = emojiId;
            this.emoji = emoji;
            this.sentimentScore = sentimentScore;
            this.title = title;
        }
    }
}
