// Working replacement of the M-Files client and vault server interop (Interop.MFilesAPI), written
// for IxreDex: the vault store. Vaults, their structure, objects with file bytes (base64) and named
// values live in one JSON data file: vaults.json beside this assembly, or the file named by the
// environment variable IXREDEX_MFILES_DATA. Every change is written back at once, and a file
// changed by someone else is read again before the next call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace MFilesAPI
{
    internal sealed class DataFile
    {
        public string ClientVersion { get; set; }

        public List<VaultData> Vaults { get; set; } = new List<VaultData>();
    }

    internal sealed class ObjTypeData
    {
        public int Id { get; set; }

        public string NameSingular { get; set; }

        public bool CanHaveFiles { get; set; }

        public int DefaultPropertyDef { get; set; }

        /// <summary>The property by which objects of subtypes name their owner of this type; -1 if none.</summary>
        public int OwnerPropertyDef { get; set; } = -1;

        /// <summary>Null for a type without an owner.</summary>
        public int? OwnerType { get; set; }
    }

    internal sealed class ValueListData
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public List<ValueListItemData> Items { get; set; } = new List<ValueListItemData>();
    }

    internal sealed class ValueListItemData
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }

    internal sealed class ClassData
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public int ObjectType { get; set; }

        public List<AssociatedPropertyData> Properties { get; set; } = new List<AssociatedPropertyData>();
    }

    internal sealed class AssociatedPropertyData
    {
        public int PropertyDef { get; set; }

        public bool Required { get; set; }
    }

    internal sealed class PropertyDefData
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public MFDataType DataType { get; set; }

        /// <summary>The object type or value list a lookup points at; 0 for other data types.</summary>
        public int ValueList { get; set; }
    }

    internal sealed class FileData
    {
        public int Id { get; set; }

        public int Version { get; set; } = 1;

        public string Title { get; set; }

        public string Extension { get; set; }

        public string Content { get; set; } = string.Empty;

        /// <summary>While the object is checked out: the local copy whose bytes check-in takes.</summary>
        public string WorkingPath { get; set; }

        internal byte[] Bytes => System.Convert.FromBase64String(Content ?? string.Empty);
    }

    internal sealed class ObjectData
    {
        public int Type { get; set; }

        public int Id { get; set; }

        public string Guid { get; set; }

        public int Version { get; set; } = 1;

        public bool Deleted { get; set; }

        public bool CheckedOut { get; set; }

        public bool SingleFile { get; set; }

        public List<PropertyValue> Properties { get; set; } = new List<PropertyValue>();

        public List<FileData> Files { get; set; } = new List<FileData>();

        /// <summary>The state before check-out, which undoing the check-out restores.</summary>
        public ObjectData BeforeCheckOut { get; set; }

        internal PropertyValue Property(int propertyDef) => Properties.FirstOrDefault(x => x.PropertyDef == propertyDef);

        internal string Title => Property(0)?.Value.GetValueAsUnlocalizedText() ?? string.Empty;

        internal int Class => Property(100)?.Value.LookupItems.FirstOrDefault()?.Item ?? -1;

        internal void SetProperty(PropertyValue value)
        {
            Properties.RemoveAll(x => x.PropertyDef == value.PropertyDef);
            Properties.Add(value);
        }

        internal ObjectData Copy()
        {
            return new ObjectData
            {
                Type = Type,
                Id = Id,
                Guid = Guid,
                Version = Version,
                Deleted = Deleted,
                CheckedOut = CheckedOut,
                SingleFile = SingleFile,
                Properties = Properties.Select(x => x.Copy()).ToList(),
                Files = Files.Select(x => new FileData { Id = x.Id, Version = x.Version, Title = x.Title, Extension = x.Extension, Content = x.Content }).ToList()
            };
        }
    }

    internal sealed class VaultData
    {
        public string Guid { get; set; }

        public string Name { get; set; }

        public string ServerVersion { get; set; }

        public MFLicenseType LicenseType { get; set; }

        /// <summary>The logged-in user: an item of the users value list (6).</summary>
        public int UserId { get; set; }

        public List<ObjTypeData> ObjectTypes { get; set; } = new List<ObjTypeData>();

        public List<ValueListData> ValueLists { get; set; } = new List<ValueListData>();

        public List<ClassData> Classes { get; set; } = new List<ClassData>();

        public List<PropertyDefData> PropertyDefs { get; set; } = new List<PropertyDefData>();

        /// <summary>Namespace, then name: JSON integers read back as Int32, true/false as Boolean, strings as String.</summary>
        public Dictionary<string, Dictionary<string, object>> NamedValues { get; set; } = new Dictionary<string, Dictionary<string, object>>();

        public List<ObjectData> Objects { get; set; } = new List<ObjectData>();

        internal const int ClassesValueList = 1;

        internal ObjTypeData ObjectType(int id)
        {
            return ObjectTypes.FirstOrDefault(x => x.Id == id) ?? throw Store.Error($"Object type {id} does not exist in vault {Name}.");
        }

        internal PropertyDefData PropertyDef(int id)
        {
            return PropertyDefs.FirstOrDefault(x => x.Id == id) ?? throw Store.Error($"Property definition {id} does not exist in vault {Name}.");
        }

        internal ClassData Class(int id)
        {
            return Classes.FirstOrDefault(x => x.Id == id) ?? throw Store.Error($"Class {id} does not exist in vault {Name}.");
        }

        internal ObjectData FindObject(int type, int id) => Objects.FirstOrDefault(x => x.Type == type && x.Id == id);

        internal ObjectData Object(int type, int id)
        {
            return FindObject(type, id) ?? throw Store.Error($"Object {type}-{id} does not exist in vault {Name}.");
        }

        internal ObjectData Object(ObjID objID) => Object((objID ?? throw new ArgumentNullException(nameof(objID))).Type, objID.ID);

        internal ObjectData Object(ObjVer objVer) => Object((objVer ?? throw new ArgumentNullException(nameof(objVer))).ObjID);

        /// <summary>The items of a value list or object type: (ID, name) of each one not deleted.</summary>
        internal IEnumerable<(int Id, string Name)> ValueListItems(int valueList)
        {
            if (valueList == ClassesValueList)
            {
                return Classes.Select(x => (x.Id, x.Name));
            }

            ValueListData list = ValueLists.FirstOrDefault(x => x.Id == valueList);
            if (list != null)
            {
                return list.Items.Select(x => (x.Id, x.Name));
            }

            return Objects.Where(x => x.Type == valueList && !x.Deleted).Select(x => (x.Id, x.Title));
        }

        internal string DisplayValue(int valueList, int item)
        {
            if (valueList == ClassesValueList)
            {
                return Classes.FirstOrDefault(x => x.Id == item)?.Name ?? string.Empty;
            }

            ValueListData list = ValueLists.FirstOrDefault(x => x.Id == valueList);
            if (list != null)
            {
                return list.Items.FirstOrDefault(x => x.Id == item)?.Name ?? string.Empty;
            }

            return FindObject(valueList, item)?.Title ?? string.Empty;
        }

        /// <summary>
        /// Takes a caller's property value into the store: the property must exist, the value is
        /// converted to its data type, and lookups get the object type of the property's value list.
        /// </summary>
        internal PropertyValue Ingest(PropertyValue input)
        {
            PropertyDefData def = PropertyDef(input.PropertyDef);
            TypedValue source = input.Value;
            var value = new PropertyValue { PropertyDef = def.Id };
            if (source.Raw == null || source.DataType == MFDataType.MFDatatypeUninitialized)
            {
                value.Value.SetValueToNULL(def.DataType);
            }
            else
            {
                value.Value.SetValue(def.DataType, source.Raw);
            }

            foreach (Lookup lookup in value.Value.LookupItems)
            {
                if (lookup.Item < 0)
                {
                    throw Store.Error($"A lookup in property {def.Name} names no item.");
                }

                lookup.ObjectType = def.ValueList;
                lookup.Version = -1;
                lookup.DisplayValue = string.Empty;
            }

            return value;
        }

        /// <summary>A copy of a stored value for a caller, with lookups showing their target's name.</summary>
        internal PropertyValue Render(PropertyValue stored)
        {
            PropertyValue value = stored.Copy();
            foreach (Lookup lookup in value.Value.LookupItems)
            {
                lookup.DisplayValue = DisplayValue(lookup.ObjectType, lookup.Item);
            }

            return value;
        }

        internal PropertyValues RenderAll(ObjectData data)
        {
            var values = new PropertyValues();
            values.Items.AddRange(data.Properties.Select(Render));
            return values;
        }

        internal void Stamp(ObjectData data, bool created)
        {
            DateTime now = DateTime.UtcNow;
            var stamps = new List<(int Def, MFDataType Type, object Value)>
            {
                (21, MFDataType.MFDatatypeTimestamp, now),
                (23, MFDataType.MFDatatypeLookup, UserId)
            };
            if (created)
            {
                stamps.Add((20, MFDataType.MFDatatypeTimestamp, now));
                stamps.Add((25, MFDataType.MFDatatypeLookup, UserId));
            }

            foreach (var stamp in stamps.Where(x => PropertyDefs.Any(d => d.Id == x.Def)))
            {
                var value = new PropertyValue { PropertyDef = stamp.Def };
                value.Value.SetValue(stamp.Type, stamp.Value);
                data.SetProperty(Ingest(value));
            }
        }

        internal ObjectVersion Snapshot(ObjectData data)
        {
            ObjectFiles files = new ObjectFiles();
            files.Items.AddRange(data.Files.Select(x => new ObjectFile { FileVer = new FileVer { ID = x.Id, Version = x.Version }, Extension = x.Extension }));
            PropertyValue modified = data.Property(21);
            return new ObjectVersion
            {
                ObjVer = ObjVer.Of(data.Type, data.Id, data.Version),
                OriginalObjID = new ObjID { ID = data.Id, Type = data.Type },
                Title = data.Title,
                Class = data.Class,
                ObjectGUID = data.Guid,
                Deleted = data.Deleted,
                ObjectCheckedOut = data.CheckedOut,
                SingleFile = data.SingleFile,
                LastModifiedUtc = modified?.Value.Raw is DateTime lastModified ? lastModified : default,
                Files = files
            };
        }

        internal ObjectVersionAndProperties SnapshotWithProperties(ObjectData data)
        {
            ObjectVersion version = Snapshot(data);
            return new ObjectVersionAndProperties { ObjVer = version.ObjVer, VersionData = version, Properties = RenderAll(data) };
        }
    }

    /// <summary>What lives only while the process runs: logins and temporary views.</summary>
    internal sealed class VaultSession
    {
        public bool LoggedIn;
        public int NextViewId = 1001;
        public readonly Dictionary<int, (View View, SearchCriteria Criteria)> Views = new Dictionary<int, (View, SearchCriteria)>();
    }

    internal sealed class Store
    {
        internal const string DataVariable = "IXREDEX_MFILES_DATA";

        private static readonly Dictionary<string, Store> Stores = new Dictionary<string, Store>(StringComparer.Ordinal);

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            Converters = { new StringEnumConverter(), new StoredPropertyConverter() },
            DateParseHandling = DateParseHandling.None,
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented
        };

        private readonly string path;
        private readonly Dictionary<string, VaultSession> sessions = new Dictionary<string, VaultSession>(StringComparer.OrdinalIgnoreCase);
        private DataFile data;
        private DateTime stamp;
        private long length;

        private Store(string path)
        {
            this.path = path;
        }

        /// <summary>The store of the data file in force now (the variable is read on every call).</summary>
        internal static Store Current()
        {
            string file = Environment.GetEnvironmentVariable(DataVariable);
            if (string.IsNullOrWhiteSpace(file))
            {
                file = Path.Combine(Path.GetDirectoryName(typeof(Store).Assembly.Location) ?? ".", "vaults.json");
            }

            file = Path.GetFullPath(file);
            lock (Stores)
            {
                if (!Stores.TryGetValue(file, out Store store))
                {
                    store = new Store(file);
                    Stores[file] = store;
                }

                return store;
            }
        }

        internal static COMException Error(string message) => new COMException(message);

        internal static string NormalizeGuid(string guid) => (guid ?? string.Empty).Trim().Trim('{', '}').ToUpperInvariant();

        internal T Read<T>(Func<DataFile, T> query)
        {
            lock (this)
            {
                Refresh();
                return query(data);
            }
        }

        /// <summary>Runs a change and saves it; a change that throws is dropped by reading the file again.</summary>
        internal T Write<T>(Func<DataFile, T> change)
        {
            lock (this)
            {
                Refresh();
                try
                {
                    T result = change(data);
                    Save();
                    return result;
                }
                catch
                {
                    data = null;
                    throw;
                }
            }
        }

        internal T Read<T>(string vaultGuid, Func<VaultData, T> query) => Read(file => query(Vault(file, vaultGuid)));

        internal T Write<T>(string vaultGuid, Func<VaultData, T> change) => Write(file => change(Vault(file, vaultGuid)));

        internal VaultSession Session(string vaultGuid)
        {
            lock (this)
            {
                string key = NormalizeGuid(vaultGuid);
                if (!sessions.TryGetValue(key, out VaultSession session))
                {
                    session = new VaultSession();
                    sessions[key] = session;
                }

                return session;
            }
        }

        private static VaultData Vault(DataFile file, string vaultGuid)
        {
            string key = NormalizeGuid(vaultGuid);
            return file.Vaults.FirstOrDefault(x => NormalizeGuid(x.Guid) == key)
                ?? throw Error($"The vault {vaultGuid} is not available.");
        }

        private void Refresh()
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                data = null;
                // A missing data file throws FileNotFoundException, not the COMException that
                // Store.Error gives for every other failure, so a caller catching only
                // COMException will not catch it.
                throw new FileNotFoundException($"The M-Files data file {path} does not exist.", path);
            }

            if (data == null || info.LastWriteTimeUtc != stamp || info.Length != length)
            {
                data = JsonConvert.DeserializeObject<DataFile>(File.ReadAllText(path, Encoding.UTF8), Settings) ?? new DataFile();
                foreach (VaultData vault in data.Vaults)
                {
                    ReadNamedValues(vault);
                    foreach (ObjectData item in vault.Objects.SelectMany(x => new[] { x, x.BeforeCheckOut }).Where(x => x != null))
                    {
                        item.Properties = item.Properties.Select(vault.Ingest).ToList();
                    }
                }

                stamp = info.LastWriteTimeUtc;
                length = info.Length;
            }
        }

        private void Save()
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(data, Settings), new UTF8Encoding(false));
            var info = new FileInfo(path);
            stamp = info.LastWriteTimeUtc;
            length = info.Length;
        }

        /// <summary>JSON integers come back as Int64; named values hold Int32 where the number fits.</summary>
        private static void ReadNamedValues(VaultData vault)
        {
            foreach (Dictionary<string, object> space in vault.NamedValues.Values)
            {
                foreach (string name in space.Keys.ToList())
                {
                    if (space[name] is long number && number >= int.MinValue && number <= int.MaxValue)
                    {
                        space[name] = (int)number;
                    }
                }
            }
        }
    }

    /// <summary>Writes a stored property value as {"def": 0, "type": "MFDatatypeText", "value": ...}.</summary>
    internal sealed class StoredPropertyConverter : JsonConverter<PropertyValue>
    {
        private const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";

        public override void WriteJson(JsonWriter writer, PropertyValue value, JsonSerializer serializer)
        {
            TypedValue typed = value.Value;
            JToken token;
            switch (typed.Raw)
            {
                case null:
                // An access control list is written as null, so it is not kept in the data file.
                // Once the file is read again, the property holds a null value of its data type.
                case AccessControlList _:
                    token = JValue.CreateNull();
                    break;
                case List<Lookup> lookups when typed.DataType == MFDataType.MFDatatypeLookup:
                    token = lookups.Count == 0 ? JValue.CreateNull() : new JValue(lookups[0].Item);
                    break;
                case List<Lookup> lookups:
                    token = new JArray(lookups.Select(x => x.Item));
                    break;
                case DateTime time when typed.DataType == MFDataType.MFDatatypeDate:
                    token = time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    break;
                case DateTime time:
                    token = time.ToString(TimeFormat, CultureInfo.InvariantCulture);
                    break;
                case TimeSpan span:
                    token = span.ToString("c", CultureInfo.InvariantCulture);
                    break;
                default:
                    token = new JValue(typed.Raw);
                    break;
            }

            new JObject
            {
                ["def"] = value.PropertyDef,
                ["type"] = typed.DataType.ToString(),
                ["value"] = token
            }.WriteTo(writer);
        }

        public override PropertyValue ReadJson(JsonReader reader, Type objectType, PropertyValue existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            JObject json = JObject.Load(reader);
            var value = new PropertyValue { PropertyDef = (int)json["def"] };
            var type = (MFDataType)Enum.Parse(typeof(MFDataType), (string)json["type"]);
            JToken token = json["value"];
            if (token == null || token.Type == JTokenType.Null)
            {
                value.Value.SetValueToNULL(type);
            }
            else if (token is JArray array)
            {
                value.Value.SetValue(type, array.Select(x => (int)x).ToArray());
            }
            else
            {
                value.Value.SetValue(type, ((JValue)token).Value);
            }

            return value;
        }
    }
}
