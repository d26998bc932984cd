// Stand-in for Analysis Services and its management objects (AMO, not rebuilt): the members that
// OlapRolesMgr and CubeAdminEventHandler call. An instance is the XML file <instance>.xml in the
// current folder (a backslash in the instance name becomes an underscore); Connect loads it, each
// object is an element of it, and every Update() writes the whole file back. README gives its format.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.AnalysisServices
{
    public enum ReadAccess { None, Allowed }

    public enum WriteAccess { None, Allowed }

    public enum ReadDefinitionAccess { None, Basic, Allowed }

    /// <summary>
    /// An Analysis Services instance, loaded from its file.
    /// </summary>
    public class Server
    {
        private DatabaseCollection databases;

        public DatabaseCollection Databases
        {
            get { return databases; }
        }

        public void Connect(String connectionString)
        {
            String path = Path.GetFullPath(connectionString.Replace(@"\", "_") + ".xml");
            XDocument instance = XDocument.Load(path);
            instance.AddAnnotation(path);
            databases = new DatabaseCollection(instance.Root);
        }

        /// <summary>
        /// Ends the session: the instance's databases are no longer held.
        /// </summary>
        public void Disconnect()
        {
            databases = null;
        }
    }

    /// <summary>
    /// An object of the instance, kept as an element of its file.
    /// </summary>
    public abstract class ModelComponent
    {
        internal readonly XElement Element;

        internal ModelComponent(XElement element)
        {
            Element = element;
        }

        public String Name
        {
            get { return (String)Element.Attribute("Name"); }
        }

        /// <summary>
        /// Writes the instance, with this object's changes, back to its file.
        /// </summary>
        public void Update()
        {
            // Saving the whole document also writes any pending changes made to other objects of
            // the instance, whereas AMO's Update sends only the object it is called on.
            Element.Document.Save(Element.Document.Annotation<String>());
        }
    }

    /// <summary>
    /// The child elements of one name under a parent element.
    /// </summary>
    public abstract class ModelComponentCollection<T> : IEnumerable where T : ModelComponent
    {
        internal readonly XElement Parent;
        internal readonly String Tag;
        private readonly Func<XElement, T> create;

        internal ModelComponentCollection(XElement parent, String tag, Func<XElement, T> create)
        {
            Parent = parent;
            Tag = tag;
            this.create = create;
        }

        public int Count
        {
            get { return Parent.Elements(Tag).Count(); }
        }

        public IEnumerator GetEnumerator()
        {
            // Each enumeration, and each GetByName, wraps the elements in new objects, so the same
            // role read twice gives two distinct objects over one element; AMO's collections keep
            // one object per item.
            return Parent.Elements(Tag).Select(create).ToList().GetEnumerator();
        }

        public bool ContainsName(String name)
        {
            return Find("Name", name) != null;
        }

        public T GetByName(String name)
        {
            return Get("Name", name);
        }

        internal XElement Find(String attribute, String value)
        {
            return Parent.Elements(Tag).FirstOrDefault(e => (String)e.Attribute(attribute) == value);
        }

        internal T Get(String attribute, String value)
        {
            XElement element = Find(attribute, value);
            if (element == null)
            {
                throw new ArgumentException(String.Format("No {0} with {1} '{2}'.", Tag, attribute, value));
            }
            return create(element);
        }

        internal T Append(XElement element)
        {
            Parent.Add(element);
            return create(Parent.Elements(Tag).Last());
        }
    }

    public class Database : ModelComponent
    {
        internal Database(XElement element) : base(element)
        {
        }

        public RoleCollection Roles
        {
            get { return new RoleCollection(Element); }
        }

        public DatabasePermissionCollection DatabasePermissions
        {
            get { return new DatabasePermissionCollection(Element); }
        }

        public DimensionCollection Dimensions
        {
            get { return new DimensionCollection(Element); }
        }

        public CubeCollection Cubes
        {
            get { return new CubeCollection(Element); }
        }
    }

    public class DatabaseCollection : ModelComponentCollection<Database>
    {
        internal DatabaseCollection(XElement parent) : base(parent, "Database", e => new Database(e))
        {
        }
    }

    public class Role : ModelComponent
    {
        internal Role(XElement element) : base(element)
        {
        }

        public String ID
        {
            get { return (String)Element.Attribute("ID"); }
        }

        public RoleMemberCollection Members
        {
            get { return new RoleMemberCollection(Element); }
        }
    }

    public class RoleCollection : ModelComponentCollection<Role>
    {
        internal RoleCollection(XElement parent) : base(parent, "Role", e => new Role(e))
        {
        }

        /// <summary>
        /// Adds a role whose ID is its name; a name already there throws.
        /// </summary>
        public Role Add(String name)
        {
            if (ContainsName(name))
            {
                throw new InvalidOperationException(String.Format("A role named '{0}' already exists.", name));
            }
            return Append(new XElement("Role", new XAttribute("ID", name), new XAttribute("Name", name)));
        }
    }

    public class RoleMember : ModelComponent
    {
        public RoleMember(String name, String sid) : base(new XElement("Member", new XAttribute("Name", name), new XAttribute("Sid", sid)))
        {
        }

        internal RoleMember(XElement element) : base(element)
        {
        }

        public String Sid
        {
            get { return (String)Element.Attribute("Sid"); }
        }
    }

    public class RoleMemberCollection : ModelComponentCollection<RoleMember>
    {
        internal RoleMemberCollection(XElement parent) : base(parent, "Member", e => new RoleMember(e))
        {
        }

        public void Add(RoleMember member)
        {
            Append(member.Element);
        }
    }

    /// <summary>
    /// The access a role has to a database, dimension or cube.
    /// </summary>
    public abstract class Permission : ModelComponent
    {
        internal Permission(XElement element) : base(element)
        {
        }

        public Role Role
        {
            get { return new RoleCollection(Element.Ancestors("Database").First()).Get("ID", (String)Element.Attribute("RoleID")); }
        }

        public bool Process
        {
            get { return (bool?)Element.Attribute("Process") ?? false; }
            set { Element.SetAttributeValue("Process", value); }
        }

        public ReadAccess Read
        {
            get { return GetEnum<ReadAccess>("Read"); }
            set { Element.SetAttributeValue("Read", value); }
        }

        public WriteAccess Write
        {
            get { return GetEnum<WriteAccess>("Write"); }
            set { Element.SetAttributeValue("Write", value); }
        }

        public ReadDefinitionAccess ReadDefinition
        {
            get { return GetEnum<ReadDefinitionAccess>("ReadDefinition"); }
            set { Element.SetAttributeValue("ReadDefinition", value); }
        }

        private T GetEnum<T>(String attribute)
        {
            return (T)Enum.Parse(typeof(T), (String)Element.Attribute(attribute) ?? "None");
        }
    }

    /// <summary>
    /// The permissions of one kind under a database, dimension or cube, one per role.
    /// </summary>
    public abstract class PermissionCollection<T> : ModelComponentCollection<T> where T : Permission
    {
        internal PermissionCollection(XElement parent, String tag, Func<XElement, T> create) : base(parent, tag, create)
        {
        }

        public T GetByRole(String roleId)
        {
            return Get("RoleID", roleId);
        }

        public T Add(String roleId)
        {
            return Append(new XElement(Tag, new XAttribute("RoleID", roleId)));
        }
    }

    public class DatabasePermission : Permission
    {
        internal DatabasePermission(XElement element) : base(element)
        {
        }

        public bool Administer
        {
            get { return (bool?)Element.Attribute("Administer") ?? false; }
            set { Element.SetAttributeValue("Administer", value); }
        }
    }

    public class DatabasePermissionCollection : PermissionCollection<DatabasePermission>
    {
        internal DatabasePermissionCollection(XElement parent) : base(parent, "DatabasePermission", e => new DatabasePermission(e))
        {
        }
    }

    public class Dimension : ModelComponent
    {
        internal Dimension(XElement element) : base(element)
        {
        }

        public DimensionPermissionCollection DimensionPermissions
        {
            get { return new DimensionPermissionCollection(Element); }
        }
    }

    public class DimensionCollection : ModelComponentCollection<Dimension>
    {
        internal DimensionCollection(XElement parent) : base(parent, "Dimension", e => new Dimension(e))
        {
        }
    }

    public class DimensionPermission : Permission
    {
        internal DimensionPermission(XElement element) : base(element)
        {
        }
    }

    public class DimensionPermissionCollection : PermissionCollection<DimensionPermission>
    {
        internal DimensionPermissionCollection(XElement parent) : base(parent, "DimensionPermission", e => new DimensionPermission(e))
        {
        }
    }

    public class Cube : ModelComponent
    {
        internal Cube(XElement element) : base(element)
        {
        }

        public CubePermissionCollection CubePermissions
        {
            get { return new CubePermissionCollection(Element); }
        }
    }

    public class CubeCollection : ModelComponentCollection<Cube>
    {
        internal CubeCollection(XElement parent) : base(parent, "Cube", e => new Cube(e))
        {
        }
    }

    public class CubePermission : Permission
    {
        internal CubePermission(XElement element) : base(element)
        {
        }
    }

    public class CubePermissionCollection : PermissionCollection<CubePermission>
    {
        internal CubePermissionCollection(XElement parent) : base(parent, "CubePermission", e => new CubePermission(e))
        {
        }
    }
}
