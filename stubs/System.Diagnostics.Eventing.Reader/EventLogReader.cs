// In-process stand-in for System.Diagnostics.Eventing.Reader (see EventLogSession.cs): the query, the reader and the
// event records. A query is a structured query (<QueryList> of <Query Path=...> with <Select Path=...>) or an XPath
// filter over the log the query names; the reader evaluates it over each event of the log, oldest first, as the event
// log service does: the event log's XPath subset (element steps with predicates, @attributes, and/or, parentheses,
// = != < <= > >= against numbers, times and strings, times compared as UTC), which is what the product's filters use. A
// record renders as Windows' event XML (SecurityLog.cs of the domain stand-in writes it).
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader
{
    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            Query = query;
        }

        internal string Path { get; }
        internal string Query { get; }
        public EventLogSession Session { get; set; }
    }

    public class EventLogReader : IDisposable
    {
        readonly Queue<LoggedEvent> events;

        /// <summary>Runs the query at the session's machine (this machine without one): the matching events of the logs it
        /// names, in the order written.</summary>
        public EventLogReader(EventLogQuery query)
        {
            var machine = (query.Session ?? EventLogSession.Local).Machine;
            var selects = new List<(string path, EventFilter filter)>();
            var text = query.Query?.Trim() ?? "*";
            if (text.StartsWith("<"))
            {
                foreach (var q in XElement.Parse(text).Elements("Query"))
                    foreach (var s in q.Elements("Select"))
                        selects.Add(((string)s.Attribute("Path") ?? (string)q.Attribute("Path") ?? query.Path, EventFilter.Parse(s.Value)));
            }
            else selects.Add((query.Path, EventFilter.Parse(text)));
            var matched = new List<LoggedEvent>();
            foreach (var (path, filter) in selects)
                matched.AddRange(machine.Events(path).Where(e => filter.Matches(Plain(e.Xml()))));
            events = new Queue<LoggedEvent>(matched.Distinct().OrderBy(e => e.RecordId));
        }

        /// <summary>The event's XML without its namespace, as the filter names its elements.</summary>
        static XElement Plain(XElement e) =>
            new XElement(e.Name.LocalName, e.Attributes(), e.Nodes().Select(n => n is XElement c ? Plain(c) : n));

        public EventRecord ReadEvent() => events.Count > 0 ? new EventRecord(events.Dequeue()) : null;

        public void Dispose() { }
    }

    public class EventRecord : IDisposable
    {
        readonly LoggedEvent logged;

        internal EventRecord(LoggedEvent logged) { this.logged = logged; }

        public int Id => logged.EventId;

        /// <summary>In local time, as Windows gives it.</summary>
        public DateTime? TimeCreated => logged.Time.ToLocalTime();

        public IList<EventProperty> Properties => logged.Data.Select(d => new EventProperty(d[1])).ToList();

        public string ToXml() => logged.Xml().ToString(SaveOptions.DisableFormatting);

        public void Dispose() { }
    }

    public sealed class EventProperty
    {
        internal EventProperty(object value) { Value = value; }
        public object Value { get; }
    }

    /// <summary>A position in a log (the product keeps the type in its records; the stand-in makes none).</summary>
    public sealed class EventBookmark
    {
        internal EventBookmark() { }
    }

    /// <summary>
    /// An XPath filter of the event log: a path ('*' or an element name) with predicates; a predicate is an or/and of
    /// steps ('@name' or an element name with its own predicates) compared with a literal, or standing alone (exists).
    /// </summary>
    internal class EventFilter
    {
        string name;
        readonly List<Node> predicates = new List<Node>();

        abstract class Node { public abstract bool Eval(XElement context); }

        class Bool : Node
        {
            public bool IsAnd;
            public Node Left, Right;
            public override bool Eval(XElement c) => IsAnd ? Left.Eval(c) && Right.Eval(c) : Left.Eval(c) || Right.Eval(c);
        }

        class Step : Node
        {
            public string Name;
            public bool IsAttribute;
            public List<Node> Predicates = new List<Node>();
            public string Op, Literal;

            public override bool Eval(XElement c)
            {
                if (IsAttribute)
                {
                    var a = c.Attribute(Name);
                    return a != null && (Op == null || Compare(a.Value, Op, Literal));
                }
                return c.Elements().Any(e => (Name == "*" || e.Name.LocalName == Name) && Predicates.All(p => p.Eval(e))
                    && (Op == null || Compare(e.Value, Op, Literal)));
            }
        }

        /// <summary>Numbers as numbers, times as UTC times (a time without a zone is UTC), else text.</summary>
        static bool Compare(string value, string op, string literal)
        {
            int order;
            const DateTimeStyles utc = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
            if (decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var a) && decimal.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
                order = a.CompareTo(b);
            else if (value.Contains('T') && DateTime.TryParse(value, CultureInfo.InvariantCulture, utc, out var t) && DateTime.TryParse(literal, CultureInfo.InvariantCulture, utc, out var u))
                order = t.CompareTo(u);
            else order = string.CompareOrdinal(value, literal);
            switch (op)
            {
                case "=": return order == 0;
                case "!=": return order != 0;
                case "<": return order < 0;
                case "<=": return order <= 0;
                case ">": return order > 0;
                default: return order >= 0;
            }
        }

        List<string> tokens;
        int at;

        public static EventFilter Parse(string xpath)
        {
            var f = new EventFilter { tokens = Tokenize(xpath) };
            f.name = f.Next();
            while (f.Peek() == "[")
            {
                f.Next();
                f.predicates.Add(f.Or());
                f.Expect("]");
            }
            if (f.at != f.tokens.Count) throw new EventLogException("The specified query is invalid.");
            return f;
        }

        /// <summary>Does the event (its root element) pass the filter.</summary>
        public bool Matches(XElement root) => (name == "*" || name == root.Name.LocalName) && predicates.All(p => p.Eval(root));

        string Peek() => at < tokens.Count ? tokens[at] : null;
        string Next() => at < tokens.Count ? tokens[at++] : throw new EventLogException("The specified query is invalid.");
        void Expect(string token) { if (Next() != token) throw new EventLogException("The specified query is invalid."); }

        Node Or()
        {
            var left = And();
            while (Peek() == "or") { Next(); left = new Bool { IsAnd = false, Left = left, Right = And() }; }
            return left;
        }

        Node And()
        {
            var left = Primary();
            while (Peek() == "and") { Next(); left = new Bool { IsAnd = true, Left = left, Right = Primary() }; }
            return left;
        }

        Node Primary()
        {
            if (Peek() == "(")
            {
                Next();
                var inner = Or();
                Expect(")");
                return inner;
            }
            var step = new Step();
            if (Peek() == "@") { Next(); step.IsAttribute = true; }
            step.Name = Next();
            while (!step.IsAttribute && Peek() == "[")
            {
                Next();
                step.Predicates.Add(Or());
                Expect("]");
            }
            if (new[] { "=", "!=", "<", "<=", ">", ">=" }.Contains(Peek()))
            {
                step.Op = Next();
                step.Literal = Next();
                if (step.Literal.Length > 0 && (step.Literal[0] == '\'' || step.Literal[0] == '"')) step.Literal = step.Literal.Substring(1, step.Literal.Length - 2);
            }
            return step;
        }

        static List<string> Tokenize(string s)
        {
            var list = new List<string>();
            for (var i = 0; i < s.Length;)
            {
                var c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '\'' || c == '"')
                {
                    var end = s.IndexOf(c, i + 1);
                    if (end < 0) throw new EventLogException("The specified query is invalid.");
                    list.Add(s.Substring(i, end - i + 1));
                    i = end + 1;
                }
                else if ((c == '<' || c == '>' || c == '!') && i + 1 < s.Length && s[i + 1] == '=') { list.Add(s.Substring(i, 2)); i += 2; }
                else if ("[]()@=<>*".IndexOf(c) >= 0) { list.Add(c.ToString()); i++; }
                else
                {
                    var start = i;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '-' || s[i] == '_' || s[i] == '.' || s[i] == ':')) i++;
                    if (i == start) throw new EventLogException("The specified query is invalid.");
                    list.Add(s.Substring(start, i - start));
                }
            }
            return list;
        }
    }
}
