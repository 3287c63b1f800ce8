// Stand-in for the host API's schema model: Schema with its nested types, SortColumn and SortDirection.
// Schemas are stored as XML files written and read by XmlSerializer(typeof(Schema)); the lookup tables and
// back references are rebuilt by the array setters (XmlSerializer passes null for an absent list), so a
// deserialized Schema is usable as it is.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;

namespace SaxdaAPI
{
    public class Schema
    {
        [XmlAttribute] public string Uri;
        [XmlAttribute] public string Version;
        [XmlAttribute] public string CreateDate;
        [XmlAttribute("Root")] public string RootName;
        [XmlElement("Reference")] public SchemaReference[] ReferencedSchemas;

        /// <summary>ComplexType by name, in declaration order.</summary>
        [XmlIgnore] public OrderedDictionary ElementDefinitions { get; } = new OrderedDictionary();
        /// <summary>RestrictionDef by ID.</summary>
        [XmlIgnore] public OrderedDictionary RestrictionDefinitions { get; } = new OrderedDictionary();
        [XmlIgnore] public ComplexType Root { get { return FindElement(RootName); } }

        [XmlElement("Restriction")]
        public RestrictionDef[] RestrictionList
        {
            get { RestrictionDef[] a = new RestrictionDef[RestrictionDefinitions.Count]; RestrictionDefinitions.Values.CopyTo(a, 0); return a; }
            set { RestrictionDefinitions.Clear(); foreach (RestrictionDef r in value ?? new RestrictionDef[0]) RestrictionDefinitions[r.ID] = r; }
        }

        [XmlElement("Type")]
        public ComplexType[] TypeList
        {
            get { ComplexType[] a = new ComplexType[ElementDefinitions.Count]; ElementDefinitions.Values.CopyTo(a, 0); return a; }
            set { ElementDefinitions.Clear(); foreach (ComplexType t in value ?? new ComplexType[0]) AddType(t); }
        }

        void AddType(ComplexType t)
        {
            t.OwnerSchema = this;
            ElementDefinitions[t.Name] = t;
        }

        /// <summary>The type of that name, or null; "alias:Type" looks in a schema added with AddReference.</summary>
        public ComplexType FindElement(string typeName)
        {
            if (typeName == null)
                return null;
            int colon = typeName.IndexOf(':');
            if (colon < 0)
                return ElementDefinitions[typeName] as ComplexType;
            if (ReferencedSchemas != null)
                foreach (SchemaReference r in ReferencedSchemas)
                    if (r.Alias == typeName.Substring(0, colon) && r.Resolved != null)
                        return r.Resolved.FindElement(typeName.Substring(colon + 1));
            return null;
        }

        public void AddReference(string alias, Schema schema)
        {
            List<SchemaReference> refs = new List<SchemaReference>(ReferencedSchemas ?? new SchemaReference[0]);
            refs.Add(new SchemaReference { Alias = alias, Reference = schema.Uri, Resolved = schema });
            ReferencedSchemas = refs.ToArray();
        }

        /// <summary>Creates and registers a type from name/type pairs; a type is a System.Type or a type name such as "master:Customer".</summary>
        public ComplexType CreateSimpleComplexType(string name, object[] fieldSpec)
        {
            List<ElementField> fields = new List<ElementField>();
            for (int i = 0; i + 1 < fieldSpec.Length; i += 2)
            {
                ElementField f = new ElementField { ID = (string)fieldSpec[i] };
                if (fieldSpec[i + 1] is Type)
                    f.PrimitiveDataType = (Type)fieldSpec[i + 1];
                else
                    f.ComplexType = (string)fieldSpec[i + 1];
                fields.Add(f);
            }
            ComplexType ct = new ComplexType { Name = name, FieldList = fields.ToArray() };
            AddType(ct);
            return ct;
        }

        // A link value is "display|path" with each '|' of the display doubled, e.g. "A||B|/Customers[ID=1]".
        public static string MakeForeignLinkField(string display, string path)
        {
            return (display ?? "").Replace("|", "||") + "|" + path;
        }

        static int LinkSeparator(string value)
        {
            for (int i = 0; i < value.Length; i++)
                if (value[i] == '|')
                {
                    if (i + 1 < value.Length && value[i + 1] == '|')
                        i++;
                    else
                        return i;
                }
            return -1;
        }

        /// <summary>The path of a link value; a value without separator is a plain path.</summary>
        public static string GetForeignLinkFieldPath(string value)
        {
            int i = LinkSeparator(value);
            return i < 0 ? value : value.Substring(i + 1);
        }

        public static string GetForeignLinkFieldDisplay(string value)
        {
            int i = LinkSeparator(value);
            return i < 0 ? "" : value.Substring(0, i).Replace("||", "|");
        }

