// Stand-in for the host API's record tree: XmlInfoSet (a record), XmlSequence (a list of records), XmlFile
// (XML text and file I/O), LazyNode (a stored record loaded by path) and FileData (a file value).
//
// XML form. A record is an element; each child is an element named after its field (names that are not
// XML names, such as "x:Field", are encoded with XmlConvert.EncodeLocalName); a primitive value is the
// element's text (invariant culture, dates as ISO 8601, bytes and file contents as base64); a list is the
// same element repeated once per item; null values, caches and other collections are left out.
// ToString() writes the record under its Name ("Root" when Name is null). A database file is the root
// record, named after the root type, whose first child is the header:
//   <Shop>
//     <XmlDb.Header AppVersion="1.0"><Counter Type="Order">7</Counter></XmlDb.Header>
//     <Customers><ID>c1</ID><Name>Ann</Name><Orders><ID>o1</ID></Orders><Orders><ID>o2</ID></Orders></Customers>
//   </Shop>
// Loading without a type gives strings and nodes, and repeated elements become sequences; ApplySchema
// then converts text to each field's PrimitiveDataType and turns single children of list fields into sequences.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace SaxdaAPI
{
	public class XmlInfoSet : IDataSourceNode, IProvidesSchema
	{
		OrderedDictionary children;
		HashSet<string> changed = new HashSet<string>();
		bool track = true;
		string path;

		public XmlInfoSet() : this(null, null, 0) { }
		public XmlInfoSet(Schema schema, string elementName) : this(schema, elementName, 0) { }
		public XmlInfoSet(Schema schema, string elementName, int capacity)
		{
			children = new OrderedDictionary(capacity);
			Schema = schema;
			SchemaElementName = elementName;
		}

		public Schema Schema { get; set; }
		public string SchemaElementName { get; set; }
		/// <summary>The element name when serialised; set to the field name when the record becomes a child.</summary>
		public string Name { get; set; }
		public IDataSource Parent { get; internal set; }
		public bool Locked { get; set; }
		public int Count { get { return children.Count; } }
		public int ChildCount { get { return children.Count; } }

		/// <summary>The path set on the record, or else one built from its place in the tree
		/// (parent path, field name and, inside a list, a predicate on the primary key).</summary>
		public string Path
		{
			get
			{
				if (path != null || Parent == null)
					return path;
				XmlSequence seq = Parent as XmlSequence;
				IDataSource owner = seq != null ? seq.Parent : Parent;
				string name = seq != null ? seq.Name : Name;
				if (owner == null || name == null)
					return null;
				CPathExpression p = CPathExpression.Compile(owner.Path ?? "/");
				p.AddPath(name);
				if (seq != null)
					p.AppendPredicate(KeyField(this), GetChildData(KeyField(this)));
				return p.ToString();
			}
			set { path = value; }
		}

		public object this[string name]
		{
			get { return children[name]; }
			set { Set(name, value); }
		}

		public object GetChildData(string name) { return children[name]; }
		public bool Contains(string name) { return children.Contains(name); }
		public void Add(string name, object value) { Set(name, value); }
		public void InternalSet(string name, object value) { Set(name, value); }
		public void Unset(string name) { Remove(name); }

		public void Remove(string name)
		{
			if (!children.Contains(name))
				return;
			children.Remove(name);
			if (track)
				changed.Add(name);
		}

		public void Clear()
		{
			children.Clear();
			changed.Clear();
		}

		public void SetBulk(Hashtable values)
		{
			foreach (DictionaryEntry e in values)
				Set(e.Key.ToString(), e.Value);
		}

		/// <summary>Live read-only view of the children (an IDictionary of DictionaryEntry pairs).</summary>
		public IEnumerable GetDictionaryEnumerable() { return children.AsReadOnly(); }

		void Set(string name, object value)
		{
			XmlInfoSet node = value as XmlInfoSet;
			if (node != null)
			{
				node.Parent = this;
				node.Name = name;
			}
			XmlSequence seq = value as XmlSequence;
			if (seq != null)
			{
				seq.Parent = this;
				seq.Name = name;
			}
			children[name] = value;
			if (track)
				changed.Add(name);
		}

		public void SetTrackChangesDeep(bool on)
		{
			track = on;
			changed.Clear();
			foreach (object v in children.Values)
				foreach (XmlInfoSet x in Records(v))
					x.SetTrackChangesDeep(on);
		}

		/// <summary>A record holding the fields set or removed (as null) since the last reset, the changes
		/// of child records, and the primary key when anything changed.</summary>
		public IDataSource GetChanges(bool reset)
		{
			XmlInfoSet ret = new XmlInfoSet(Schema, SchemaElementName) { Name = Name, path = Path };
			foreach (DictionaryEntry e in children)
			{
				string k = (string)e.Key;
				if (changed.Contains(k))
					ret.children[k] = e.Value;
				else if (e.Value is XmlInfoSet)
				{
					XmlInfoSet c = (XmlInfoSet)((XmlInfoSet)e.Value).GetChanges(reset);
					if (c.Count > 0)
						ret.children[k] = c;
				}
				else if (e.Value is XmlSequence)
				{
					XmlSequence seq = (XmlSequence)e.Value, c = new XmlSequence(false) { Schema = seq.Schema, SchemaElementName = seq.SchemaElementName };
					foreach (XmlInfoSet x in Records(seq))
					{
						XmlInfoSet xc = (XmlInfoSet)x.GetChanges(reset);
						if (xc.Count > 0)
							c.Add(xc);
					}
					if (c.Count > 0)
						ret.children[k] = c;
				}
			}
			foreach (string k in changed)
				if (!children.Contains(k))
					ret.children[k] = null;
			string key = KeyField(this);
			if (ret.Count > 0 && !ret.Contains(key) && Contains(key))
				ret.children[key] = children[key];
			if (reset)
				changed.Clear();
			return ret;
		}

		/// <summary>Sets every value of src here (child records move here).</summary>
		public void Merge(IDataSourceNode src)
		{
			foreach (DictionaryEntry e in src.GetDictionaryEnumerable())
				Set((string)e.Key, e.Value);
		}

		/// <summary>Sets copies of every value of src here (child records and lists are copied deep).</summary>
		public void MergeDeep(IDataSourceNode src)
		{
			foreach (DictionaryEntry e in src.GetDictionaryEnumerable())
				if (!(e.Value is Hashtable))
					Set((string)e.Key, CopyValue(e.Value));
		}

		public void MergePrimitiveOnly(IDataSourceNode src)
		{
			foreach (DictionaryEntry e in src.GetDictionaryEnumerable())
				if (!(e.Value is IDataSource) && !(e.Value is Hashtable))
					Set((string)e.Key, e.Value);
		}

		public void ImportData(IDataSourceNode src) { MergeDeep(src); }

		/// <summary>Copies src's path and the named fields (all when fieldNames is null; the primary key
		/// always), child records only with importChildren, and only changed fields with changesOnly.</summary>
		public void ImportData(IDataSourceNode src, object unused, string[] fieldNames, bool importChildren, bool changesOnly)
		{
			path = src.Path;
			IDataSourceNode from = changesOnly ? (IDataSourceNode)src.GetChanges(false) : src;
			string key = KeyField(src);
			foreach (DictionaryEntry e in from.GetDictionaryEnumerable())
			{
				string k = (string)e.Key;
				if (e.Value is Hashtable || (e.Value is IDataSource && !importChildren)
					|| (fieldNames != null && k != key && Array.IndexOf(fieldNames, k) < 0))
					continue;
				Set(k, CopyValue(e.Value));
			}
		}

		static object CopyValue(object v)
		{
			IDataSourceNode node = v as IDataSourceNode;
			if (node != null)
				return Copy(node, true);
			IDataSourceSequence seq = v as IDataSourceSequence;
			if (seq == null)
				return v;
			XmlSequence ret = new XmlSequence { Schema = seq.Schema, SchemaElementName = seq.SchemaElementName };
			ret.ImportData(seq, true);
			return ret;
		}

		internal static XmlInfoSet Copy(IDataSourceNode src, bool deep)
		{
			XmlInfoSet ret = new XmlInfoSet(src.Schema, src.SchemaElementName) { Name = src.Name };
			if (deep)
				ret.MergeDeep(src);
			else
				ret.MergePrimitiveOnly(src);
			return ret;
		}

		/// <summary>The records held by a child value: the value itself or a list's items.</summary>
		static IEnumerable<XmlInfoSet> Records(object v)
		{
			if (v is XmlInfoSet)
				return new XmlInfoSet[] { (XmlInfoSet)v };
			return v is XmlSequence ? ((XmlSequence)v).OfType<XmlInfoSet>() : Enumerable.Empty<XmlInfoSet>();
		}

		public void ApplySchema(Schema.ComplexType ctype, bool a, bool b, bool c) { ApplySchema(ctype); }
		public void ApplySchema(Schema.ComplexType ctype, bool a, bool b) { ApplySchema(ctype); }
		public static void ApplySchema(IDataSourceNode node, Schema.ComplexType ctype, bool a, bool b) { ((XmlInfoSet)node).ApplySchema(ctype); }

		/// <summary>Types the record and its subtree: text becomes each field's PrimitiveDataType, child
		/// records and lists get their schema and type, and a single child of a list field becomes a list.</summary>
		public void ApplySchema(Schema.ComplexType ctype)
		{
			if (ctype == null)
				return;
			Schema = ctype.OwnerSchema ?? Schema;
			SchemaElementName = ctype.Name;
			bool wasTracking = track;
			track = false;
			foreach (string k in children.Keys.Cast<string>().ToList())
			{
				Schema.ElementField f = ctype.FindField(k);
				object v = children[k];
				if (f == null)
					continue;
				if (f.IsTypePrimitive)
				{
					children[k] = ConvertValue(v, f.PrimitiveDataType);
					continue;
				}
				if ("".Equals(v))
					v = f.Sequence ? new XmlSequence() : new XmlInfoSet();
				if (f.Sequence && v is XmlInfoSet)
				{
					XmlSequence seq = new XmlSequence();
					seq.Add((XmlInfoSet)v);
					v = seq;
				}
				if (v is XmlSequence)
				{
					((XmlSequence)v).Schema = Schema;
					((XmlSequence)v).SchemaElementName = f.ComplexType;
				}
				Schema.ComplexType childType = Schema.FindElement(f.ComplexType);
				foreach (XmlInfoSet x in Records(v))
					x.ApplySchema(childType);
				Set(k, v);
			}
			track = wasTracking;
		}

		/// <summary>Converts text or another primitive to type t (null when t is null leaves the value).</summary>
		internal static object ConvertValue(object v, Type t)
		{
			t = t == null ? null : Nullable.GetUnderlyingType(t) ?? t;
			if (v == null || v is DBNull)
				return null;
			if (t == null || t.IsInstanceOfType(v))
				return v;
			if (t == typeof(string))
				return v is IConvertible || v is Guid ? Text(v) : v;
			string s = v as string;
			if (s == null)
				return v is IConvertible && typeof(IConvertible).IsAssignableFrom(t) ? Convert.ChangeType(v, t, CultureInfo.InvariantCulture) : v;
			if (s == "")
				return null;
			if (t == typeof(Guid))
				return new Guid(s);
			if (t == typeof(DateTime))
				return DateTime.Parse(s, CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
			if (t == typeof(byte[]))
				return Convert.FromBase64String(s);
			if (t == typeof(TimeSpan))
				return TimeSpan.Parse(s, CultureInfo.InvariantCulture);
			if (t.IsEnum)
				return Enum.Parse(t, s);
			return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
		}

		/// <summary>The text form of a primitive value, as written to XML.</summary>
		internal static string Text(object v)
		{
			if (v is DateTime)
				return ((DateTime)v).ToString("o", CultureInfo.InvariantCulture);
			if (v is double)
				return XmlConvert.ToString((double)v);
			if (v is byte[])
				return Convert.ToBase64String((byte[])v);
			if (v is FileData)
				return ((FileData)v).ConvertToString();
			return Convert.ToString(v, CultureInfo.InvariantCulture);
		}

		public static string XmlValue(object value)
		{
			return System.Security.SecurityElement.Escape(Text(value));
		}

		static Schema.ComplexType TypeOf(IDataSource node)
		{
			return node.Schema == null ? null : node.Schema.FindElement(node.SchemaElementName);
		}

		internal static string KeyField(IDataSource node)
		{
			Schema.ComplexType t = TypeOf(node);
			return t == null || t.PrimaryKey == null || string.IsNullOrEmpty(t.PrimaryKey.Field1) ? "ID" : t.PrimaryKey.Field1;
		}

		public static object GetNodeKey(IDataSourceNode node)
		{
			return node.GetChildData(KeyField(node));
		}

		/// <summary>The value of the type's DisplayExpression field, else the key.</summary>
		public static string GetTitle(IDataSourceNode node)
		{
			Schema.ComplexType t = TypeOf(node);
			object v = t == null || t.DisplayExpression == null ? null : node.GetChildData(t.DisplayExpression);
			return Text(v ?? GetNodeKey(node));
		}

		/// <summary>Fills empty primitive fields with their schema default, and an empty string or Guid
		/// primary key with a new Guid.</summary>
		public static void SetDefaults(IDataSourceNode node)
		{
			Schema.ComplexType t = TypeOf(node);
			if (t == null)
				return;
			foreach (Schema.ElementField f in t.Fields.Values)
				if (f.IsTypePrimitive && f.DefaultValue != null && node.GetChildData(f.Name) == null)
					node.InternalSet(f.Name, f.DefaultValue);
			string key = KeyField(node);
			Schema.ElementField kf = t.FindField(key);
			Type kt = kf == null ? null : kf.PrimitiveDataType;
			object kv = node.GetChildData(key);
			if ((kv == null || "".Equals(kv)) && (kt == null || kt == typeof(string) || kt == typeof(Guid)))
				node.InternalSet(key, ConvertValue(Guid.NewGuid().ToString(), kt));
		}

		public static void SetDefaultsDeep(IDataSourceNode node)
		{
			SetDefaults(node);
			foreach (DictionaryEntry e in node.GetDictionaryEnumerable())
				if (e.Value is IDataSourceNode)
					SetDefaultsDeep((IDataSourceNode)e.Value);
				else if (e.Value is IDataSourceSequence)
					foreach (object x in (IDataSourceSequence)e.Value)
						if (x is IDataSourceNode)
							SetDefaultsDeep((IDataSourceNode)x);
		}

		/// <summary>The record as XML (see the top of this file), loadable by XmlFile.LoadText.</summary>
		public override string ToString()
		{
			StringWriter sw = new StringWriter(CultureInfo.InvariantCulture);
			using (XmlWriter w = XmlWriter.Create(sw, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true }))
				WriteValue(w, Name ?? "Root", this);
			return sw.ToString();
		}

		/// <summary>Writes the database file: the record under its Name (else its type name) with the header
		/// (application version and counters) as first child. Returns the file's size in bytes.</summary>
		public long WriteToFile(string path, string appVersion, Hashtable counters = null)
		{
			using (XmlWriter w = XmlWriter.Create(path, new XmlWriterSettings { Indent = true }))
			{
				w.WriteStartElement(XmlConvert.EncodeLocalName(Name ?? SchemaElementName ?? "Root"));
				w.WriteStartElement(XmlFile.Header);
				w.WriteAttributeString("AppVersion", appVersion);
				if (counters != null)
					foreach (DictionaryEntry c in counters)
					{
						w.WriteStartElement("Counter");
						w.WriteAttributeString("Type", c.Key.ToString());
						w.WriteString(Text(c.Value));
						w.WriteEndElement();
					}
				w.WriteEndElement();
				WriteChildren(w, this);
				w.WriteEndElement();
			}
			return new FileInfo(path).Length;
		}

		static void WriteChildren(XmlWriter w, IDataSourceNode node)
		{
			foreach (DictionaryEntry e in node.GetDictionaryEnumerable())
				WriteValue(w, (string)e.Key, e.Value);
		}

		static void WriteValue(XmlWriter w, string name, object v)
		{
			if (v is IDataSourceNode)
			{
				w.WriteStartElement(XmlConvert.EncodeLocalName(name));
				WriteChildren(w, (IDataSourceNode)v);
				w.WriteEndElement();
			}
			else if (v is IDataSourceSequence)
			{
				foreach (object x in (IDataSourceSequence)v)
					WriteValue(w, name, x);
			}
			else if (v != null && (v is byte[] || !(v is ICollection)))
				w.WriteElementString(XmlConvert.EncodeLocalName(name), Text(v));
		}
	}

	public class XmlSequence : IDataSourceSequence, IProvidesSchema, ICollection
	{
		List<IDataSource> items = new List<IDataSource>();
		bool own = true;
		/// <summary>The field that holds the list in its parent record.</summary>
		internal string Name;

		public XmlSequence() { }
		/// <summary>takeOwnership false: Add leaves the items' Parent as it is.</summary>
		public XmlSequence(bool takeOwnership) { own = takeOwnership; }

		public bool DoNotTakeOwnership { set { own = !value; } }
		public IDataSource Parent { get; set; }
		public Schema Schema { get; set; }
		/// <summary>The item type.</summary>
		public string SchemaElementName { get; set; }
		public string Path { get; set; }
		public int Count { get { return items.Count; } }
		public int ChildCount { get { return items.Count; } }
		public object GetChildData(string name) { return null; }

		/// <summary>0-based.</summary>
		public object this[int index] { get { return items[index]; } }
		/// <summary>1-based.</summary>
		public IDataSource ItemAt(int position) { return items[position - 1]; }

		public void Add(IDataSource item)
		{
			if (own && item is XmlInfoSet)
				((XmlInfoSet)item).Parent = this;
			items.Add(item);
		}

		public void AddRange(IEnumerable items)
		{
			foreach (IDataSource item in items)
				Add(item);
		}

		public void Remove(IDataSource item)
		{
			int i = items.FindIndex(x => object.ReferenceEquals(x, item));
			if (i >= 0)
				items.RemoveAt(i);
		}

		/// <summary>0-based.</summary>
		public void RemoveRange(int index, int count) { items.RemoveRange(index, count); }

		/// <summary>Stable sort by the columns' values; nulls come first in ascending order.</summary>
		public void Sort(SortColumn[] sort)
		{
			if (sort == null || sort.Length == 0)
				return;
			IComparer<object> cmp = Comparer<object>.Create(CompareValues);
			IOrderedEnumerable<IDataSource> q = null;
			foreach (SortColumn c in sort)
			{
				Func<IDataSource, object> key = x => x.GetChildData(c.ColumnID);
				bool desc = c.Direction == SortDirection.Descending;
				if (q == null)
					q = desc ? items.OrderByDescending(key, cmp) : items.OrderBy(key, cmp);
				else
					q = desc ? q.ThenByDescending(key, cmp) : q.ThenBy(key, cmp);
			}
			items = q.ToList();
		}

		static int CompareValues(object a, object b)
		{
			if (a == null || b == null)
				return a == null ? (b == null ? 0 : -1) : 1;
			if (a is IComparable && a.GetType() == b.GetType())
				return ((IComparable)a).CompareTo(b);
			return string.Compare(XmlInfoSet.Text(a), XmlInfoSet.Text(b), StringComparison.CurrentCulture);
		}

		/// <summary>Adds copies of source's records (deep, or primitive fields only), keeping their paths.</summary>
		public void ImportData(IDataSourceSequence source, bool deep)
		{
			foreach (IDataSourceNode node in source)
			{
				XmlInfoSet copy = XmlInfoSet.Copy(node, deep);
				copy.Path = node.Path;
				Add(copy);
			}
		}

		/// <summary>Sets each row's Path to queryPath with the last step's predicate replaced by the row's key.</summary>
		public static void SetPaths(CPathExpression queryPath, XmlSequence rows)
		{
			foreach (IDataSourceNode row in rows.items)
			{
				CPathExpression p = queryPath.Clone();
				p.GetLastPathItem().ClearPredicates();
				p.AppendPredicate(XmlInfoSet.KeyField(row), XmlInfoSet.GetNodeKey(row));
				row.Path = p.ToString();
			}
		}

		public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
		void ICollection.CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }
		bool ICollection.IsSynchronized { get { return false; } }
		object ICollection.SyncRoot { get { return this; } }
	}

	/// <summary>Reads the XML form described at the top of this file.</summary>
	public static class XmlFile
	{
		internal const string Header = "XmlDb.Header";

		/// <summary>The record typed as rootType, or null when the text is not XML.</summary>
		public static object LoadText(string xml, Schema.ComplexType rootType)
		{
			XmlInfoSet ret = (XmlInfoSet)LoadText(xml);
			if (ret != null)
				Typed(ret, rootType.OwnerSchema, rootType);
			return ret;
		}

		/// <summary>The untyped record, or null when the text is not XML.</summary>
		public static IDataSource LoadText(string xml)
		{
			XElement root;
			try
			{
				root = XElement.Parse(xml);
			}
			catch (XmlException)
			{
				return null;
			}
			XmlInfoSet ret = Build(root);
			ret.SetTrackChangesDeep(true);
			return ret;
		}

		/// <summary>The typed root record, or null for an empty or invalid file; fills counters from the header.</summary>
		public static object LoadFile(string moniker, Schema schema, Schema.ComplexType rootType, bool largeFile, Hashtable counters)
		{
			try
			{
				XElement root = XDocument.Load(moniker).Root;
				XElement header = root.Element(Header);
				if (header != null && counters != null)
					foreach (XElement c in header.Elements("Counter"))
						counters[(string)c.Attribute("Type")] = int.Parse(c.Value, CultureInfo.InvariantCulture);
				return Typed(Build(root), schema, rootType);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>The untyped root record, or null for an empty or invalid file.</summary>
		public static XmlInfoSet LoadFile(string moniker)
		{
			try
			{
				XmlInfoSet ret = Build(XDocument.Load(moniker).Root);
				ret.SetTrackChangesDeep(true);
				return ret;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>The application version stored in the file's header, or null.</summary>
		public static string GetFileSchema(string moniker)
		{
			try
			{
				using (XmlReader r = XmlReader.Create(moniker))
					return r.ReadToFollowing(Header) ? r.GetAttribute("AppVersion") : null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		static XmlInfoSet Typed(XmlInfoSet node, Schema schema, Schema.ComplexType rootType)
		{
			node.Schema = schema;
			node.ApplySchema(rootType);
			node.SetTrackChangesDeep(true);
			return node;
		}

		static XmlInfoSet Build(XElement e)
		{
			XmlInfoSet node = new XmlInfoSet { Name = XmlConvert.DecodeName(e.Name.LocalName) };
			foreach (XElement c in e.Elements())
			{
				if (c.Name.LocalName == Header)
					continue;
				string name = XmlConvert.DecodeName(c.Name.LocalName);
				object v = c.HasElements ? Build(c) : c.Value;
				if (!node.Contains(name))
				{
					node[name] = v;
					continue;
				}
				XmlSequence seq = node[name] as XmlSequence;
				if (seq == null)
				{
					seq = new XmlSequence();
					seq.Add(node[name] as IDataSource);
					node[name] = seq;
				}
				seq.Add(v as IDataSource);
			}
			return node;
		}
	}

	/// <summary>The stored record at a path, read when constructed (so it keeps the values from before a
	/// later write); every member goes to that record, or to an empty record of the type when none is stored.</summary>
	public class LazyNode : IDataSourceNode
	{
		IDataSourceNode node;

		public LazyNode(IQueryEngineHost host, IQuerySourceSession source, CPathExpression path, Schema schema, string typeName)
		{
			node = host.RunSnapshotQueryNode(source.StartSession(), path) ?? new XmlInfoSet(schema, typeName);
		}

		public string Name { get { return node.Name; } }
		public IDataSource Parent { get { return node.Parent; } }
		public string Path { get { return node.Path; } set { node.Path = value; } }
		public Schema Schema { get { return node.Schema; } set { node.Schema = value; } }
		public string SchemaElementName { get { return node.SchemaElementName; } set { node.SchemaElementName = value; } }
		public int ChildCount { get { return node.ChildCount; } }
		public object GetChildData(string name) { return node.GetChildData(name); }
		public void InternalSet(string name, object value) { node.InternalSet(name, value); }
		public void Unset(string name) { node.Unset(name); }
		public IEnumerable GetDictionaryEnumerable() { return node.GetDictionaryEnumerable(); }
		public IDataSource GetChanges(bool reset) { return node.GetChanges(reset); }
		public override string ToString() { return node.ToString(); }
	}

	/// <summary>A file value: bytes in memory or a file on disk, with its client name and MIME type.</summary>
	public class FileData : ICelFileStream
	{
		string diskPath;
		byte[] bytes;
		Stream stream;

		public FileData() { }
		/// <summary>Refers to the file at diskPath; flag is always false in the callers and not used.</summary>
		public FileData(string diskPath, bool flag) { this.diskPath = diskPath; }

		public string FileName { get; set; }
		public string ContentType { get; set; }
		public byte[] Bytes { set { bytes = value; stream = null; } }
		public string SuggestedName { get { return FileName; } }

		/// <summary>A seekable stream over the content (reopened after the caller disposes it), or null.</summary>
		public Stream FileStream
		{
			get
			{
				if (stream == null || !stream.CanRead)
					stream = bytes != null ? new MemoryStream(bytes) : diskPath != null ? File.Open(diskPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) : null;
				return stream;
			}
		}

		/// <summary>"name@!@content_type@!@base64 content", the form written to a transaction log.</summary>
		public string ConvertToString()
		{
			byte[] data = bytes ?? (diskPath != null ? File.ReadAllBytes(diskPath) : new byte[0]);
			return FileName + "@!@" + (ContentType ?? "").Replace("/", "_") + "@!@" + Convert.ToBase64String(data);
		}
	}
}
