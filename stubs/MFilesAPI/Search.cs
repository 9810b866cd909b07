// Working replacement of the M-Files client and vault server interop (Interop.MFilesAPI), written
// for IxreDex: search conditions and their evaluation against the stored objects, search results,
// and temporary search views with their location in the client's M: drive.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MFilesAPI
{
    /// <summary>Never built by the add-in; a class so that null binds.</summary>
    public class DataFunctionCall
    {
    }

    public class Expression
    {
        internal enum Kinds
        {
            None,
            Property,
            Status,
            AnyField,
            ValueListItem
        }

        internal Kinds Kind { get; private set; }

        internal int PropertyDef { get; private set; }

        internal MFStatusType Status { get; private set; }

        internal MFFullTextSearchFlags FullTextFlags { get; private set; }

        /// <summary>
        /// This stub keeps only the property ID and ignores parentChildBehavior and
        /// dataFunctionCall, so a condition with a data function compares the whole stored value,
        /// unlike M-Files, which applies the function to the value first.
        /// </summary>
        public void SetPropertyValueExpression(int propertyDef, MFParentChildBehavior parentChildBehavior, DataFunctionCall dataFunctionCall)
        {
            Kind = Kinds.Property;
            PropertyDef = propertyDef;
        }

        /// <summary>
        /// The dataFunctionCall argument is ignored here too, so the status value is compared as it
        /// stands rather than through a data function as in M-Files.
        /// </summary>
        public void SetStatusValueExpression(MFStatusType statusType, DataFunctionCall dataFunctionCall)
        {
            Kind = Kinds.Status;
            Status = statusType;
        }

        public void SetAnyFieldExpression(MFFullTextSearchFlags fullTextSearchFlags)
        {
            Kind = Kinds.AnyField;
            FullTextFlags = fullTextSearchFlags;
        }

        /// <summary>Only the item's ID (MFValueListItemPropertyDefID) is known here.</summary>
        public void SetValueListItemExpression(MFValueListItemPropertyDef propertyDef, MFParentChildBehavior parentChildBehavior, DataFunctionCall dataFunctionCall)
        {
            // The propertyDef argument is dropped, so every value list item condition compares the
            // item ID, whereas M-Files compares whichever item property is named, such as the name
            // or the owner.
            Kind = Kinds.ValueListItem;
        }
    }

    public class SearchCondition
    {
        public MFConditionType ConditionType { get; set; } = MFConditionType.MFConditionTypeEqual;

        public Expression Expression { get; set; } = new Expression();

        public TypedValue TypedValue { get; set; } = new TypedValue();
    }

    public class SearchConditionClass : SearchCondition
    {
    }

    public class SearchConditions : OneBasedCollection<SearchCondition>
    {
        /// <summary>Index -1 (or past the end) appends; otherwise inserts at that 0-based index.</summary>
        public void Add(int index, SearchCondition condition)
        {
            Insert(index, condition ?? throw new ArgumentNullException(nameof(condition)));
        }
    }

    public class SearchConditionsClass : SearchConditions
    {
    }

    public class SearchConditionEx
    {
        internal SearchCondition Condition { get; private set; }

        internal bool Enabled { get; private set; }

        public void Set(SearchCondition condition, bool enabled, bool ignored, bool specialNull)
        {
            Condition = condition;
            Enabled = enabled && !ignored;
        }
    }

    public class SearchCriteria
    {
        public SearchConditionEx FirstCondition { get; set; }

        public SearchConditionEx SecondCondition { get; set; }

        public SearchConditionEx ObjectTypeCondition { get; set; }

        public bool ExpandUI { get; set; }

        public MFSearchFlags SearchFlags { get; set; }

        public MFFullTextSearchFlags FullTextSearchFlags { get; set; }

        internal IEnumerable<SearchCondition> Conditions =>
            new[] { FirstCondition, SecondCondition, ObjectTypeCondition }.Where(x => x?.Condition != null && x.Enabled).Select(x => x.Condition);
    }

    public class SearchCriteriaClass : SearchCriteria
    {
    }

    public class View
    {
        public int ID { get; internal set; }

        public string Name { get; set; }
    }

    public class ViewClass : View
    {
    }

    public class ObjectSearchResults : OneBasedCollection<ObjectVersion>
    {
        /// <summary>True when more objects matched than the search was allowed to return.</summary>
        public bool MoreResults { get; internal set; }

        public ObjectVersions ObjectVersions => GetAsObjectVersions();

        public ObjectVersions GetAsObjectVersions()
        {
            var versions = new ObjectVersions();
            versions.Items.AddRange(Items);
            return versions;
        }
    }

    public class ObjectSearchOperations
    {
        private readonly Vault vault;

        internal ObjectSearchOperations(Vault vault)
        {
            this.vault = vault;
        }

        public ObjectSearchResults SearchForObjectsByConditions(SearchConditions searchConditions, MFSearchFlags searchFlags, bool sortResults)
        {
            return SearchForObjectsByConditionsEx(searchConditions, searchFlags, sortResults, 0, 0);
        }

        /// <summary>
        /// The latest versions of the objects that meet every condition, ordered by object type
        /// and ID; at most maxResultCount of them (0: no limit).
        /// </summary>
        public ObjectSearchResults SearchForObjectsByConditionsEx(SearchConditions searchConditions, MFSearchFlags searchFlags, bool sortResults,
            int maxResultCount, int searchTimeoutInSeconds)
        {
            // The searchFlags, sortResults and searchTimeoutInSeconds arguments are ignored:
            // results always come back ordered by object type and then ID and no timeout ends the
            // search, unlike M-Files, where sortResults set to false leaves the order unspecified.
            List<SearchCondition> conditions = searchConditions?.Items.ToList() ?? new List<SearchCondition>();
            return vault.Read(data =>
            {
                List<ObjectData> hits = Search.Find(data, conditions).ToList();
                var results = new ObjectSearchResults { MoreResults = maxResultCount > 0 && hits.Count > maxResultCount };
                results.Items.AddRange(hits.Take(maxResultCount > 0 ? maxResultCount : hits.Count).Select(data.Snapshot));
                return results;
            });
        }
    }

    public class ViewOperations
    {
        private readonly Vault vault;

        internal ViewOperations(Vault vault)
        {
            this.vault = vault;
        }

        /// <summary>Keeps the view and its criteria for this session and gives it an ID.</summary>
        public View AddTemporarySearchViewEx(View view, SearchCriteria searchCriteria, bool temporary)
        {
            VaultSession session = vault.Session;
            lock (session)
            {
                var added = new View { ID = session.NextViewId++, Name = view?.Name ?? string.Empty };
                session.Views[added.ID] = (added, searchCriteria ?? new SearchCriteria());
                return new View { ID = added.ID, Name = added.Name };
            }
        }

        /// <summary>The view's folder in the M-Files drive, e.g. M:\Vault name\View name.</summary>
        public string GetViewLocationInClient(int view, bool includeName)
        {
            VaultSession session = vault.Session;
            View found;
            lock (session)
            {
                found = session.Views.TryGetValue(view, out var entry)
                    ? entry.View
                    : throw Store.Error($"The view {view} does not exist.");
            }

            string folder = includeName ? found.Name : found.ID.ToString(CultureInfo.InvariantCulture);
            // The client's drive path, with forward slashes: Mono's Process.Start reads a backslash
            // in the arguments it hands to explorer.exe as an escape.
            return $"M:/{Search.PathPart(vault.Name)}/{Search.PathPart(folder)}";
        }
    }

    /// <summary>Evaluates the add-in's search conditions against stored objects.</summary>
    internal static class Search
    {
        private static readonly Regex Phrases = new Regex("\"([^\"]*)\"|(\\S+)", RegexOptions.Compiled);

        /// <summary>
        /// Objects meeting every condition; deleted objects take part only when a condition on
        /// the deleted status asks for them.
        /// </summary>
        internal static IEnumerable<ObjectData> Find(VaultData data, List<SearchCondition> conditions)
        {
            bool deletedAsked = conditions.Any(x => x.Expression.Kind == Expression.Kinds.Status && x.Expression.Status == MFStatusType.MFStatusTypeDeleted);
            return data.Objects
                .Where(item => (deletedAsked || !item.Deleted) && conditions.All(condition => Matches(data, item, condition)))
                .OrderBy(x => x.Type)
                .ThenBy(x => x.Id);
        }

        internal static bool Matches(VaultData data, ObjectData item, SearchCondition condition)
        {
            Expression expression = condition.Expression;
            switch (expression.Kind)
            {
                case Expression.Kinds.Status when expression.Status == MFStatusType.MFStatusTypeDeleted:
                    return Holds(condition.ConditionType, item.Deleted == Convert.ToBoolean(condition.TypedValue.Raw ?? false, CultureInfo.InvariantCulture));
                case Expression.Kinds.Status when expression.Status == MFStatusType.MFStatusTypeObjectTypeID:
                    return Holds(condition.ConditionType, Items(condition.TypedValue).Contains(item.Type));
                case Expression.Kinds.Property:
                    PropertyValue stored = item.Property(expression.PropertyDef);
                    return Compare(condition, stored == null ? null : data.Render(stored).Value);
                case Expression.Kinds.AnyField:
                    return MatchesAnyField(data, item, condition);
                case Expression.Kinds.ValueListItem:
                    return MatchesItem(condition, item.Id, item.Title);
                default:
                    throw new NotSupportedException($"Search conditions on {expression.Kind} {expression.Status} are not supported.");
            }
        }

        /// <summary>A condition on a value list item (its ID), used for objects and value list items alike.</summary>
        internal static bool MatchesItem(SearchCondition condition, int id, string name)
        {
            if (condition.Expression.Kind != Expression.Kinds.ValueListItem)
            {
                throw new NotSupportedException("Value list items are searched by their ID only.");
            }

            var value = new TypedValue();
            value.SetValue(MFDataType.MFDatatypeInteger, id);
            return Compare(condition, value);
        }

        /// <summary>A name made fit for one segment of a Windows path.</summary>
        internal static string PathPart(string name)
        {
            return string.Concat((name ?? string.Empty).Select(c => c < ' ' || "\\/:*?\"<>|".IndexOf(c) >= 0 ? '_' : c));
        }

        private static bool Holds(MFConditionType type, bool equal)
        {
            switch (type)
            {
                case MFConditionType.MFConditionTypeEqual:
                    return equal;
                case MFConditionType.MFConditionTypeNotEqual:
                    return !equal;
                default:
                    throw new NotSupportedException($"{type} is not supported on this expression.");
            }
        }

        private static List<int> Items(TypedValue value)
        {
            return value.Raw is List<Lookup> lookups
                ? lookups.Select(x => x.Item).ToList()
                : new List<int> { Convert.ToInt32(value.Raw, CultureInfo.InvariantCulture) };
        }

        /// <summary>Compares a property's value (null when the object lacks it) with the condition's value.</summary>
        private static bool Compare(SearchCondition condition, TypedValue actual)
        {
            TypedValue wanted = condition.TypedValue;
            bool missing = actual == null || actual.IsNull;
            switch (condition.ConditionType)
            {
                case MFConditionType.MFConditionTypeEqual:
                    return wanted.IsNull ? missing : !missing && AreEqual(actual, wanted);
                case MFConditionType.MFConditionTypeNotEqual:
                    return wanted.IsNull ? !missing : missing || !AreEqual(actual, wanted);
                case MFConditionType.MFConditionTypeGreaterThanOrEqual:
                    return !missing && !wanted.IsNull && Order(actual, wanted) >= 0;
                case MFConditionType.MFConditionTypeContains:
                    return !missing && Text(actual).IndexOf(Text(wanted), StringComparison.OrdinalIgnoreCase) >= 0;
                case MFConditionType.MFConditionTypeStartsWith:
                    return !missing && Text(actual).StartsWith(Text(wanted), StringComparison.OrdinalIgnoreCase);
                case MFConditionType.MFConditionTypeMatchesWildcardPattern:
                    string pattern = "^" + Regex.Escape(Text(wanted)).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                    return !missing && Regex.IsMatch(Text(actual), pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                default:
                    throw new NotSupportedException($"{condition.ConditionType} is not supported.");
            }
        }

        private static bool AreEqual(TypedValue actual, TypedValue wanted)
        {
            if (actual.Raw is List<Lookup> actualLookups && wanted.Raw is List<Lookup> wantedLookups && wantedLookups.All(x => x.Item >= 0))
            {
                return wantedLookups.Any(x => actualLookups.Any(y => y.Item == x.Item));
            }

            if (actual.Raw is string || wanted.Raw is string || actual.Raw is List<Lookup> || wanted.Raw is List<Lookup>)
            {
                return string.Equals(Text(actual), Text(wanted), StringComparison.OrdinalIgnoreCase);
            }

            return Order(actual, wanted) == 0;
        }

        private static int Order(TypedValue actual, TypedValue wanted)
        {
            object left = actual.Raw;
            object right = wanted.Raw;
            if (left is DateTime || right is DateTime)
            {
                return Convert.ToDateTime(left, CultureInfo.InvariantCulture).CompareTo(Convert.ToDateTime(right, CultureInfo.InvariantCulture));
            }

            if (IsNumber(left) && IsNumber(right))
            {
                return Convert.ToDecimal(left, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(right, CultureInfo.InvariantCulture));
            }

            if (left is bool leftFlag && right is bool rightFlag)
            {
                return leftFlag.CompareTo(rightFlag);
            }

            return string.Compare(Text(actual), Text(wanted), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsNumber(object value) => value is int || value is long || value is double;

        private static string Text(TypedValue value) => value.GetValueAsUnlocalizedText();

        /// <summary>
        /// Full text over every property value, the file names and (when asked for) the files'
        /// text: any of the words or quoted phrases, without regard to case.
        /// </summary>
        private static bool MatchesAnyField(VaultData data, ObjectData item, SearchCondition condition)
        {
            List<string> phrases = Phrases.Matches(Text(condition.TypedValue)).Cast<Match>()
                .Select(x => x.Groups[1].Success ? x.Groups[1].Value : x.Groups[2].Value)
                .Where(x => x.Length > 0)
                .ToList();
            if (phrases.Count == 0)
            {
                return true;
            }

            var texts = item.Properties.Select(x => Text(data.Render(x).Value))
                .Concat(item.Files.Select(x => $"{x.Title}.{x.Extension}"));
            if ((condition.Expression.FullTextFlags & MFFullTextSearchFlags.MFFullTextSearchFlagContents) != 0)
            {
                texts = texts.Concat(item.Files.Select(x => Encoding.UTF8.GetString(x.Bytes)));
            }

            List<string> all = texts.ToList();
            bool found = phrases.Any(phrase => all.Any(text => text.IndexOf(phrase, StringComparison.OrdinalIgnoreCase) >= 0));
            return condition.ConditionType == MFConditionType.MFConditionTypeNotEqual ? !found : found;
        }
    }
}
