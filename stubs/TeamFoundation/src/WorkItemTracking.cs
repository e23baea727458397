// Stand-in for the TFS client API (Microsoft.TeamFoundation.WorkItemTracking.Client), written for
// this project: work items are the WorkItem elements of the XML state file named by TFS_STANDIN_STORE.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    public class WorkItemStore
    {
        internal WorkItemStore(Uri collectionUrl) => this.CollectionUrl = collectionUrl;

        internal Uri CollectionUrl { get; }

        public WorkItem GetWorkItem(int id)
        {
            var item = StandInState.Use(this.CollectionUrl, true, false, c => c.Elements("WorkItem")
                .Where(w => (int)w.Attribute("id") == id).Select(w => new WorkItem(this, w)).FirstOrDefault());
            if (item == null)
            {
                // This stub throws ArgumentException for a missing id, whereas the TFS client
                // throws DeniedOrNotExistException.
                throw new ArgumentException("No work item " + id + " in " + this.CollectionUrl + ".", "id");
            }

            return item;
        }

        public WorkItemCollection Query(string wiql)
        {
            var matches = Wiql.Parse(wiql);
            return new WorkItemCollection(StandInState.Use(this.CollectionUrl, true, false, c => c.Elements("WorkItem")
                .Where(matches).Select(w => new WorkItem(this, w)).ToList()));
        }

        /// <summary>Nothing to do: every access reads the state file afresh.</summary>
        public void RefreshCache()
        {
        }
    }

    public class WorkItemCollection : ReadOnlyCollection<WorkItem>
    {
        internal WorkItemCollection(List<WorkItem> items) : base(items)
        {
        }
    }

    public class WorkItemType
    {
        internal WorkItemType(string name) => this.Name = name;

        public string Name { get; }
    }

    /// <summary>A snapshot of one WorkItem element; Save writes the changed fields back.</summary>
    public class WorkItem
    {
        internal WorkItem(WorkItemStore store, XElement element)
        {
            this.Store = store;
            this.Id = (int)element.Attribute("id");
            this.Type = new WorkItemType((string)element.Attribute("type"));
            // Fields holds only the Field elements stored for this item, whereas a TFS work item
            // carries every field its type defines. Here Contains can be false, and the indexer
            // can throw, for fields that TFS would always have.
            this.Fields = new FieldCollection(element.Elements("Field").Select(f => new Field(f)).ToList());
            // Every Link element becomes a RelatedLink here, whereas the TFS client also gives
            // Hyperlink and ExternalLink objects.
            this.Links = new LinkCollection(element.Elements("Link").Select(l => (Link)new RelatedLink(l)).ToList());
            this.History = string.Empty;
        }

        public int Id { get; }

        public WorkItemType Type { get; }

        public string State => this.Text("System.State");

        public string IterationPath => this.Text("System.IterationPath");

        public string AreaPath => this.Text("System.AreaPath");

        public FieldCollection Fields { get; }

        public LinkCollection Links { get; }

        public WorkItemStore Store { get; }

        /// <summary>The history text of the revision being edited.</summary>
        public string History { get; set; }

        public bool IsOpen { get; private set; }

        public bool IsDirty => !string.IsNullOrEmpty(this.History) || this.Fields.Any(f => f.IsChanged);

        public void Open() => this.IsOpen = true;

        /// <summary>The fields whose value does not fit their type.</summary>
        public ArrayList Validate() => new ArrayList(this.Fields.Where(f => !f.IsValid).ToList());

        public void Save()
        {
            // Unlike the TFS client, this stub does not validate before saving and records no new
            // revision. Invalid values are written as formatted text, no revision number or
            // changed date is set, and the history becomes a History element. The TFS client
            // throws ValidationException for invalid fields and records a new revision.
            StandInState.Use(this.Store.CollectionUrl, true, true, c =>
            {
                var element = c.Elements("WorkItem").First(w => (int)w.Attribute("id") == this.Id);
                foreach (var field in this.Fields.Where(f => f.IsChanged))
                {
                    var fieldElement = element.Elements("Field").First(f => (string)f.Attribute("name") == field.ReferenceName);
                    fieldElement.RemoveNodes();
                    if (field.Value != null)
                    {
                        fieldElement.Add(Field.Format(field.Value));
                    }
                }

                if (!string.IsNullOrEmpty(this.History))
                {
                    element.Add(new XElement("History", this.History));
                }

                return 0;
            });
            foreach (var field in this.Fields)
            {
                field.Saved();
            }

            this.History = string.Empty;
            this.IsOpen = false;
        }

        private string Text(string referenceName) => this.Fields.Contains(referenceName) ? Field.Format(this.Fields[referenceName].Value) : null;
    }

    public class FieldCollection : ReadOnlyCollection<Field>
    {
        internal FieldCollection(List<Field> fields) : base(fields)
        {
        }

        /// <summary>Throws for a field the work item lacks.</summary>
        public Field this[string referenceName]
        {
            get
            {
                var field = this.FirstOrDefault(f => string.Equals(f.ReferenceName, referenceName, StringComparison.OrdinalIgnoreCase));
                if (field == null)
                {
                    // The TFS client throws FieldDefinitionNotExistException here, where this stub
                    // throws KeyNotFoundException.
                    throw new KeyNotFoundException("No field " + referenceName + " on this work item.");
                }

                return field;
            }
        }

        public bool Contains(string referenceName) => this.Any(f => string.Equals(f.ReferenceName, referenceName, StringComparison.OrdinalIgnoreCase));
    }

    public class FieldDefinition
    {
        internal FieldDefinition(Type systemType) => this.SystemType = systemType;

        public Type SystemType { get; }
    }

    public class Field
    {
        private object value;
        private object savedValue;

        internal Field(XElement element)
        {
            this.ReferenceName = (string)element.Attribute("name");
            // Name repeats the reference name in this stub. In TFS, Name is the field's friendly
            // display name.
            this.Name = this.ReferenceName;
            switch ((string)element.Attribute("type") ?? "String")
            {
                case "Integer": this.FieldDefinition = new FieldDefinition(typeof(int)); break;
                case "Double": this.FieldDefinition = new FieldDefinition(typeof(double)); break;
                case "DateTime": this.FieldDefinition = new FieldDefinition(typeof(DateTime)); break;
                default: this.FieldDefinition = new FieldDefinition(typeof(string)); break;
            }

            this.value = this.savedValue = element.Value.Length == 0 ? null : this.ToFieldType(element.Value);
        }

        public string ReferenceName { get; }

        public string Name { get; }

        public FieldDefinition FieldDefinition { get; }

        /// <summary>Setting converts strings and numbers to the field's type where it can; otherwise the raw value stays (and is invalid).</summary>
        public object Value
        {
            get { return this.value; }
            set { this.value = this.ToFieldType(value); }
        }

        public bool IsValid => this.value == null || this.FieldDefinition.SystemType.IsInstanceOfType(this.value);

        internal bool IsChanged => !object.Equals(this.value, this.savedValue);

        /// <summary>Writes a value invariantly, DateTime round-trip; null gives "".</summary>
        internal static string Format(object value)
        {
            return value is DateTime date ? date.ToString("o", CultureInfo.InvariantCulture)
                : value is double number ? number.ToString("R", CultureInfo.InvariantCulture)
                : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal void Saved() => this.savedValue = this.value;

        private object ToFieldType(object raw)
        {
            var type = this.FieldDefinition.SystemType;
            if (raw == null || type.IsInstanceOfType(raw))
            {
                return raw;
            }

            try
            {
                if (raw is string text && type == typeof(DateTime))
                {
                    return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                }

                return raw is string || raw is IConvertible && !(raw is DateTime) ? Convert.ChangeType(raw, type, CultureInfo.InvariantCulture) : raw;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return raw;
            }
        }
    }

    public abstract class Link
    {
    }

    public class RelatedLink : Link
    {
        internal RelatedLink(XElement element)
        {
            this.LinkTypeEnd = new WorkItemLinkTypeEnd(
                new WorkItemLinkType((string)element.Attribute("type"), (bool?)element.Attribute("directional") ?? true),
                (bool)element.Attribute("forward"));
            this.RelatedWorkItemId = (int)element.Attribute("target");
        }

        public WorkItemLinkTypeEnd LinkTypeEnd { get; }

        public int RelatedWorkItemId { get; }
    }

    public class WorkItemLinkTypeEnd
    {
        internal WorkItemLinkTypeEnd(WorkItemLinkType linkType, bool isForwardLink)
        {
            this.LinkType = linkType;
            this.IsForwardLink = isForwardLink;
        }

        public WorkItemLinkType LinkType { get; }

        public bool IsForwardLink { get; }
    }

    public class WorkItemLinkType
    {
        internal WorkItemLinkType(string referenceName, bool isDirectional)
        {
            this.ReferenceName = referenceName;
            this.IsDirectional = isDirectional;
        }

        public string ReferenceName { get; }

        public bool IsDirectional { get; }
    }

    public class LinkCollection : ReadOnlyCollection<Link>
    {
        internal LinkCollection(List<Link> links) : base(links)
        {
        }
    }

    /// <summary>
    /// The WIQL subset: SELECT ... FROM WorkItems [WHERE cond [AND cond]...] [ORDER BY ...], each
    /// cond "[field] = v", "[field] &lt;&gt; v", "[field] IN (v, ...)" or "[field] UNDER 'path'".
    /// </summary>
    internal static class Wiql
    {
        private const string Literal = @"'(?:[^']|'')*'|-?\d+(?:\.\d+)?";

        private static readonly Regex Statement = new Regex(
            @"^\s*SELECT\s.*?\sFROM\s+WorkItems(?:\s+WHERE\s+(?<where>.*?))?(?:\s+ORDER\s+BY\s.*)?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static readonly Regex Condition = new Regex(
            $@"\G\s*\[(?<field>[^\]]+)\]\s*(?:(?<op>=|<>)\s*(?<value>{Literal})|(?<op>IN)\s*\(\s*(?<value>{Literal})(?:\s*,\s*(?<value>{Literal}))*\s*\)|(?<op>UNDER)\s*(?<value>'(?:[^']|'')*'))\s*(?:(?<and>AND)\b|$)",
            RegexOptions.IgnoreCase);

        /// <summary>Gives a test of WorkItem elements; throws ArgumentException for WIQL outside the subset.</summary>
        public static Func<XElement, bool> Parse(string wiql)
        {
            var statement = Statement.Match(wiql);
            if (!statement.Success)
            {
                throw new ArgumentException("Query not understood: " + wiql, "wiql");
            }

            var tests = new List<Func<XElement, bool>>();
            var where = statement.Groups["where"];
            var more = where.Success;
            for (var at = 0; more; )
            {
                var condition = Condition.Match(where.Value, at);
                if (!condition.Success)
                {
                    throw new ArgumentException("Query not understood at: " + where.Value.Substring(at), "wiql");
                }

                tests.Add(Test(
                    condition.Groups["field"].Value.Trim(),
                    condition.Groups["op"].Value.ToUpperInvariant(),
                    condition.Groups["value"].Captures.Cast<Capture>().Select(c => Unquote(c.Value)).ToList()));
                at = condition.Index + condition.Length;
                more = condition.Groups["and"].Success;
            }

            return w => tests.All(t => t(w));
        }

        private static Func<XElement, bool> Test(string field, string op, List<string> values)
        {
            return w =>
            {
                var actual = Actual(w, field);
                if (actual == null)
                {
                    return false;
                }

                switch (op)
                {
                    case "UNDER":
                        var path = values[0].TrimEnd('\\');
                        return actual.Equals(path, StringComparison.OrdinalIgnoreCase)
                            || actual.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase);
                    case "<>":
                        return !Same(actual, values[0]);
                    default:
                        return values.Any(v => Same(actual, v));
                }
            };
        }

        /// <summary>The item's value as text ("" when empty), or null when it lacks the field.</summary>
        private static string Actual(XElement workItem, string field)
        {
            switch (field.ToUpperInvariant())
            {
                case "SYSTEM.ID": return (string)workItem.Attribute("id");
                case "SYSTEM.WORKITEMTYPE": return (string)workItem.Attribute("type");
                default:
                    return workItem.Elements("Field")
                        .Where(f => string.Equals((string)f.Attribute("name"), field, StringComparison.OrdinalIgnoreCase))
                        .Select(f => f.Value).FirstOrDefault();
            }
        }

        private static bool Same(string actual, string literal)
        {
            double a, b;
            return double.TryParse(actual, NumberStyles.Float, CultureInfo.InvariantCulture, out a)
                && double.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out b)
                ? a == b
                : string.Equals(actual, literal, StringComparison.OrdinalIgnoreCase);
        }

        private static string Unquote(string literal) => literal.StartsWith("'", StringComparison.Ordinal) ? literal.Substring(1, literal.Length - 2).Replace("''", "'") : literal;
    }
}