        public class ComplexType
        {
            [XmlAttribute] public string Name;
            [XmlAttribute] public string DisplayExpression;
            [XmlAttribute("Counters")] public string[] CounterFields;
            [XmlAttribute] public string ModifiedByField;
            [XmlAttribute] public string ModifiedDateField;
            [XmlAttribute] public string ModifiedByAccountField;
            [XmlAttribute] public string FLinkRefs;
            [XmlAttribute] public string ExternalDataSource;
            [XmlAttribute] public string ExternalDataSourceAccessScript;
            [XmlAttribute] public string OnInsert { get { return InsertEvent?.Name; } set { InsertEvent = Event(value); } }
            [XmlAttribute] public string OnUpdate { get { return UpdateEvent?.Name; } set { UpdateEvent = Event(value); } }
            [XmlAttribute] public string OnChange { get { return ChangeEvent?.Name; } set { ChangeEvent = Event(value); } }
            [XmlAttribute] public string OnValidate { get { return ValidateEvent?.Name; } set { ValidateEvent = Event(value); } }
            [XmlAttribute] public string OnDelete { get { return DeleteEvent?.Name; } set { DeleteEvent = Event(value); } }
            [XmlAttribute] public string OnPostDelete { get { return PostDeleteEvent?.Name; } set { PostDeleteEvent = Event(value); } }
            public TypeFeatures Features;
            public KeyFieldConfig PrimaryKey;
            [XmlElement("Key")] public KeyFieldConfig[] Keys;
            [XmlElement("Sort")] public SortColumn[] DefaultSort;

            [XmlIgnore] public BusinessEventImpl InsertEvent, UpdateEvent, ChangeEvent, ValidateEvent, DeleteEvent, PostDeleteEvent;
            [XmlIgnore] public ICelExternalDataSource ExternalDataSourceCache { get; set; }
            [XmlIgnore] public Schema OwnerSchema { get; internal set; }
            /// <summary>ElementField by ID, in declaration order; a null name is never contained.</summary>
            [XmlIgnore] public FieldTable Fields { get; } = new FieldTable();

            public class FieldTable : OrderedDictionary
            {
                public new bool Contains(object key) { return key != null && base.Contains(key); }
            }

            [XmlElement("Field")]
            public ElementField[] FieldList
            {
                get { ElementField[] a = new ElementField[Fields.Count]; Fields.Values.CopyTo(a, 0); return a; }
                set
                {
                    Fields.Clear();
                    foreach (ElementField f in value ?? new ElementField[0])
                    {
                        f.Parent = this;
                        Fields[f.ID] = f;
                    }
                }
            }

            static BusinessEventImpl Event(string name)
            {
                return name == null ? null : new BusinessEventImpl { Name = name };
            }

            public ElementField FindField(string name)
            {
                return name == null ? null : Fields[name] as ElementField;
            }

            public IEnumerator GetEnumerator()
            {
                return Fields.Values.GetEnumerator();
            }

            public List<ElementField> GetSortedFields()
            {
                return new List<ElementField>(FieldList);
            }

            public List<ElementField> GetNonPrimitiveFields()
            {
                return GetSortedFields().FindAll(f => !f.IsTypePrimitive);
            }

            /// <summary>The primitive fields (the record's own columns).</summary>
            public List<FieldReference> GetFieldReferenceList()
            {
                return GetSortedFields().FindAll(f => f.IsTypePrimitive).ConvertAll(f => new FieldReference(f.Name));
            }

            public override string ToString()
            {
                return Name;
            }

            public class KeyFieldConfig
            {
                [XmlAttribute] public bool Unique;
                [XmlAttribute] public string Field1, Field2, Field3, Field4, Field5;
            }

            public class TypeFeatures
            {
                [XmlAttribute] public bool SupportsMapping;
            }
        }

        public class ElementField
        {
            public enum ElementFieldType { Primitive, ComplexType }

            public enum SpecialFieldOptions
            {
                None, Title, Memo, Rtf, ObscureTitle, ObscureFirstDate, BLOBData, Blob = BLOBData, ImportID, AutoPK,
                ExternalID, LongList, MetaphoneKey, TagReference, Document, Page, Script, Image
            }

            [XmlAttribute] public string ID;
            [XmlAttribute] public string Title;
            /// <summary>The name of the child type; null for a primitive field.</summary>
            [XmlAttribute] public string ComplexType;
            [XmlAttribute, DefaultValue(false)] public bool Sequence;
            [XmlAttribute, DefaultValue(false)] public bool Optional;
            [XmlAttribute, DefaultValue(false)] public bool IsCalculated;
            [XmlAttribute, DefaultValue(false)] public bool IsTagList;
            [XmlAttribute] public string AssociatedTagsField;
            [XmlAttribute] public string ForeignLink;
            [XmlAttribute("Restriction")] public string RestrictionID;
            [XmlAttribute("Default")] public string DefaultText;

