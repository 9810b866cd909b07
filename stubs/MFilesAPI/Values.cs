// Working replacement of the M-Files client and vault server interop (Interop.MFilesAPI), written
// for IxreDex: typed values, property values, lookups and object identities. Collections that the
// add-in indexes are 1-based, as in COM.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MFilesAPI
{
    /// <summary>The COM collections the add-in walks: Count, a 1-based indexer and enumeration.</summary>
    public abstract class OneBasedCollection<T> : IEnumerable
    {
        internal readonly List<T> Items = new List<T>();

        public int Count => Items.Count;

        public T this[int index] => Items[index - 1];

        public IEnumerator GetEnumerator() => Items.GetEnumerator();

        /// <summary>Index -1 (or past the end) appends; otherwise inserts at that 0-based index.</summary>
        internal void Insert(int index, T item)
        {
            if (index < 0 || index >= Items.Count)
            {
                Items.Add(item);
            }
            else
            {
                Items.Insert(index, item);
            }
        }
    }

    /// <summary>Opaque to the add-in; carried into SetValue for ACL defaults.</summary>
    public class AccessControlList
    {
    }

    public class ObjID
    {
        public int ID { get; set; }

        public int Type { get; set; }
    }

    public class ObjIDClass : ObjID
    {
    }

    public class ObjVer
    {
        private ObjID objID = new ObjID();

        public ObjID ObjID
        {
            get => objID;
            set => objID = value ?? new ObjID();
        }

        public int ID => objID.ID;

        public int Type
        {
            get => objID.Type;
            set => objID.Type = value;
        }

        /// <summary>-1 means the latest version.</summary>
        internal int Version { get; set; } = -1;

        internal static ObjVer Of(int type, int id, int version)
        {
            return new ObjVer { ObjID = new ObjID { ID = id, Type = type }, Version = version };
        }
    }

    public class ObjVers : OneBasedCollection<ObjVer>
    {
    }

    /// <summary>Opaque to the add-in: which file of an object, in which version.</summary>
    public class FileVer
    {
        /// <summary>
        /// ID and Version are hidden from callers in this stub, while M-Files exposes both as
        /// public properties of FileVer.
        /// </summary>
        internal int ID { get; set; }

        internal int Version { get; set; }
    }

    /// <summary>
    /// ObjectType cannot be read or set by callers in this stub, unlike M-Files, where it is a
    /// public property of Lookup.
    /// </summary>
    public class Lookup
    {
        public int Item { get; set; }

        /// <summary>Filled by the vault from the property's value list.</summary>
        internal int ObjectType { get; set; }

        public int Version { get; set; } = -1;

        public string DisplayValue { get; set; } = string.Empty;

        public ObjVer GetAsObjVer() => ObjVer.Of(ObjectType, Item, Version);

        internal Lookup Copy()
        {
            return new Lookup { Item = Item, ObjectType = ObjectType, Version = Version, DisplayValue = DisplayValue };
        }
    }

    public class Lookups : OneBasedCollection<Lookup>
    {
        public void Add(int index, Lookup item)
        {
            Insert(index, item ?? throw new ArgumentNullException(nameof(item)));
        }
    }

    /// <summary>
    /// A value of one data type. The value is held in one canonical CLR form per type: string,
    /// int, long, double, bool, DateTime (UTC for timestamps), TimeSpan, a list of lookups for
    /// both lookup types, or an AccessControlList; null is the NULL value.
    /// </summary>
    public class TypedValue
    {
        private object value;

        public MFDataType DataType { get; private set; } = MFDataType.MFDatatypeUninitialized;

        internal object Raw => value;

        internal bool IsNull => value == null
            || (value is string text && text.Length == 0)
            || (value is List<Lookup> lookups && lookups.Count == 0);

        internal List<Lookup> LookupItems => value as List<Lookup> ?? new List<Lookup>();

        public void SetValue(MFDataType dataType, object newValue)
        {
            object converted = Convert(dataType, newValue);
            DataType = dataType;
            value = converted;
        }

        public void SetValueToNULL(MFDataType dataType)
        {
            DataType = dataType;
            value = null;
        }

        public void SetValueToMultiSelectLookup(Lookups lookups)
        {
            SetValue(MFDataType.MFDatatypeMultiSelectLookup, lookups);
        }

        public Lookup GetValueAsLookup()
        {
            if (DataType != MFDataType.MFDatatypeLookup)
            {
                throw new InvalidOperationException($"The value is of type {DataType}, not a lookup.");
            }

            return LookupItems.FirstOrDefault();
        }

        public Lookups GetValueAsLookups()
        {
            if (DataType != MFDataType.MFDatatypeLookup && DataType != MFDataType.MFDatatypeMultiSelectLookup)
            {
                throw new InvalidOperationException($"The value is of type {DataType}, not a lookup.");
            }

            var result = new Lookups();
            result.Items.AddRange(LookupItems);
            return result;
        }

        public int GetLookupID()
        {
            Lookup lookup = GetValueAsLookup();
            if (lookup == null)
            {
                throw new InvalidOperationException("The lookup value is empty.");
            }

            return lookup.Item;
        }

        public string GetValueAsLocalizedText() => AsText(true);

        public string GetValueAsUnlocalizedText() => AsText(false);

        internal TypedValue Copy()
        {
            var copy = new TypedValue { DataType = DataType };
            copy.value = value is List<Lookup> lookups ? lookups.Select(x => x.Copy()).ToList() : value;
            return copy;
        }

        private string AsText(bool localized)
        {
            CultureInfo culture = localized ? CultureInfo.CurrentCulture : CultureInfo.InvariantCulture;
            switch (value)
            {
                case null:
                    return string.Empty;
                case List<Lookup> lookups:
                    return string.Join("; ", lookups.Select(x => x.DisplayValue));
                case bool flag:
                    return localized ? (flag ? "Yes" : "No") : (flag ? "true" : "false");
                case DateTime time when DataType == MFDataType.MFDatatypeDate:
                    return time.ToString(localized ? "d" : "yyyy-MM-dd", culture);
                case DateTime time:
                    return localized ? time.ToLocalTime().ToString("g", culture) : time.ToString("yyyy-MM-dd HH:mm:ss", culture);
                case IFormattable formattable:
                    return formattable.ToString(null, culture);
                default:
                    return value is AccessControlList ? string.Empty : value.ToString();
            }
        }

        /// <summary>Converts what callers pass to the canonical form of the data type, or throws.</summary>
        private static object Convert(MFDataType dataType, object input)
        {
            if (input == null || input is DBNull)
            {
                return null;
            }

            CultureInfo invariant = CultureInfo.InvariantCulture;
            try
            {
                switch (dataType)
                {
                    case MFDataType.MFDatatypeText:
                    case MFDataType.MFDatatypeMultiLineText:
                        return input is IFormattable formattable ? formattable.ToString(null, invariant) : input.ToString();
                    case MFDataType.MFDatatypeInteger:
                        return System.Convert.ToInt32(input, invariant);
                    case MFDataType.MFDatatypeInteger64:
                        return System.Convert.ToInt64(input, invariant);
                    case MFDataType.MFDatatypeFloating:
                        return System.Convert.ToDouble(input, invariant);
                    case MFDataType.MFDatatypeBoolean:
                        return System.Convert.ToBoolean(input, invariant);
                    case MFDataType.MFDatatypeDate:
                        return DateTime.SpecifyKind((input is DateTime date ? date : ToDateTime(input)).Date, DateTimeKind.Unspecified);
                    case MFDataType.MFDatatypeTime:
                        return input is TimeSpan span ? span
                            : input is string spanText ? TimeSpan.Parse(spanText, invariant)
                            : ToDateTime(input).TimeOfDay;
                    case MFDataType.MFDatatypeTimestamp:
                    case MFDataType.MFDatatypeFILETIME:
                        return input is long fileTime ? DateTime.FromFileTimeUtc(fileTime) : ToDateTime(input);
                    case MFDataType.MFDatatypeLookup:
                    case MFDataType.MFDatatypeMultiSelectLookup:
                        List<Lookup> lookups = ToLookups(input);
                        if (dataType == MFDataType.MFDatatypeLookup && lookups.Count > 1)
                        {
                            throw new ArgumentException("A single lookup cannot hold several items.");
                        }

                        return lookups;
                    case MFDataType.MFDatatypeACL:
                        return input as AccessControlList ?? throw new ArgumentException("Not an access control list.");
                    default:
                        return input;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                throw new ArgumentException($"A value of {input.GetType().Name} cannot be stored as {dataType}.", ex);
            }
        }

        private static DateTime ToDateTime(object input)
        {
            DateTime time = input is string text
                ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
                : System.Convert.ToDateTime(input, CultureInfo.InvariantCulture);
            return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
        }

        private static List<Lookup> ToLookups(object input)
        {
            switch (input)
            {
                case Lookup lookup:
                    return new List<Lookup> { lookup.Copy() };
                case Lookups lookups:
                    return lookups.Items.Select(x => x.Copy()).ToList();
                case List<Lookup> list:
                    return list.Select(x => x.Copy()).ToList();
                case IEnumerable items when !(input is string):
                    return items.Cast<object>().Select(x => new Lookup { Item = System.Convert.ToInt32(x, CultureInfo.InvariantCulture) }).ToList();
                case string text when !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out _):
                    // A lookup by name only, as a search condition compares it by display text.
                    return new List<Lookup> { new Lookup { Item = -1, DisplayValue = text } };
                default:
                    return new List<Lookup> { new Lookup { Item = System.Convert.ToInt32(input, CultureInfo.InvariantCulture) } };
            }
        }
    }

    public class PropertyValue
    {
        private TypedValue typedValue = new TypedValue();

        public int PropertyDef { get; set; }

        /// <summary>Value and TypedValue are the same instance.</summary>
        public TypedValue Value
        {
            get => typedValue;
            set => typedValue = value ?? new TypedValue();
        }

        public TypedValue TypedValue
        {
            get => typedValue;
            set => typedValue = value ?? new TypedValue();
        }

        public string GetValueAsLocalizedText() => typedValue.GetValueAsLocalizedText();

        public string GetValueAsUnlocalizedText() => typedValue.GetValueAsUnlocalizedText();

        internal PropertyValue Copy() => new PropertyValue { PropertyDef = PropertyDef, typedValue = typedValue.Copy() };
    }

    public class PropertyValues : OneBasedCollection<PropertyValue>
    {
        /// <summary>Index -1 (or past the end) appends; a null value is ignored.</summary>
        public void Add(int index, PropertyValue propertyValue)
        {
            if (propertyValue != null)
            {
                Insert(index, propertyValue);
            }
        }

        /// <summary>1-based position of the first value of the property, or -1.</summary>
        public int IndexOf(int propertyDef)
        {
            int index = Items.FindIndex(x => x.PropertyDef == propertyDef);
            return index < 0 ? -1 : index + 1;
        }

        public PropertyValue SearchForProperty(int propertyDef)
        {
            // A missing property throws KeyNotFoundException in this stub; M-Files also throws,
            // but with a COMException.
            return Items.FirstOrDefault(x => x.PropertyDef == propertyDef)
                ?? throw new KeyNotFoundException($"Property {propertyDef} is not among the property values.");
        }

        public PropertyValues Clone()
        {
            var clone = new PropertyValues();
            clone.Items.AddRange(Items.Select(x => x.Copy()));
            return clone;
        }
    }

    public class PropertyValuesOfMultipleObjects : OneBasedCollection<PropertyValues>
    {
    }

    public class PropertyValueForDisplay
    {
        public int PropertyDef { get; internal set; }

        public string PropertyDefName { get; internal set; }

        public TypedValue PropertyValue { get; internal set; }
    }

    public class PropertyValuesForDisplay : OneBasedCollection<PropertyValueForDisplay>
    {
    }
}
