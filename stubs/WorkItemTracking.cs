// A plain stand-in for the Team Foundation Server work item client, not the real client: it runs
// the WIQL that src/ writes on the work items of the collection file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    public class WorkItemStore
    {
        const string Condition = @"\[([^\]]+)\]\s*(=|<>|in)\s*('[^']*'|-?\d+|@\w+|\([^)]*\))";
        static readonly Regex Wiql = new Regex(@"^\s*select\s*\[[^\]]+\](\s*,\s*\[[^\]]+\])*\s*from\s+WorkItems\s+where\s+(?<where>"
            + Condition + @"(\s+and\s+" + Condition + @")*)(\s*order\s+by\s*\[(?<order>[^\]]+)\](\s*(?<direction>asc|desc))?)?\s*$", RegexOptions.IgnoreCase);
        readonly List<WorkItem> items;

        internal WorkItemStore(XElement root)
        {
            items = root.Elements("WorkItem").Select(e => new WorkItem(e)).ToList();
        }

        /// <summary>
        /// Runs only a select from WorkItems where its conditions are joined by and and use =,
        /// &lt;&gt; or in, with one optional order by, and throws FormatException on any other
        /// text; the selected columns go unused. The real store runs full WIQL.
        /// </summary>
        public WorkItemCollection Query(string wiql, IDictionary context)
        {
            Match query = Wiql.Match(wiql);
            if (!query.Success)
                throw new FormatException("The stand-in cannot run this WIQL: " + wiql);
            IEnumerable<WorkItem> result = items;
            foreach (Match condition in Regex.Matches(query.Groups["where"].Value, Condition, RegexOptions.IgnoreCase))
            {
                string field = condition.Groups[1].Value, value = condition.Groups[3].Value;
                bool equal = condition.Groups[2].Value != "<>";
                List<string> values = (value.StartsWith("(") ? value.Trim('(', ')').Split(',') : new[] { value })
                    .Select(v => v.Trim()).Where(v => v != "").Select(v => Value(v, context)).ToList();
                result = result.Where(w => values.Any(v => string.Equals(w[field], v, StringComparison.OrdinalIgnoreCase)) == equal);
            }
            string order = query.Groups["order"].Value;
            if (order != "")
            {
                Func<WorkItem, string> key = w => order.Equals("System.Id", StringComparison.OrdinalIgnoreCase) ? w.Id.ToString("D10") : w[order];
                result = query.Groups["direction"].Value.ToLower() == "desc"
                    ? result.OrderByDescending(key, StringComparer.OrdinalIgnoreCase)
                    : result.OrderBy(key, StringComparer.OrdinalIgnoreCase);
            }
            return new WorkItemCollection(result.ToList());
        }

        static string Value(string text, IDictionary context)
        {
            if (text.StartsWith("@"))
                return context[text.Substring(1)]?.ToString() ?? throw new FormatException("No value for " + text);
            if (text.StartsWith("'") && text.EndsWith("'") && text.Length > 1)
                return text.Substring(1, text.Length - 2);
            return int.TryParse(text, out _) ? text : throw new FormatException("Not a WIQL value: " + text);
        }
    }

    public class WorkItemCollection : ReadOnlyCollection<WorkItem>
    {
        internal WorkItemCollection(IList<WorkItem> items) : base(items) { }
    }

    public class WorkItem
    {
        readonly XElement fields;

        internal WorkItem(XElement fields)
        {
            this.fields = fields;
            // Links added to this list take effect at once, with no save, whereas the real work
            // item needs Save for link changes.
            Links = ((string)fields.Attribute("Links") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => new ExternalLink(id.StartsWith("vstfs:") ? id : ExternalLink.ChangesetUri + id)).ToList();
        }

        public int Id => (int)fields.Attribute("Id");
        public string Title => this["System.Title"];
        public List<ExternalLink> Links { get; }

        internal string this[string field] =>
            fields.Attributes().FirstOrDefault(a => string.Equals("System." + a.Name.LocalName, field, StringComparison.OrdinalIgnoreCase))?.Value ?? "";
    }

    public class ExternalLink
    {
        internal const string ChangesetUri = "vstfs:///VersionControl/Changeset/";

        internal ExternalLink(string uri)
        {
            LinkedArtifactUri = uri;
        }

        public string LinkedArtifactUri { get; }
    }

    public class QueryDefinition
    {
        public QueryDefinition(string name, string queryText)
        {
            QueryText = queryText;
        }

        public string QueryText { get; }
    }

    public class Project { }
}