            [XmlIgnore] public Type PrimitiveDataType { get; set; }
            [XmlIgnore] public SpecialFieldOptions SpecialField;
            [XmlIgnore] public Schema.ComplexType Parent { get; internal set; }
            [XmlIgnore] public string Name { get { return ID; } }
            [XmlIgnore] public bool IsTypePrimitive { get { return PrimitiveDataType != null && string.IsNullOrEmpty(ComplexType); } }
            [XmlIgnore] public int MaxOccurs { get { return Sequence ? int.MaxValue : 1; } }
            [XmlIgnore] public ElementFieldType FieldType { get { return string.IsNullOrEmpty(ComplexType) ? ElementFieldType.Primitive : ElementFieldType.ComplexType; } }

            [XmlIgnore] public RestrictionDef Restrictions
            {
                get { return RestrictionID == null || Parent?.OwnerSchema == null ? null : Parent.OwnerSchema.RestrictionDefinitions[RestrictionID] as RestrictionDef; }
            }

            [XmlIgnore] public object DefaultValue
            {
                get { return DefaultText == null || PrimitiveDataType == null ? DefaultText : Convert.ChangeType(DefaultText, PrimitiveDataType, CultureInfo.InvariantCulture); }
                set { DefaultText = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture); }
            }

            /// <summary>The CLR type name, e.g. System.String.</summary>
            [XmlAttribute("Type")]
            public string PrimitiveType
            {
                get { return PrimitiveDataType?.FullName; }
                set { PrimitiveDataType = value == null ? null : Type.GetType(value, true); }
            }

            [XmlAttribute("Special")]
            public string Special
            {
                get { return SpecialField == SpecialFieldOptions.None ? null : SpecialField.ToString(); }
                set { SpecialField = value == null ? SpecialFieldOptions.None : (SpecialFieldOptions)Enum.Parse(typeof(SpecialFieldOptions), value); }
            }

            public string GetTitle()
            {
                return string.IsNullOrEmpty(Title) ? ID : Title;
            }

            /// <summary>
            /// Resolves ForeignLink ("$db" prefix dropped) against basePath, or as it is when it starts with '/',
            /// into an absolute path and the linked type of schema. The unnamed arguments are unused.
            /// </summary>
            public void GetForeignLinkTable(object a1, object a2, string basePath, Hashtable pathsByField, object a5, object a6,
                out CPathExpression path, out Schema.ComplexType foreignType, Schema schema, string rootName, object a11, bool b12, object a13)
            {
                string link = ForeignLink.StartsWith("$db") ? ForeignLink.Substring(3) : ForeignLink;
                path = CPathExpression.Compile(link.StartsWith("/") ? link : basePath.TrimEnd('/') + "/" + link);
                foreignType = path.GetCType(schema);
                if (foreignType == null)
                    throw new ApplicationException("The foreign link '" + ForeignLink + "' of field '" + ID + "' does not lead to a type");
            }
        }

        public class RestrictionDef
        {
            [XmlAttribute] public string ID;
            [XmlElement("Enum")] public EnumeratorDef[] Enumeration;

            /// <summary>The position of the entry with that ID, or -1.</summary>
            public int GetIndexForEnum(string value)
            {
                return Array.FindIndex(Enumeration, e => e.ID == value);
            }
        }

        public class EnumeratorDef
        {
            [XmlAttribute] public string ID;
            [XmlAttribute] public string Title;
            [XmlAttribute] public int SortValue;
        }

        public class SchemaReference
        {
            [XmlAttribute] public string Alias;
            /// <summary>The host reference of the schema (IQueryEngineHost.Resolve).</summary>
            [XmlAttribute] public string Reference;
            [XmlIgnore] internal Schema Resolved;

            public Schema GetSchema(IQueryEngineHost host)
            {
                return Resolved ?? (Resolved = host.Resolve(Reference) as Schema);
            }
        }
    }

    public enum SortDirection { Ascending, Descending }

    public class SortColumn
    {
        [XmlAttribute] public string ColumnID { get; set; }
        [XmlAttribute] public SortDirection Direction { get; set; }
        /// <summary>The field the column's values come from, when it is not ColumnID itself.</summary>
        [XmlAttribute] public string SourceColumn;

        public SortColumn() { }

        public SortColumn(string columnID, bool ascending)
        {
            ColumnID = columnID;
            Direction = ascending ? SortDirection.Ascending : SortDirection.Descending;
        }

        /// <summary>This column when it has a SourceColumn, else null.</summary>
        public SortColumn GetColumn()
        {
            return string.IsNullOrEmpty(SourceColumn) ? null : this;
        }

        public object Clone()
        {
            return MemberwiseClone();
        }

        public override string ToString()
        {
            return ColumnID + " " + Direction;
        }
    }
}
