// Stand-in for the M-Files server's MFilesAPI: a vault that keeps its objects, their properties and
// files in memory, with only the types and members that the vault application and its host call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MFilesAPI
{
    public enum MFBuiltInPropertyDef
    {
        MFBuiltInPropertyDefVersionComment = 33,
        MFBuiltInPropertyDefWorkflow = 38,
        MFBuiltInPropertyDefState = 39
    }

    public class Lookup
    {
        public int Item { get; set; }
    }

    /// <summary>
    /// A property's value: a plain value (text, number, date), a lookup id or a list of lookup ids.
    /// </summary>
    public class TypedValue
    {
        public object Value { get; set; }

        public TypedValue(object value)
        {
            Value = value;
        }

        /// <summary>
        /// A lookup gives its id as text in this stub and a list of lookups gives the list's type
        /// name, unlike M-Files, whose DisplayValue shows the titles of the looked-up items.
        /// </summary>
        public string DisplayValue => Convert.ToString(Value);

        public bool IsNULL() => Value == null;

        public int GetLookupID() => Convert.ToInt32(Value);

        public List<Lookup> GetValueAsLookups() => (Value is IEnumerable<int> ids ? ids : new[] { GetLookupID() }).Select(id => new Lookup { Item = id }).ToList();
    }

    public class PropertyValue
    {
        public int PropertyDef { get; set; }
        public TypedValue Value { get; set; }
        public TypedValue TypedValue => Value;

        public PropertyValue(int propertyDef, object value)
        {
            PropertyDef = propertyDef;
            Value = new TypedValue(value);
        }
    }

    public class PropertyValues : List<PropertyValue>
    {
        public bool Exists(int propertyDef) => this.Any(p => p.PropertyDef == propertyDef);

        public PropertyValue GetProperty(int propertyDef) => this.FirstOrDefault(p => p.PropertyDef == propertyDef);

        public PropertyValue SearchForPropertyEx(int propertyDef, bool onlyValid) => GetProperty(propertyDef);

        /// <summary>
        /// Sets the value of the property, adding it when the object doesn't have it yet.
        /// </summary>
        public void SetProperty(int propertyDef, object value)
        {
            RemoveAll(p => p.PropertyDef == propertyDef);
            Add(new PropertyValue(propertyDef, value));
        }
    }

    public class ObjVer
    {
        public int ID { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// A file of a vault object.
    /// </summary>
    public class ObjectFile
    {
        public string Title { get; set; }
        public string Extension { get; set; }
        public byte[] Content { get; set; }
    }

    public class ObjectVersionAndProperties
    {
        public Vault Vault { get; set; }
        public ObjVer ObjVer { get; set; }
        public PropertyValues Properties { get; set; }
        internal List<ObjectFile> Files { get; set; }
    }

    public class ObjectVersionWorkflowState
    {
        public PropertyValue Workflow { get; set; }
        public PropertyValue State { get; set; }
    }

    public class VaultObjectPropertyOperations
    {
        private readonly Vault vault;

        public VaultObjectPropertyOperations(Vault vault)
        {
            this.vault = vault;
        }

        public PropertyValues GetProperties(ObjVer objVer) => vault.GetObject(objVer).Properties;

        public PropertyValue GetProperty(ObjVer objVer, int propertyDef) =>
            GetProperties(objVer).GetProperty(propertyDef) ?? throw new ArgumentException($"The object {objVer.ID} has no property {propertyDef}.");

        public ObjectVersionWorkflowState GetWorkflowState(ObjVer objVer) => new ObjectVersionWorkflowState
        {
            Workflow = GetProperty(objVer, (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow),
            State = GetProperties(objVer).GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState)
        };

        /// <summary>
        /// Sets the given properties on the object and makes a new version of it.
        /// </summary>
        public ObjectVersionAndProperties SetProperties(ObjVer objVer, PropertyValues values)
        {
            ObjectVersionAndProperties current = vault.GetObject(objVer);
            foreach (PropertyValue value in values)
            {
                current.Properties.SetProperty(value.PropertyDef, value.Value.Value);
            }
            current.ObjVer.Version += 1;
            return current;
        }
    }

    public class VaultObjectFileOperations
    {
        private readonly Vault vault;

        public VaultObjectFileOperations(Vault vault)
        {
            this.vault = vault;
        }

        public List<ObjectFile> GetFiles(ObjVer objVer) => vault.GetObject(objVer).Files;

        public void ReplaceFiles(ObjVer objVer, IEnumerable<ObjectFile> files)
        {
            vault.GetObject(objVer).Files = files.ToList();
        }
    }

    /// <summary>
    /// A vault with its objects in memory.
    /// </summary>
    public class Vault
    {
        private readonly Guid guid = Guid.NewGuid();
        private readonly Dictionary<int, ObjectVersionAndProperties> objects = new Dictionary<int, ObjectVersionAndProperties>();

        public string Name { get; set; }
        public VaultObjectPropertyOperations ObjectPropertyOperations { get; }
        public VaultObjectFileOperations ObjectFileOperations { get; }

        public Vault(string name)
        {
            Name = name;
            ObjectPropertyOperations = new VaultObjectPropertyOperations(this);
            ObjectFileOperations = new VaultObjectFileOperations(this);
        }

        public string GetGUID() => guid.ToString("B").ToUpperInvariant();

        /// <summary>
        /// Creates a new object with the given properties and files.
        /// </summary>
        public ObjectVersionAndProperties CreateObject(PropertyValues properties, params ObjectFile[] files)
        {
            var created = new ObjectVersionAndProperties { Vault = this, ObjVer = new ObjVer { ID = objects.Count + 1, Version = 1 }, Properties = properties, Files = files.ToList() };
            objects.Add(created.ObjVer.ID, created);
            return created;
        }

        internal ObjectVersionAndProperties GetObject(ObjVer objVer) =>
            objects.TryGetValue(objVer.ID, out ObjectVersionAndProperties found) ? found : throw new ArgumentException($"The vault has no object {objVer.ID}.");
    }
}
