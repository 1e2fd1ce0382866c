/*
 * Decodes a message conversation index, given as hex or Base64 text, into a header timestamp, a
 * header GUID and a list of per-reply child blocks, then flattens them into one
 * CoversationParserResult. ConversationIndex is the only public entry point: it strips spaces,
 * detects the encoding, converts Base64 to uppercase hex, and calls parseHeader on the first 44
 * hex characters. It then calls populateChildren on each following 10-character block and joins
 * the child fields into slash- or bracket-separated strings. The parser keeps its latest results
 * in instance properties and in the _children list, so each call overwrites the state of the
 * previous one. Most failures are logged through ExchAnalyticsLogger instead of being thrown, and
 * a failure anywhere in ConversationIndex gives null.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;
using System.Linq;

namespace Zalmevan.Office365.ExchangeAnalytics.Sync_Data
{
    public class ConversationParser
    {
        public string OriginalConversationIndexString { get; private set; }

        /// <summary>
        /// Set from the input with spaces removed and trimmed, before any Base64 conversion, so hex
        /// input keeps its original letter case.
        /// </summary>
        public string NormalizedConversationIndexString { get; private set; }

        /// <summary>
        /// Set by parseHeader; if parsing fails it can still hold the value from an earlier step or
        /// an earlier call.
        /// </summary>
        public DateTime HeaderDate { get; private set; }

        public Guid HeaderGUID { get; private set; }

        /// <summary>
        /// Number of whole 10-character blocks after the 44-character header, computed as (length -
        /// 44) / 10; it is zero or negative for shorter strings.
        /// </summary>
        public int NumberOfChildren { get; private set; }

        public ConversationIndexEncoding OriginalEncoding { get; private set; }

        public List<ChildBlock> Children => _children;

        /// <summary>
        /// Working hex form of the index, uppercase when it came from Base64; header and child
        /// offsets are counted in characters of this string.
        /// </summary>
        private string _conversationIndexString = string.Empty;

        /// <summary>
        /// Rebuilt by populateChildren only when NumberOfChildren is above zero, so after a call
        /// with no children it still holds the previous call's blocks.
        /// </summary>
        private List<ChildBlock> _children = new List<ChildBlock>();



        /// <summary>
        /// Removes every space, including inner ones, and then trims other whitespace from the
        /// ends, so "01 C8 A1" becomes "01C8A1".
        /// </summary>
        private string CleanConversationIndexString(string ConversationIndexString)
        {
            string s = ConversationIndexString.Replace(" ", string.Empty);
            return s.Trim();
        }

        private ConversationIndexEncoding DetectEncoding(string ConversationIndexString)
        {
            // Hex is tried first, so a string that is valid both ways, such as 44 hex digits, is
            // treated as hex; Base64 needs a length divisible by 4 and at most three '=' padding
            // characters.
            ConversationIndexEncoding encoding = ConversationIndexEncoding.Unknown;

            // If the length is incorrect (not 44 or a multiple of 10) then it can't be Hex

            if ((ConversationIndexString.Length == 44 || ((ConversationIndexString.Length - 44) % 10) == 0) && Regex.IsMatch(ConversationIndexString, @"\A\b[0-9a-fA-F]+\b\Z"))
            {
                encoding = ConversationIndexEncoding.Hex;
            }
            //  This string is a multiple of 4 and matches the base64 regex.  

            else if (((ConversationIndexString.Length % 4) == 0) && Regex.IsMatch(ConversationIndexString, @"^[a-zA-Z0-9\+/]*={0,3}$"))
            {
                encoding = ConversationIndexEncoding.Base64;
            }
            return encoding;
        }

        /// <summary>
        /// Each byte becomes two uppercase hex digits, so 22 decoded bytes give the 44-character
        /// header; invalid Base64 throws FormatException, which is caught in ConversationIndex.
        /// </summary>
        private string Base64toHex(string Base64String)
        {
            string s = string.Empty;


            byte[] conversationIndexBytes = Convert.FromBase64String(Base64String);
            foreach (byte b in conversationIndexBytes)
            {
                s = s + b.ToString("X2");
            }
            return s;
        }

        /// <summary>
        /// Header layout in hex characters: 0-11 give the time and 12-43 give the GUID. Writes
        /// HeaderDate and HeaderGUID as side effects and returns HeaderDate.
        /// </summary>
        private DateTime parseHeader(string ConversationIndexString, string NormalizedConversationIndexString)
        {
            long headerDate = 0;
            try
            {
                // Padding 12 hex digits to 16 shifts them left 16 bits into FILETIME ticks, for
                // example "01C8A1B2C3D4" becomes 0x01C8A1B2C3D40000. A value with its top bit set
                // is negative, and FromFileTimeUtc throws ArgumentOutOfRangeException for it.
                headerDate = Convert.ToInt64(ConversationIndexString.Substring(0, 12).PadRight(16, '0'), 16);
                HeaderDate = DateTime.FromFileTimeUtc(headerDate);

                // In 2005 SP2 the header was changed to reduced its area.

                if (HeaderDate < DateTime.Parse("1/1/1980"))
                {
                    // Let's see if this is 2003 SP1 version
                    headerDate = Convert.ToInt64(ConversationIndexString.Substring(2, 10).PadRight(16, '0'), 16);
                    // Fallback for a result before the fixed cutoff: skips the first byte and
                    // shifts the next 10 digits left 24 bits instead.
                    HeaderDate = DateTime.FromFileTimeUtc(headerDate);
                }
                // The 32 hex digits are passed to the Guid constructor in the order they appear; a
                // string shorter than 44 characters lands in the ArgumentOutOfRangeException
                // handler.
                HeaderGUID = new Guid(ConversationIndexString.Substring(12, 32));
            }
            catch (ArgumentOutOfRangeException)
            {
                ExchAnalyticsLogger.ExchLog.Warn($" *** ArgumentOutOfRangeException in Conversation Index Parsing - parseHeader ***");
                ExchAnalyticsLogger.ExchLog.Warn($"Conversation Index {NormalizedConversationIndexString} - {HeaderDate} - {headerDate}");
            }
            catch (Exception ex)
            {
                ExchAnalyticsLogger.ExchLog.Error($" *** Conversation Index parsing Failed -parseHeader ***");
                ExchAnalyticsLogger.ExchLog.Error($"Conversation Index {NormalizedConversationIndexString} - {HeaderDate} - {headerDate} ==> Exception : {ex.ToJsonString(false)}");
            }
            // Returns HeaderDate even after a logged exception, so callers get whatever value was
            // last set.
            return HeaderDate;

        }

        /// <summary>
        /// Each child is 10 hex digits, or 40 bits, starting at offset 44 + 10 * i. Bit 0 is the
        /// mode, bits 1-31 are the time delta, bits 32-35 are the random number and bits 36-39 are
        /// the sequence count. On an exception the loop stops and the children added so far remain.
        /// </summary>
        private void populateChildren(string ConversationIndexString)
        {
            try
            {
                _children.Clear();
                for (int i = 0; i < NumberOfChildren; i++)
                {
                    ChildBlock currentChild = new ChildBlock();
                    currentChild.ChildNo = i + 1;
                    // Child and st hold the same 10-digit slice; Child keeps the raw text for the
                    // result string.
                    currentChild.Child = ConversationIndexString.Substring(44 + (10 * i), 10);
                    var st = ConversationIndexString.Substring(44 + (10 * i), 10);
                    // Converts to a 40-digit binary string; for example "8000000123" gives mode 1,
                    // random 2 and sequence 3.
                    var str = Convert.ToString(Convert.ToInt64(st, 16), 2).PadLeft(40, '0');

                    currentChild.Mode = Convert.ToInt32(str.Substring(0, 1));
                    currentChild.RandomNo = Convert.ToInt32(str.Substring(32, 4), 2);
                    currentChild.SequenceCount = Convert.ToInt32(str.Substring(36, 4), 2);
                    string _str = string.Empty;

                    if (currentChild.Mode == 0)
                    {
                        // Mode 0 places the 31 time bits so they are shifted left 18 bits within a
                        // 64-bit value.
                        _str = new String('0', 15) + str.Substring(1, 31) + new String('0', 18);
                    }
                    else if (currentChild.Mode == 1)
                    {
                        // Mode 1 shifts the same 31 bits left 23 instead; in the example
                        // "8000000123" the time bits equal 1, giving 8388608 ticks, about 0.84
                        // seconds.
                        _str = new String('0', 10) + str.Substring(1, 31) + new String('0', 23);
                    }
                    else
                    {
                        throw new Exception("Unexpected child mode");
                    }

                    // Subtracting FromFileTimeUtc(0) turns the tick count into a TimeSpan of
                    // exactly that many ticks.
                    currentChild.TimeDifference = DateTime.FromFileTimeUtc(Convert.ToInt64(_str, 2)) - DateTime.FromFileTimeUtc(0);
                    currentChild.ChildTick = Convert.ToInt64(_str, 2).ToString();
                    _children.Add(currentChild);
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                ExchAnalyticsLogger.ExchLog.Warn($" *** ArgumentOutOfRangeException in Conversation Index Parsing - populateChildren ***");
                ExchAnalyticsLogger.ExchLog.Warn($"Conversation Index {NormalizedConversationIndexString} - {HeaderDate}");
            }
            catch (Exception ex)
            {
                ExchAnalyticsLogger.ExchLog.Error($" *** Conversation Index parsing Failed -populateChildren ***");
                ExchAnalyticsLogger.ExchLog.Error($"Conversation Index {NormalizedConversationIndexString} - {HeaderDate} ==> Exception : {ex.ToJsonString(false)}");
            }
        }



        /// <summary>
        /// Parses a conversation index. Handles both the Hex encoded string from CDOX IConversationIndex.Binary, MAPI PtypBinary and Base64 encoded string used on busy status headers.
        /// </summary>
        /// <param name="ConversationIndexString">A Base64 or Hex encoded string representing the conversation index.</param>
        public CoversationParserResult ConversationIndex(string ConversationIndexString)
        {
            try
            {
                OriginalConversationIndexString = ConversationIndexString;
                NormalizedConversationIndexString = CleanConversationIndexString(ConversationIndexString);
                // Detection works on the cleaned string, so spaced hex input such as "01 C8 A1
                // ..." is still recognised.
                OriginalEncoding = DetectEncoding(NormalizedConversationIndexString);

                // Convert base64 to HEX since they're the same
                if (OriginalEncoding == ConversationIndexEncoding.Hex)
                {
                    _conversationIndexString = NormalizedConversationIndexString;
                }
                else if (OriginalEncoding == ConversationIndexEncoding.Base64)
                {
                    _conversationIndexString = Base64toHex(NormalizedConversationIndexString);
                }
                else
                {
                    // Input that is neither hex nor Base64 returns null without logging.
                    return null;
                }
                var HeaderTimestamp = parseHeader(_conversationIndexString, NormalizedConversationIndexString);

                // A Base64 input of length 44 decodes to 33 bytes (66 hex characters), which gives
                // 2 children.
                NumberOfChildren = (_conversationIndexString.Length - 44) / 10;

                string ChildRawvalues = null;
                string ChildDiff = null;
                string ChildSequences = null;
                string ChildParent = null;
                string ChildRandmos = null;
                string ChildMode = null;

                // With no children, every child string field of the result stays null.
                if (NumberOfChildren > 0)
                {
                    populateChildren(_conversationIndexString);
                    foreach (var child in Children)
                    {
                        // Each child appends "/value", so two children with modes 1 and 0 give
                        // "/1/0".
                        ChildMode = ChildMode + $@"/{child.Mode.ToString()}";
                        ChildRandmos = ChildRandmos + $@"/{child.RandomNo.ToString()}";
                        ChildSequences = ChildSequences + $@"/{child.SequenceCount.ToString()}";
                        // Fractional seconds are dropped, leaving the "hh:mm:ss" TimeSpan text,
                        // with a "d." day prefix when the difference is one day or more.
                        ChildDiff = ChildDiff + $@"({new TimeSpan(child.TimeDifference.Ticks - child.TimeDifference.Ticks % TimeSpan.TicksPerSecond)})";
                        // Raw entry per child: hex block, tick count and whole-second difference,
                        // followed by the header timestamp and three spaces.
                        ChildRawvalues = ChildRawvalues + $@"({child.Child} - {child.ChildTick} - {new TimeSpan(child.TimeDifference.Ticks - child.TimeDifference.Ticks % TimeSpan.TicksPerSecond)}){HeaderTimestamp.ToString()}   ";
                    }

                    // If populateChildren failed on the first block, Children is empty, Last
                    // throws, and the outer catch returns null.
                    var lastChild = Children.Last().SequenceCount.ToString().Length;
                    // Removes the last "/n" segment, so "/3/5" gives the parent sequence "/3", and
                    // a single child "/3" leaves an empty string.
                    ChildParent = ChildSequences.Remove(ChildSequences.Length - (lastChild + 1));

                    // A single child therefore has no parent sequence and reports null.
                    if (ChildParent.IsNullOrEmpty())
                        ChildParent = null;
                }



                // EncodingType takes the enum's integer value: 0 for Hex or 1 for Base64, since
                // Unknown has already returned null.
                var result = new CoversationParserResult()
                {
                    IndexDatetime = HeaderTimestamp,
                    EncodingType = (int)OriginalEncoding,
                    CleanConverIndex = NormalizedConversationIndexString,
                    ChildLevel = NumberOfChildren,
                    ChildMode = ChildMode,
                    ChildRandomNumber = ChildRandmos,
                    ChildSequenceCount = ChildSequences,
                    ChildParentSequenceCount = ChildParent,
                    ChildTimeDiff = ChildDiff,
                    ChildJson = ChildRawvalues
                };
                return result;
            }
            catch (Exception ex)
            {
                // Any other failure, such as invalid Base64, is logged here and the method returns
                // null.
                ExchAnalyticsLogger.ExchLog.Error($" *** Conversation Index parsing Failed ***  ==> Exception : " + ex.ToJsonString(false));
            }
            return null;
        }
        public enum ConversationIndexEncoding
        {
            Hex,
            Base64,
            Unknown
        }

        /// <summary>
        /// Decoded fields of one 10-hex-digit child block; ChildNo starts at 1 and TimeDifference
        /// is the delta encoded in the block.
        /// </summary>
        public class ChildBlock
        {
            public int ChildNo;
            public string Child;
            public string ChildTick;
            public TimeSpan TimeDifference;
            public int Mode;
            public int RandomNo;
            public int SequenceCount;

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Child No: " + ChildNo.ToString());
                sb.AppendLine("Time Difference: " + TimeDifference.ToString());
                sb.AppendLine("Mode: " + Mode.ToString());
                sb.AppendLine("Random No: " + RandomNo.ToString());
                sb.AppendLine("Sequence Count: " + SequenceCount.ToString());

                return sb.ToString();
            }
        }
    }
    /// <summary>
    /// Flattened parse result; child fields are strings joined from all children, in the order the
    /// children appear.
    /// </summary>
    public class CoversationParserResult
    {
        public DateTime IndexDatetime;
        public int EncodingType;
        public string CleanConverIndex;
        public int ChildLevel;
        public string ChildSequenceCount;
        public string ChildParentSequenceCount;
        public string ChildRandomNumber;
        public string ChildMode;
        public string ChildTimeDiff;
        public string ChildJson;
    }
}
