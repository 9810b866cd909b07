// Working replacement of the M-Files client and vault server interop (Interop.MFilesAPI), written
// for IxreDex: the vault's metadata structure (object types, classes, property definitions), value
// list items and named value storage, all read from the vault store.
using System.Collections.Generic;
using System.Linq;

namespace MFilesAPI
{
    public class ObjType
    {
        public int ID { get; internal set; }

        public string NameSingular { get; internal set; }

        public bool CanHaveFiles { get; internal set; }

        public int DefaultPropertyDef { get; internal set; }

        public int OwnerPropertyDef { get; internal set; }

        public bool HasOwnerType { get; internal set; }

        /// <summary>The owning object type; 0 (documents) for a type without an owner.</summary>
        public int OwnerType { get; internal set; }

        internal static ObjType From(ObjTypeData data)
        {
            return new ObjType
            {
                ID = data.Id,
                NameSingular = data.NameSingular,
                CanHaveFiles = data.CanHaveFiles,
                DefaultPropertyDef = data.DefaultPropertyDef,
                OwnerPropertyDef = data.OwnerPropertyDef,
                HasOwnerType = data.OwnerType.HasValue,
                OwnerType = data.OwnerType ?? 0
            };
        }
    }

    public class ObjTypes : OneBasedCollection<ObjType>
    {
    }

    public class ObjectTypeOperations
    {
        private readonly Vault vault;

        internal ObjectTypeOperations(Vault vault)
        {
            this.vault = vault;
        }

        public ObjType GetObjectType(int objectType) => vault.Read(data => ObjType.From(data.ObjectType(objectType)));

        public ObjTypes GetObjectTypes()
        {
            var types = new ObjTypes();
            types.Items.AddRange(vault.Read(data => data.ObjectTypes.Select(ObjType.From).ToList()));
            return types;
        }
    }

    public class AssociatedPropertyDef
    {
        public int PropertyDef { get; internal set; }

        public bool Required { get; internal set; }
    }

    public class AssociatedPropertyDefs : OneBasedCollection<AssociatedPropertyDef>
    {
    }

    public class ObjectClass
    {
        public int ID { get; internal set; }

        public string Name { get; internal set; }

        public int ObjectType { get; internal set; }

        public AssociatedPropertyDefs AssociatedPropertyDefs { get; } = new AssociatedPropertyDefs();

        internal static ObjectClass From(ClassData data)
        {
            var result = new ObjectClass { ID = data.Id, Name = data.Name, ObjectType = data.ObjectType };
            result.AssociatedPropertyDefs.Items.AddRange(data.Properties.Select(x => new AssociatedPropertyDef { PropertyDef = x.PropertyDef, Required = x.Required }));
            return result;
        }
    }

    public class ObjectClasses : OneBasedCollection<ObjectClass>
    {
    }

    public class ClassOperations
    {
        private readonly Vault vault;

        internal ClassOperations(Vault vault)
        {
            this.vault = vault;
        }

        public ObjectClasses GetObjectClasses(int objectType)
        {
            var classes = new ObjectClasses();
            classes.Items.AddRange(vault.Read(data =>
            {
                data.ObjectType(objectType);
                return data.Classes.Where(x => x.ObjectType == objectType).Select(ObjectClass.From).ToList();
            }));
            return classes;
        }

        public ObjectClass GetObjectClass(int objectClass) => vault.Read(data => ObjectClass.From(data.Class(objectClass)));
    }

    public class PropertyDef
    {
        public int ID { get; internal set; }

        public MFDataType DataType { get; internal set; }

        /// <summary>The object type or value list of a lookup; 0 otherwise.</summary>
        public int ValueList { get; internal set; }

        /// <summary>
        /// Fixed at MFUpdateTypeNormal for every definition in this stub, whereas M-Files reports
        /// the update type set on each property definition.
        /// </summary>
        public MFUpdateType UpdateType { get; internal set; } = MFUpdateType.MFUpdateTypeNormal;

        internal static PropertyDef From(PropertyDefData data)
        {
            return new PropertyDef { ID = data.Id, DataType = data.DataType, ValueList = data.ValueList };
        }
    }

    public class PropertyDefs : OneBasedCollection<PropertyDef>
    {
    }

    public class PropertyDefOperations
    {
        private readonly Vault vault;

        internal PropertyDefOperations(Vault vault)
        {
            this.vault = vault;
        }

        public PropertyDefs GetPropertyDefs()
        {
            var defs = new PropertyDefs();
            defs.Items.AddRange(vault.Read(data => data.PropertyDefs.Select(PropertyDef.From).ToList()));
            return defs;
        }

        public PropertyDef GetPropertyDef(int propertyDef) => vault.Read(data => PropertyDef.From(data.PropertyDef(propertyDef)));

        public PropertyDef GetBuiltInPropertyDef(MFBuiltInPropertyDef propertyDef) => GetPropertyDef((int)propertyDef);
    }

    public class ValueListItemSearchResults
    {
        public int Count { get; internal set; }
    }

    public class ValueListItemOperations
    {
        private readonly Vault vault;

        internal ValueListItemOperations(Vault vault)
        {
            this.vault = vault;
        }

        /// <summary>
        /// Counts the items of a value list (for an object type: its objects) that meet the
        /// conditions; only the item ID condition is known here.
        /// </summary>
        public ValueListItemSearchResults SearchForValueListItemsEx2(int valueList, SearchConditions conditions, bool updateFromServer,
            MFExternalDBRefreshType refreshType, bool replaceCurrentUser, int propertyDef, int maxResults)
        {
            // Only a count is worked out here: updateFromServer, refreshType, replaceCurrentUser
            // and propertyDef are ignored, and the result holds no items, unlike M-Files, whose
            // search results are a collection of the matching value list items.
            int count = vault.Read(data => data.ValueListItems(valueList)
                .Count(item => conditions == null || conditions.Items.All(condition => Search.MatchesItem(condition, item.Id, item.Name))));
            return new ValueListItemSearchResults { Count = maxResults > 0 ? System.Math.Min(count, maxResults) : count };
        }
    }

    public class NamedValues
    {
        private readonly Dictionary<string, object> values;

        internal NamedValues(Dictionary<string, object> values)
        {
            this.values = values;
        }

        public bool Contains(string name) => values.ContainsKey(name);

        /// <summary>The indexed property Value[name] as COM exposes it to C#.</summary>
        public object get_Value(string name)
        {
            return values.TryGetValue(name, out object value) ? value : throw new KeyNotFoundException($"No named value {name}.");
        }
    }

    public class NamedValueStorageOperations
    {
        private readonly Vault vault;

        internal NamedValueStorageOperations(Vault vault)
        {
            this.vault = vault;
        }

        /// <summary>The stored values are the user-defined ones; other kinds are empty.</summary>
        public NamedValues GetNamedValues(MFNamedValueType type, string space)
        {
            return new NamedValues(vault.Read(data =>
                type == MFNamedValueType.MFUserDefinedValue && space != null && data.NamedValues.TryGetValue(space, out var values)
                    ? new Dictionary<string, object>(values)
                    : new Dictionary<string, object>()));
        }
    }
}
