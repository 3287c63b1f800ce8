/*
 * Keeps an application's data as one in-memory XmlInfoSet tree, loaded from and written to
 * schema-based XML files, and serves it to the host through file, query, action, search and
 * upgrade interfaces. OnLoadComplete stores the host and calls SetUpSchema, which builds one
 * XmlFileActionGroup per schema type. DatabaseAction.Execute resolves a path, checks permissions,
 * validates, changes dataStore through Insert, ReplaceElement or DeleteNode, then reports a
 * ChangeSet and raises business events. Save writes dataStore with the Counters table, which
 * OpenMoniker clears and refills, so per-type counters persist with the file.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Reflection;
using SaxdaAPI;
using AppSharp.XAML;
using Radeo.Utilities;
using System.Collections.Generic;

namespace XmlDbAdapter
{
    /// <summary>
    /// Fields tagged NonSerialized (StoreFilesInXml, Counters, CheckPermissions, the Fire and
    /// Validate flags, Actions) are excluded from field serialization, so they come back at their
    /// initial values rather than as saved.
    /// </summary>
    [Serializable]
	public class XmlFileDb : System.Windows.Forms.UserControl, ICeliumClient, IFileManager, IQuerySourceSession, ISchemaSource, IXAMLItem, IRestartable, ISupportsUserSettings, ITextSearchable, ITransactionLog, ICeliumCloseNotification

	{
    #region Constants
        /// <summary>
        /// Localizable message texts; the '$' in the first two is replaced with a field title by
        /// CheckMandatoryFields, and ErrorRecordExists is thrown by Insert when a single-valued
        /// field already holds a record.
        /// </summary>
        [Serializable]
        public class Constants
        {
			[XamlLocalizable] public static object ErrorFieldMissing1 = "The $ field is missing";
			[XamlLocalizable] public static object ErrorFieldMissing2 = "The $ field must be supplied";
			[XamlLocalizable] public static object ErrorFieldMissing3 = "Fields Missing";
			[XamlLocalizable] public static object ErrorFieldMissing4 = "Additional fields were missing but were not reported";
			[XamlLocalizable] public static object ErrorRecordExists = "A record already exists; cannot create, can only update";
        }
        public Constants ConstantList = new Constants();

		/// <summary>
		/// Names for the change, insert, update, delete and post-delete business events; Execute
		/// and CascadeDeleteEvents take the events they raise from each type's schema definition,
		/// not from these strings.
		/// </summary>
		public const string ChangeEventName = "ChangeEvent";
		public const string InsertEventName = "InsertEvent";
		public const string UpdateEventName = "UpdateEvent";
		public const string DeleteEventName = "DeleteEvent";
		public const string PostDeleteEventName = "PostDeleteEvent";
		#endregion
		
		#region Editable values
		/// <summary>
		/// When set, Execute skips the permission check on inserts; updates and deletes are still
		/// checked whenever CheckPermissions is set.
		/// </summary>
		public bool OptimizeQueries;
		public Helper DBHelper;

		public string DocumentRootFolder;
		
		/// <summary>
		/// When false, inserts and updates pass their data through DBHelper.CheckForFileData before
		/// it is stored.
		/// </summary>
		[NonSerialized] public bool StoreFilesInXml;
		/// <summary>
		/// File opened, or created, when loading completes and saved again when the host closes
		/// this client; see OnLoadComplete and ICeliumCloseNotification.Close.
		/// </summary>
		public string LoadFileWhenDone;
        /// <summary>
        /// Template copied to LoadFileWhenDone when that file does not yet exist.
        /// </summary>
        public string DefaultFile;
		/// <summary>
		/// Last number issued per complex type name, shared by all counter fields of that type;
		/// Save writes it with the data, OpenMoniker clears it before loading, and inserts update
		/// it under a lock on the table.
		/// </summary>
		[NonSerialized] public Hashtable Counters = new Hashtable();
		public bool Locking = true;

		/// <summary>
		/// FileClassName and FileExtension feed the dialog filter, the dialog titles and the
		/// 'noname' file name returned by NewFile.
		/// </summary>
		public string FileClassName = "Xml Document";
		public string FileExtension = "xml";

		/// <summary>
		/// A search catalog: RootPath is a query path whose results are scanned, and the string
		/// form of Title is the catalog name listed by Catalogs and matched in StartSearch.
		/// </summary>
		[Serializable]
		public class SearchablePath
		{
			public string RootPath;
			[XamlLocalizable] public object Title;
		}

		public SearchablePath[] SearchCatalogs;

		/// <summary>
		/// List of upgrade steps; CheckUpgrade fills DoubleVer from FromVersion and sorts the steps
		/// with UpgradeComparer so they are applied oldest first.
		/// </summary>
		[Serializable]
		public class UpgradePathDef
		{
			[Serializable]
			public class Upgrade
			{
				public string FromVersion;
				public string ToVersion;
				[Memo] public string UpgradeHelp; //Allows the developer to specify steps the user must go through before upgrading
				[Memo] public string UpgradeScript; //An upgrade program that is applied to the file
				public FieldUpgradePathDef UpgradeFieldScript = new FieldUpgradePathDef();
				
				/// <summary>
				/// Numeric form of FromVersion from GetDoubleVer; it is set only inside
				/// CheckUpgrade, so it stays 0 until that runs.
				/// </summary>
				internal double DoubleVer;
			}
			public Upgrade[] Upgrades;
			
			/// <summary>
			/// Orders Upgrade objects by DoubleVer ascending, equal values comparing as 0; an item
			/// that is not an Upgrade makes the cast throw InvalidCastException.
			/// </summary>
			public class UpgradeComparer : IComparer
			{
				public int Compare( object x, object y )
				{
					if( ((Upgrade)x).DoubleVer == ((Upgrade)y).DoubleVer)
						return 0;
					if(((Upgrade)x).DoubleVer > ((Upgrade)y).DoubleVer)
						return 1;
					if(((Upgrade)x).DoubleVer < ((Upgrade)y).DoubleVer)
						return -1;
					return 0;
				}
			}
		}
		public UpgradePathDef UpgradePath = new UpgradePathDef();

		/// <summary>
		/// When set, Save also writes a '.backup' copy next to the file, at most once for each full
		/// day since the last backup write.
		/// </summary>
		public bool AutoBackups = false;
		/// <summary>
		/// Enables the security manager checks in DatabaseAction.Execute; each check also denies
		/// the action when it reports noQuery.
		/// </summary>
		[NonSerialized]
		public bool CheckPermissions = true;
    #endregion

    #region Database Schema
        /// <summary>
        /// When not null, GetDatabaseSchema resolves this reference through the host on every call
        /// and the inline DatabaseSchema is ignored.
        /// </summary>
        [RestartOnChange(true), ObjectSource(typeof(SaxdaAPI.Schema), null)]
		public string DatabaseSchemaRef;
		
		[RestartOnChange(true)] public Schema DatabaseSchema = new Schema();

		/// <summary>
		/// Built by SetUpSchema with a '_actions' URI and a 'master' reference to the database
		/// schema; every action group is created against it.
		/// </summary>
		private Schema actionSchema;

		/// <summary>
		/// Resolves through the host on each call, so a changed reference takes effect at once; a
		/// resolved object that is not a Schema comes back as null from the 'as' cast.
		/// </summary>
		public Schema GetDatabaseSchema()
		{
			if(DatabaseSchemaRef != null)
				return host.Resolve(DatabaseSchemaRef) as Schema;
			else
				return DatabaseSchema;
		}

        /// <summary>
        /// Name of the root element type; when null or empty, GetRootType falls back to the name of
        /// the schema's Root element.
        /// </summary>
        [InstanceReference("?XmlFileDb/DatabaseSchema/ElementDefinitions!Name")]
        public string RootType;
    #endregion

		/// <summary>
		/// Each instance gets a fresh GUID string as InternalID before the component setup creates
		/// the autosave timer.
		/// </summary>
		public XmlFileDb()
		{
			InternalID = Guid.NewGuid().ToString();
			InitializeComponent();
		}

		public void SuspendOperations(string reason)
		{

		}

		public void ResumeOperations()
		{

		}
		
		#region DataStore
		/// <summary>
		/// The whole loaded database; NewFile, OpenInfoSet and SetRoot replace the object itself,
		/// so code holding an earlier reference keeps the old tree.
		/// </summary>
		internal XmlInfoSet dataStore = new XmlInfoSet();
		
		////////////////////////////////////////////////////////////
		/// Clears the database.

		public void Clear()
		{
			// Resets through NewFile, which also clears the dirty flag and sends Clear and Images
			// updates to the host.
			NewFile(false);
		}
		#endregion

		#region Common Database Functions

		
		public void SetRoot(XmlInfoSet iset)
		{
			dataStore = iset;		
		}
		
		/// <summary>
		/// Type name to action group map; SetUpSchema and RestartOnPropertyChange set it to null so
		/// that GetAction rebuilds it from Actions on its next call.
		/// </summary>
		private Hashtable actionCacheLookup = new Hashtable();

		public XmlFileActionGroup GetAction(string typeName)
		{
			if(actionCacheLookup == null)
			{
				actionCacheLookup = new Hashtable();
				foreach(XmlFileActionGroup a in Actions)
					actionCacheLookup[a.CType.Name] = a;
			}
			
			// A type name with no action group gives null; when two groups share a type name, the
			// later one in Actions wins.
			return (XmlFileActionGroup)actionCacheLookup[typeName];
		}

		public IDataSourceNode GetDataStore()
		{
			return dataStore;
		}

		public void SetTrackChanges(bool trackChanges)
		{
			dataStore.SetTrackChangesDeep(trackChanges);
		}

		public IDataSourceNode GetChanges(bool reset)
		{
			return (IDataSourceNode)dataStore.GetChanges(reset);
		}
		
		private Hashtable eventLookupCache = new Hashtable();

		/// <summary>
		/// Compiles the string path into a CPathExpression and forwards to the overload below.
		/// </summary>
		public ActionReturn RaiseEvent(string[] ignoreWarnings, BusinessEventImpl eventToFire, string ctype, string path, IDataSourceNode oldData, ref IDataSource newData)
		{
			return RaiseEvent(ignoreWarnings, eventToFire, ctype, CPathExpression.Compile(path), oldData, ref newData);
		}
		
		/// <summary>
		/// Fires a business event through the host only when FireEvents is set and the host has a
		/// handler for it; the event input is built from the old and new data with the path
		/// rendered as a string. Data the handler hands back replaces newData. A result is returned only when the handler cancels the action,
		/// with Successful forced to false; in every other case, including a handled event that
		/// goes through, the method returns null, so callers treat null as permission to continue.
		/// </summary>
		public ActionReturn RaiseEvent(string[] ignoreWarnings, BusinessEventImpl eventToFire, string ctype, CPathExpression path, IDataSourceNode oldData, ref IDataSource newData)
		{
			if(!FireEvents) return null;
			
			IDataSourceNode newDataNode = null;
			
			if(host.IsEventHandled(eventToFire))
			{
				bool cancelAction;

				ActionReturn eventRet = null;
				string xpathS = (path == null) ? null : path.ToString(true);
				IDataSource eventInput = eventToFire.GenerateInput(xpathS, oldData, newData as IDataSourceNode);
				eventInput.Path = xpathS;

				eventRet = host.FireEvent(eventToFire, path, eventInput, out cancelAction, ignoreWarnings);
				
				newDataNode = eventRet.Data as IDataSourceNode;
				if(newDataNode != null)
					newData = newDataNode;
				
				if(cancelAction)
				{
					eventRet.Successful = false;
					return eventRet;
				}
			}
			
			return null;
		}
		#endregion

		#region Common Data Functions
		
		public string Name {
			get {return base.Name;} set {base.Name = value;}
		}
		
		/// <summary>
		/// The setter raises DirtyFlagChanged with null arguments on every assignment, even when
		/// the value does not change.
		/// </summary>
		[PropertyNonSerialized] public bool Dirty
		{
			get { return dirty;} 
			set {dirty = value;
				 if(DirtyFlagChanged != null)
					 DirtyFlagChanged(this, null);
			}
		}


		/// <summary>
		/// Detaches node from its parent: info-set parents drop it by its Name, sequence parents
		/// remove the node object itself, and any other parent type is left untouched.
		/// </summary>
		public void DeleteNode(IDataSourceNode node)
		{
			IDataSource owner = node.Parent;
			if(owner is XmlInfoSet)
				((XmlInfoSet)owner).Remove(node.Name);
			if(owner is XmlSequence)
				((XmlSequence)owner).Remove(node);
		}

		/// <summary>
		/// Merges into the existing root rather than replacing the object, so dataStore keeps its
		/// identity for anyone holding it.
		/// </summary>
		public void UpdateRoot(IDataSourceNode node)
		{
			dataStore.Merge(node);
		}

		/// <summary>
		/// Adds data under field of node and returns what was attached. When node is the live root
		/// and field is null the data is merged into the root instead. Otherwise a fresh XmlInfoSet
		/// copy of data is typed from the field's declared complex type, given schema defaults and
		/// then overlaid with the defaults table; that copy, not the caller's object, is attached.
		/// Sequence fields get a new XmlSequence on first insert; a single-valued field that
		/// already holds a value throws ErrorRecordExists.
		/// </summary>
		public IDataSourceNode Insert(IDataSource node, string field, IDataSourceNode data, Hashtable defaults)
		{
			using(NodeLock(node, true))
			{
				// ReferenceEquals rather than equality, so only the live dataStore object takes
				// the merge path.
				if(object.ReferenceEquals(node, dataStore) && field == null)
				{
					UpdateRoot(data);
					return data;
				}
				else
				{
					// Copying first means the caller's node is never attached to the tree; callers
					// must use the returned copy afterwards.
					XmlInfoSet testData = new XmlInfoSet();
					testData.MergeDeep(data);
					data = testData;

					Schema.ComplexType nodeType = node.Schema.FindElement(node.SchemaElementName);
					Schema.ElementField nodef = nodeType.FindField(field);

					// A field not declared on node's type stops the insert here, before anything
					// is attached.
					if(nodef == null)
						throw new ApplicationException("The path could not be resolved at " + field);

					data.Schema = GetDatabaseSchema();
					data.SchemaElementName = nodef.ComplexType;
					
					XmlInfoSet.ApplySchema(data, data.Schema.FindElement(data.SchemaElementName),false, true);

					// Defaults are written after ApplySchema, so they override schema defaults for
					// the same key.
					foreach(DictionaryEntry de in defaults)
						testData[de.Key.ToString()] = de.Value;

					// For an info-set parent, an int already held in a complex field is treated as
					// a stored reference and cleared, so the single-valued check below sees null
					// and accepts the new record.
					if(node is XmlInfoSet)
					{
						//If we want a singleton (non sequence) object then we first overwrite the ID that
						//may already have been set there.
						if(!nodef.IsTypePrimitive && ((XmlInfoSet)node)[field] is int)
						{
							((XmlInfoSet)node).InternalSet(field, null);
						}

						// A sequence field that currently holds a single node is rejected rather
						// than turned into a sequence.
						if(nodef.Sequence)
						{
							object currVal = ((XmlInfoSet)node)[field];

							if(currVal is IDataSourceNode)
								throw new ApplicationException("Input for field " + field + " contains a node when a sequence was expected.");
							// The sequence is created on first use and typed from the field's
							// complex type, so later inserts append to the same sequence.
							if(currVal == null)
							{
								currVal = new XmlSequence();
								IDataSourceSequence inSeq = (IDataSourceSequence)currVal;
								inSeq.Schema = GetDatabaseSchema();
								inSeq.SchemaElementName = nodef.ComplexType;                     
								((XmlInfoSet)node)[field] = inSeq;
							}

							((XmlSequence)currVal).Parent = node;
							((XmlSequence)currVal).Add(data);
						}
						else if(((XmlInfoSet)node)[field] == null)
							((XmlInfoSet)node)[field] = data;
						else
							throw new ApplicationException(Constants.ErrorRecordExists.ToString().ToString());
					}
					if(node is XmlSequence)
					{
						((XmlSequence)node).Add(data);
					}

					testData.Locked = true;

					return data;
				}
			}
		}

		/// <summary>
		/// Merges data into an existing info set in place, so references to that node stay valid;
		/// any other node type throws.
		/// </summary>
		public void ReplaceElement(IDataSource node, IDataSourceNode data)
		{
			using(NodeLock(node, true))
			{
				if(node is XmlInfoSet)
				{
					((XmlInfoSet)node).Merge(data);		
				}
				else
				{
					throw new ApplicationException("Invalid node type");
				}
			}
		}

		/// <summary>
		/// The Windows Forms timer gets a 5000 ms interval and its Tick wired to
		/// autoSaveTimer_Tick; it is not enabled here, and only the user settings branch of
		/// SetUpAutoSave enables it.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.autoSaveTimer = new System.Windows.Forms.Timer(this.components);

			this.autoSaveTimer.Interval = 5000;
			this.autoSaveTimer.Tick += new System.EventHandler(this.autoSaveTimer_Tick);

			this.Name = "XmlFileDb";
		}
		#endregion
		
		#region Data Access Stuff
		/// <summary>
		/// Depth first: adds every complex type of each referenced schema, then recurses into that
		/// schema's own references, so a schema reached through two references has its types added
		/// each time.
		/// </summary>
		private void AddReferencedSchemaTypes(Schema schema, ArrayList types)
		{
			if(schema.ReferencedSchemas!=null)
				foreach(Schema.SchemaReference sr in schema.ReferencedSchemas)
				{
					foreach(Schema.ComplexType ct in sr.GetSchema(host).ElementDefinitions.Values)
					{
						types.Add(ct);
					}
					AddReferencedSchemaTypes(sr.GetSchema(host), types);
				}
		}
		
		/// <summary>
		/// Discards the action cache and rebuilds Actions from scratch: one XmlFileActionGroup for
		/// every complex type in the database schema and, recursively, in the schemas it
		/// references. The root info set is retyped only when the schema declares a Root; otherwise
		/// dataStore keeps its previous typing.
		/// </summary>
		private void SetUpSchema()
		{
			actionCacheLookup = null;

			actionSchema = new Schema();
			// The action schema URI is the database schema URI with '_actions' appended, e.g.
			// 'urn:db' becomes 'urn:db_actions'.
			actionSchema.Uri = GetDatabaseSchema().Uri + "_actions";
			actionSchema.AddReference("master", GetDatabaseSchema());
			
			ArrayList temp = new ArrayList();
			ArrayList actions = new ArrayList();
			Schema schema = GetDatabaseSchema();
			ArrayList allStuff = new ArrayList(schema.ElementDefinitions.Values);
			AddReferencedSchemaTypes(schema,allStuff);
			foreach(Schema.ComplexType ct in allStuff)
			{
				XmlFileActionGroup ia = new XmlFileActionGroup(this, actionSchema, ct);
				temp.Add(ia);
			}
			Actions = (XmlFileActionGroup[])temp.ToArray(typeof(XmlFileActionGroup));

			if(GetDatabaseSchema()!=null && GetDatabaseSchema().Root!=null)
			{
				dataStore.Schema = GetDatabaseSchema(); dataStore.SchemaElementName = GetRootType();
			}
		}
		

		/// <summary>
		/// Reports required primitive fields that are absent; calculated, optional and complex
		/// fields are skipped. Each missing field adds a warning with '$' replaced by its title.
		/// Four are listed by name; on a fifth the summary warning is added and the method returns
		/// at once, so six missing fields give four named warnings plus the summary. Returns null
		/// when nothing is missing.
		/// </summary>
		private ActionReturn CheckMandatoryFields(IDataSourceNode node, Schema.ComplexType ctype)
		{
			int cnt = 0;
            ActionReturn ret = new ActionReturn();
			foreach(Schema.ElementField ef in ctype.GetSortedFields())
				if(!ef.IsCalculated && !ef.Optional && node.GetChildData(ef.Name) == null && ef.IsTypePrimitive)
				{
                    if (cnt>3)
                    {
                        ret.AddWarning(Radeo.Utilities.Utility.ToString(Constants.ErrorFieldMissing3), Radeo.Utilities.Utility.ToString(Constants.ErrorFieldMissing4));
                        return ret;
                    }
                    
                    ret.AddWarning(Constants.ErrorFieldMissing1.ToString().Replace("$", ef.GetTitle()),
                        Constants.ErrorFieldMissing2.ToString().Replace("$", ef.GetTitle()));
                    cnt++;
				}
            if (cnt == 0)
                return null;
            else
                return ret;
		}

		/// <summary>
		/// Returns null when the node passes. The node's own schema type decides the checks, and an
		/// unknown type skips validation altogether. Mandatory fields are checked only when
		/// updateInsert is false, which is how inserts call it; then the type's ValidateEvent is
		/// raised if the host handles it, and a failed result is returned. oldData is not
		/// consulted.
		/// </summary>
		public ActionReturn ValidateNode(XmlInfoSet oldData, IDataSourceNode node, string[] ignoredWarnings, bool updateInsert)
		{
			Schema.ComplexType nodeComplex = node.Schema.FindElement(node.SchemaElementName);

			if(nodeComplex == null)
				return null;
			
			//Validate for mandatory fields
			if(!updateInsert)
			{        
				ActionReturn fldVal = CheckMandatoryFields(node, nodeComplex);
				if(fldVal != null)
					return fldVal;
			}

			if(!host.IsEventHandled(nodeComplex.ValidateEvent))
				return null;

			//Fire app validation
			IDataSource valNode = node;

			ActionReturn ar1 = RaiseEvent(ignoredWarnings, nodeComplex.ValidateEvent, node.SchemaElementName, (string)null, null, ref valNode);
			if(ar1 != null && !ar1.Successful)
			{
				return ar1;
			}
			return null;
		}


		public event EventHandler DirtyFlagChanged;
		
		/// <summary>
		/// Empties the existing root in place and asks the host to refresh images; unlike NewFile
		/// it keeps the dataStore object and leaves the dirty flag alone.
		/// </summary>
		public void InsertNewRoot()
		{
			dataStore.Clear();	

			this.SendImages();
		}
		#endregion

		#region IFileManager Stuff
        string	IFileManager.FileClassName { 
        get{return FileClassName;}}
        
		public bool SupportsSaving {
			get {return true;}
		}

		public bool SupportsOpening
		{
			get {return true;}
		}

		/// <summary>
		/// With the default values this reads 'Xml Document (*.xml)|*.xml|All Files (*.*)|*.*'.
		/// </summary>
		string DialogFilterString
		{
			get {return FileClassName + " (*." + FileExtension + ")|*." + FileExtension + "|All Files (*.*)|*.*";}
		}	

		/// <summary>
		/// Replaces dataStore with an empty info set typed and named as the root type, resets
		/// Dirty, then sends Clear and Images updates. The returned name is 'noname.' plus
		/// FileExtension, e.g. 'noname.xml'; useDefaultTemplate is not consulted.
		/// </summary>
		public string NewFile(bool useDefaultTemplate)
		{
			Dirty = false;
			
			dataStore = new XmlInfoSet();
			dataStore.Schema = GetDatabaseSchema(); dataStore.SchemaElementName = GetRootType();
            dataStore.Name = dataStore.SchemaElementName;

			this.SendClear();	
			this.SendImages();

			return "noname." + FileExtension;
		}

		/// <summary>
		/// Returns the chosen path, or null when the user cancels; the dialog is owned by the
		/// host's main window.
		/// </summary>
		public string ShowOpenDialog()
		{
			OpenFileDialog ofd = new OpenFileDialog();

			ofd.CheckFileExists = true;
			ofd.CheckPathExists = true;
			ofd.DefaultExt = FileExtension;
			ofd.Filter = DialogFilterString;
			ofd.Title = "Open " + FileClassName;
			ofd.ValidateNames = true;
			
			if(ofd.ShowDialog(host.GetMainWindow()) != System.Windows.Forms.DialogResult.OK)
				return null;

			return ofd.FileName;
		}

		public bool IsDirty 
		{
			get {return dirty;}
		}

		/// <summary>
		/// Writes dataStore with the application version and Counters and records the written size;
		/// Dirty is cleared only after the write returns, so a throwing write leaves the data
		/// marked dirty. Exceptions are rethrown unchanged.
		/// </summary>
		public FileSaveResult Save(string moniker)
		{
			try
			{
				lastLoadedDatabaseSize = this.dataStore.WriteToFile(moniker, host.VersionInfo.AppVersion, Counters);

				Dirty = false;

				// The backup is rewritten when it is missing or when its last write is at least
				// one whole day old; a backup written 23 hours ago gives Days 0 and is kept.
				if(this.AutoBackups)
				{
					string backupName = moniker + ".backup";
					bool doBackup = false;

					if(!System.IO.File.Exists(backupName))
						doBackup = true;
					else
					{
						DateTime fileCreateTime = System.IO.File.GetLastWriteTime(backupName);

						if((DateTime.Now - fileCreateTime).Days >= 1)
							doBackup = true;
					}

					if(doBackup)
						this.dataStore.WriteToFile(backupName, host.VersionInfo.AppVersion, Counters);
				}

				return FileSaveResult.NoError;
			}
			catch(Exception)
			{
				throw;
			}
		}
		
		public bool SupportsSaveAs
		{
			get
			{
				return true;
			}
		}
		/// <summary>
		/// Pre-fills the current moniker; CheckFileExists false lets a new file name be chosen.
		/// Null means the user cancelled.
		/// </summary>
		public string ShowSaveAsDialog(string currentMoniker)
		{
			FileDialog ofd = new SaveFileDialog();

			ofd.CheckFileExists = false;
			ofd.CheckPathExists = true;
			ofd.DefaultExt = FileExtension;
			ofd.Filter = DialogFilterString;
			ofd.Title = "Save " + FileClassName + " As...";
			ofd.ValidateNames = true;
			
			ofd.FileName = currentMoniker;

			if(ofd.ShowDialog(host.GetMainWindow()) != System.Windows.Forms.DialogResult.OK)
				return null;

			return ofd.FileName;
		}

		/// <summary>
		/// Checks that every item in each top-level sequence of the root names that sequence as its
		/// Parent; the first mismatch throws.
		/// </summary>
		private void ValidateRoot()
		{
			foreach(DictionaryEntry de in dataStore.GetDictionaryEnumerable())
			{
				IDataSourceSequence nodes = de.Value as IDataSourceSequence;
				if(nodes != null)
				{
					foreach(IDataSource ds in nodes)
					{
						if(!object.ReferenceEquals(ds.Parent, nodes))
							throw new ApplicationException("Invalid database state");
					}
				}
			}
		}
		
		/// <summary>
		/// Parses XML text against the schema's Root element; a null parse gives ErrorReadingFile
		/// without touching dataStore. The parsed set is retyped as the root type, named after it
		/// and installed through OpenInfoSet. Counters are not cleared on this path.
		/// </summary>
		public FileOpenResult OpenText(string text)
		{
			XmlInfoSet ret = (XmlInfoSet)XmlFile.LoadText(text, GetDatabaseSchema().Root);
			
			if(ret == null)
				return FileOpenResult.ErrorReadingFile;

			ret.Schema = GetDatabaseSchema(); ret.SchemaElementName = GetRootType();

			ret.Name = ret.SchemaElementName;
			
			OpenInfoSet(ret);

			return FileOpenResult.NoError;
		}

		private long lastLoadedDatabaseSize = 0;
		
		/// <summary>
		/// Opens the file only to read its length, which is recorded as the database size and
		/// chooses the load mode. The probe stream stays open during the nested load and is closed
		/// in finally.
		/// </summary>
		public FileOpenResult OpenMoniker(string moniker)
		{
			FileStream fs = null;
			try
			{
				fs = File.OpenRead(moniker);
				lastLoadedDatabaseSize = fs.Length;
				// 8 * 1024 * 1024 is 8,388,608 bytes; only files larger than that are loaded in
				// large-file mode.
				if(fs.Length > 8 * 1024 * 1024)	
					return OpenMoniker(moniker, true);
				else
					return OpenMoniker(moniker, false);
			}
			finally
			{
				if(fs != null)
					fs.Close();
			}
		}
		
		/// <summary>
		/// Counters is cleared before the load so the loader can refill it from the file. A null
		/// result shows an error box and returns ErrorReadingFile, leaving dataStore as it was but
		/// Counters empty.
		/// </summary>
		public FileOpenResult OpenMoniker(string moniker, bool largeFile)
		{
			XmlFile.GetFileSchema(moniker);

			Counters.Clear();

			XmlInfoSet ret = (XmlInfoSet)XmlFile.LoadFile(moniker, GetDatabaseSchema(), GetDatabaseSchema().FindElement(GetRootType()), largeFile, Counters);

            if (ret == null)
            {
                MessageBox.Show(host.GetMainWindow(), "The document '" + moniker + "' could not be opened. It is either empty or does not contain valid data.", "Error Opening FIle", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return FileOpenResult.ErrorReadingFile;
            }

            ret.Schema = GetDatabaseSchema(); ret.SchemaElementName = GetRootType();
			ret.Name = ret.SchemaElementName;

            OpenInfoSet(ret);

            return FileOpenResult.NoError;
		}

		/// <summary>
		/// Clear is sent to the host before dataStore is swapped, then Dirty is reset, which raises
		/// DirtyFlagChanged.
		/// </summary>
		private void OpenInfoSet(XmlInfoSet iset)
		{
			this.SendClear();

			this.dataStore = iset;

			this.Dirty = false;
		}

		/// <summary>
		/// Sends a single Clear change; it is skipped when FireUpdates is off or the host is not
		/// yet set.
		/// </summary>
		private void SendClear()
		{
			ChangeSet updateRequest = new ChangeSet();
			updateRequest.AddChange(ChangeType.Clear, null, null, null, null);
			if(FireUpdates && host != null)
				host.ProcessUpdates(this, updateRequest);
		}
		private void SendImages()
		{
			ChangeSet updateRequest = new ChangeSet();
			updateRequest.AddChange(ChangeType.Images, null, null, null, null);
            if(FireUpdates)
				host.ProcessUpdates(this, updateRequest);
		}
		#endregion

		/// <summary>
		/// Empty and null RootType are treated alike; a schema without a Root then gives null.
		/// </summary>
		private string GetRootType()
		{
			if(RootType == null || RootType == "")
			{
                if (GetDatabaseSchema().Root != null)
                    return GetDatabaseSchema().Root.Name;
                else
                    return null;
			}
			else
				return RootType;
		}

		/// <summary>
		/// Both NodeLock overloads return a new DummyLockable whose Dispose does nothing, whatever
		/// writeLock is, so the using blocks around Insert and ReplaceElement only mark where a
		/// lock is scoped.
		/// </summary>
		public class DummyLockable : IDisposable
		{
			void IDisposable.Dispose()
			{
			}
		}

		public static IDisposable NodeLock(IDataSource ds)
		{
			return NodeLock(ds,false);
		}

		public static IDisposable NodeLock(IDataSource ds, bool writeLock)
		{
			return new DummyLockable();
		}

		#region File Querying Stuff
		public void GetQueryResultSchema(out Schema schema, out string rootName)
		{
			schema = GetDatabaseSchema(); rootName = GetRootType();
		}

		/// <summary>
		/// Each call creates a new XmlFileQuery bound to this database; StartSearch takes one per
		/// search.
		/// </summary>
		public QuerySource StartSession()
		{
			return new XmlFileQuery(this);
		}
		#endregion

		#region ICeliumClient Stuff
		/// <summary>
		/// Takes the query engine host from the service provider; OnLoadComplete later replaces it
		/// with the host it is given.
		/// </summary>
		public void FinishedSetup(IServiceProvider host)
		{
			this.host = (IQueryEngineHost)host.GetService(typeof(IQueryEngineHost));
		}

		/// <summary>
		/// DBHelper receives DocumentRootFolder as it is now, so a later change to the field does
		/// not reach it. Schema setup and automatic loading happen only when a schema is available:
		/// an existing LoadFileWhenDone is opened, otherwise DefaultFile is copied there and
		/// opened, otherwise an empty database is created, saved there and opened again.
		/// </summary>
		public void OnLoadComplete(IQueryEngineHost ws)
		{
			host = ws;
			DBHelper = new Helper(ws, true, true, true, true, this);
			DBHelper.DocumentRootFolder = DocumentRootFolder;

			if(GetDatabaseSchema() != null)
			{
				SetUpSchema();

				if(LoadFileWhenDone != null)
				{
					if(File.Exists(LoadFileWhenDone))
						OpenMoniker(LoadFileWhenDone);
					else if(DefaultFile != null && File.Exists(DefaultFile))
					{
						File.Copy(DefaultFile, LoadFileWhenDone);
						OpenMoniker(LoadFileWhenDone);
					}
					else
					{
						NewFile(false);
						Save(LoadFileWhenDone);
						OpenMoniker(LoadFileWhenDone);
					}
				}
			}
		}

		/// <summary>
		/// tag is the RestartOnChange flag: true rebuilds schema and actions, false only drops the
		/// action cache; autosave is set up again in either case. A tag that is not a bool makes
		/// the cast throw.
		/// </summary>
		public void RestartOnPropertyChange(object tag)
		{
			actionCacheLookup = null;
			if((bool)tag)
				this.SetUpSchema();
                
            this.SetUpAutoSave();
		}

		/// <summary>
		/// Saves back to LoadFileWhenDone whether or not the data is dirty; forceClose is not
		/// consulted.
		/// </summary>
		void ICeliumCloseNotification.Close(bool forceClose)
		{
			if(LoadFileWhenDone != null)
				Save(LoadFileWhenDone);
		}
		#endregion

        public bool OptimizeTransactions;
        
		/// <summary>
		/// One insert, update or delete action for a schema type, chosen by ActionType and applied
		/// to Owner; EnableValidation false turns off validation, business events and host change
		/// notifications together.
		/// </summary>
		public class DatabaseAction : IAction
		{
            public bool EnableValidation = true;
			public Schema.ComplexType CType;
			public CrudActionTypes ActionType;
			public XmlFileDb Owner;
            public class CascadeDelRet
            {
                public ActionReturn ret;
                public XmlInfoSet node;
                public CPathExpression expr;
            }

            /// <summary>
            /// Raises the delete events for a node and, recursively, for every record in its
            /// complex sequence fields. prePost true raises each type's DeleteEvent before removal;
            /// false raises PostDeleteEvent afterwards and also lets DBHelper handle file data. The
            /// node is found by path unless the caller passes the node and expression from the
            /// earlier pass, which the post pass does because the node is detached by then. The
            /// first failed event stops the walk and its result is returned.
            /// </summary>
            private CascadeDelRet CascadeDeleteEvents(bool prePost, string[] ignoreWarnings, string type, string path, XmlInfoSet nodeToUse, CPathExpression exprToUse)
            {
                CPathItem resolveLastItem = null;
                CPathExpression expr = null;
                XmlInfoSet actualNode = nodeToUse;
                if (actualNode == null)
                    actualNode = (XmlInfoSet)Radeo.Utilities.Utility.GetFirst(XmlFileQuery.ResolvePath(this.Owner, path, false, ref resolveLastItem, ref expr));
                else
                    expr = exprToUse;

                IDataSource newData = null;                

                ActionReturn ret = null;
                if (EnableValidation && Owner.FireEvents)
                {
                    if (prePost)
                        ret = Owner.RaiseEvent(ignoreWarnings, actualNode.Schema.FindElement(actualNode.SchemaElementName).DeleteEvent, type, path, actualNode, ref newData);
                    else
                        ret = Owner.RaiseEvent(ignoreWarnings, actualNode.Schema.FindElement(actualNode.SchemaElementName).PostDeleteEvent, type, path,actualNode, ref newData);
                }

                CascadeDelRet cascRet = new CascadeDelRet();
                cascRet.node = actualNode;
                cascRet.ret = ret;
                cascRet.expr = expr;
                if (ret!=null && !ret.Successful)
                {
                    return cascRet;
                }

                // A path that matched nothing has no children to cascade into, so the result is
                // returned here.
                if (actualNode == null)
                    return cascRet;

                //Cascade down to all children looking for sequences
                Schema.ComplexType ctype = actualNode.Schema.FindElement(actualNode.SchemaElementName);

                if (!prePost)
                    Owner.DBHelper.CheckForFileData(exprToUse, null, ctype, Helper.FileOperation.Delete, false);
                
                foreach (Schema.ElementField ef in ctype.Fields.Values)
                    if (ef.Sequence && ef.FieldType == Schema.ElementField.ElementFieldType.ComplexType)
                    {
                        // Each child record is taken from the node itself (after the delete it is
                        // no longer in the tree) and addressed by the field path plus a predicate
                        // on its type's first primary key field, so a child whose key is 7 gets a
                        // predicate equal to 7.
                        CPathExpression newExpr = expr.Clone();
                        newExpr.AddPath(ef.Name);
                        foreach (XmlInfoSet ds in (actualNode.GetChildData(ef.Name) as IEnumerable) ?? new object[0])
                        {
                            Schema.ComplexType ctyp = ctype.OwnerSchema.FindElement(ef.ComplexType);
                            CPathExpression _newPathOut = newExpr.Clone();
                            _newPathOut.AppendPredicate(ctyp.PrimaryKey.Field1, ds.GetChildData(ctyp.PrimaryKey.Field1));
                            CascadeDelRet newCasc = CascadeDeleteEvents(prePost, ignoreWarnings, ctyp.Name, _newPathOut.ToString(true), ds, _newPathOut);
                            if(newCasc!=null && newCasc.ret!=null && !newCasc.ret.Successful)
                                return newCasc;
                        }
                    }

                return cascRet;
            }

			public ActionWarning[] GetPossibleWarnings()
			{
				return new ActionWarning[0];
			}

			/// <summary>
			/// Makes a detached copy of the same schema type holding only primitive fields; it
			/// serves as the event snapshot and as the update or plain insert payload, so complex
			/// fields of the input are never written by those actions.
			/// </summary>
			private XmlInfoSet CloneAndRemoveComplexFields(IDataSourceNode node)
			{
				XmlInfoSet ret = new XmlInfoSet(node.Schema, node.SchemaElementName);
				ret.MergePrimitiveOnly(node);
				return ret;
			}

			public bool ExpectsContextPath
			{
				get {return false;}
			}

			public Schema.ComplexType ContextPathType
			{
				get {return null;}
			}

			/// <summary>
			/// Shorthand for the full overload with no UpdateDetails, which behaves as events on
			/// and a shallow insert.
			/// </summary>
			public ActionReturn Execute(IQuerySourceSession contextSource, string contextPath, 
				IDataSource input, string[] ignoreWarnings, bool validateOnly)
			{
                return Execute(contextSource, contextPath, input, ignoreWarnings, validateOnly, null);
            }

            /// <summary>
            /// Input must carry a 'Path' string plus an 'Update' or 'Insert' node for those action
            /// types. validateOnly reports success without checking anything. Any exception,
            /// including permission denials, becomes an unsuccessful result with an 'Operation
            /// Failed' warning carrying the message, so callers see failures only through the
            /// return value. A null config acts as FireEvents on and IsDeep off.
            /// </summary>
            public ActionReturn Execute(IQuerySourceSession contextSource, string contextPath, 
               IDataSource input, string[] ignoreWarnings, bool validateOnly, UpdateDetails config)
			{
				ActionReturn ret = new ActionReturn();

				if(validateOnly)
				{
					ret.Successful = true;
					return ret;
				}

				try
				{
					// Dirty is set before the path is checked, so even a rejected action leaves
					// the data marked dirty.
					Owner.Dirty = true;
					CPathItem resolveLastItem = null;
					string path = input.GetChildData("Path") as string;
					if(path == null)
						throw new ApplicationException("The path was not specified in the update");

					// Only absolute paths are accepted; an empty path fails on the index and is
					// reported as a failed operation.
					if(path[0]=='.')
						throw new ApplicationException("Relative paths not allowed");

					if(ActionType == CrudActionTypes.Update)
					{
						try
						{
							CPathExpression expr = null;
							ArrayList existing = XmlFileQuery.ResolvePath(Owner, path, false, ref resolveLastItem, ref expr);
							
							// Updates touch exactly one node: several matches throw, and no match
							// returns a new ActionReturn without raising any events.
							if(existing.Count>1)
								throw new ApplicationException("The path matches multiple nodes, can only update one node at a time");

							if(existing.Count==0)
								return new ActionReturn();

							IDataSourceNode updateNode = input.GetChildData("Update") as IDataSourceNode;
							// Both the new and the old values are reduced to primitive fields;
							// origNode is the pre-update snapshot used in the change set and as
							// old data for events.
							updateNode = CloneAndRemoveComplexFields(updateNode);
							XmlInfoSet origNode = CloneAndRemoveComplexFields((XmlInfoSet)existing[0]);
							
							if(Owner.CheckPermissions)
							{
                                Schema.ComplexType nodeType = origNode.Schema.FindElement(origNode.SchemaElementName);
                                CPathExpression _path = CPathExpression.Compile(path);
								bool noQuery;
                                // Edit permission is required, and a noQuery result also denies
                                // the update.
                                if (!Owner.host.GetSecurityManager().GetPermissions(Owner, ref _path, nodeType, out noQuery, false).Edit)
                                    throw new ApplicationException("Permission Denied");
                                if (noQuery)
                                    throw new ApplicationException("Permission Denied");
							}

                            if (EnableValidation)
                            {
                                // Called with updateInsert true, so mandatory-field checks are
                                // skipped and only the type's ValidateEvent can reject the update.
                                ActionReturn ar1 = Owner.ValidateUpdates ? Owner.ValidateNode(origNode, updateNode, ignoreWarnings, true) : null;
                                if (ar1 != null) return ar1;
                            }

							if(!Owner.StoreFilesInXml)
								Owner.DBHelper.CheckForFileData(expr,updateNode, updateNode.Schema.FindElement(updateNode.SchemaElementName), Helper.FileOperation.Update,true);

							// The merge happens before notification and events, so a failed
							// UpdateEvent or ChangeEvent is returned after the stored data has
							// already changed.
							Owner.ReplaceElement((XmlInfoSet)existing[0], updateNode);

							ChangeSet updateRequest = new ChangeSet();
							updateRequest.AddChange(ChangeType.Change, path, expr, origNode, updateNode);
                            if(Owner.FireUpdates && EnableValidation)
								Owner.host.ProcessUpdates(Owner, updateRequest);

                            if (EnableValidation)
                            {
                                IDataSource temp=updateNode;
                                ActionReturn ret2=null;
                                // UpdateEvent fires first, then ChangeEvent, both with the
                                // pre-update snapshot as old data and a path from
                                // GetEventSafePath; a failed result from either is returned at
                                // once.
                                if (config == null || (config != null && config.FireEvents))
                                    ret2 = Owner.RaiseEvent(ignoreWarnings, updateNode.Schema.FindElement(updateNode.SchemaElementName).UpdateEvent,
                                        updateNode.SchemaElementName, XmlFileQuery.GetEventSafePath(updateNode, path), origNode,ref temp);
                                if (ret2 != null && !ret2.Successful)
                                {
                                    return ret2;
                                }

                                ActionReturn ret3 = null;
                                if (config == null || (config != null && config.FireEvents))
                                    ret3 = Owner.RaiseEvent(ignoreWarnings, updateNode.Schema.FindElement(updateNode.SchemaElementName).ChangeEvent,
                                        updateNode.SchemaElementName, XmlFileQuery.GetEventSafePath(updateNode, path), origNode, ref temp);
                                if (ret3 != null && !ret3.Successful)
                                {
                                    return ret3;
                                }
                            }

						}
						catch(Exception)
						{
							throw;
						}
					}
					
					if(ActionType == CrudActionTypes.Insert)
					{
						CPathExpression expr=null;
						object lookupobj;
						ArrayList existing = XmlFileQuery.ResolvePath(this.Owner, path, true, ref resolveLastItem, ref expr, out lookupobj);

                        // The parent path must end in a plain field name; a predicate on its last
                        // item is rejected before any data is read.
                        if (resolveLastItem != null && resolveLastItem.Predicate!=null)
                            throw new ApplicationException("The parent of an inserted node cannot have a predicate. It must be a sequence element.");

						try
						{
							IDataSourceNode insertNode = input.GetChildData("Insert") as IDataSourceNode;

                            // IsDeep copies the whole input tree and later applies defaults
                            // deeply; otherwise only primitive fields are kept, so nested records
                            // need their own insert actions.
                            if(config != null && config.IsDeep)
                            {
                                XmlInfoSet ret1=new XmlInfoSet(insertNode.Schema,insertNode.SchemaElementName);
                                ret1.ImportData(insertNode);
                                insertNode = ret1;
                            }
                            else
                                insertNode = CloneAndRemoveComplexFields(insertNode);

							Schema.ComplexType ctype = insertNode.Schema.FindElement(insertNode.SchemaElementName);
							
							if(!Owner.StoreFilesInXml)
								Owner.DBHelper.CheckForFileData(expr,insertNode,ctype, Helper.FileOperation.Insert, true);

							if(existing.Count>1)
								throw new ApplicationException("The path matches multiple nodes, an inserted node must only have 1 parent");

							if(existing.Count==0)
								throw new ApplicationException("No nodes match the given path");

							IDataSource insertPoint = (IDataSource)existing[0];

                            if (config!=null && config.IsDeep)
                                XmlInfoSet.SetDefaultsDeep(insertNode);
                            else
                                XmlInfoSet.SetDefaults(insertNode);

							// Each counter field of the type takes the next number from the type's
							// shared counter: with Counters['Order'] at 5 and two counter fields,
							// they get 6 and 7 and the counter ends at 7. The lock keeps
							// concurrent inserts from issuing the same number.
							if(ctype.CounterFields != null)
								foreach(string counterField in ctype.CounterFields)
								{
									int current=0;
									lock(Owner.Counters)
									{
										if(Owner.Counters.Contains(ctype.Name))
											current = (int)Owner.Counters[ctype.Name];
										current++;
										Owner.Counters[ctype.Name] = current;
									}
									insertNode.InternalSet(counterField, current);
								}

							// Create permission is checked against the request path unless
							// OptimizeQueries is set; a noQuery result also denies.
							if(Owner.CheckPermissions && !Owner.OptimizeQueries)
							{
                                CPathExpression _path = CPathExpression.Compile(path);
								bool noQuery;
                                if (!Owner.host.GetSecurityManager().GetPermissions(Owner, ref _path, ctype, out noQuery, true).Create)
                                    throw new ApplicationException("Permission Denied");
                                if (noQuery)
                                    throw new ApplicationException("Permission Denied");
							}

                            if (EnableValidation)
                            {
                                // Called with updateInsert false, so required primitive fields are
                                // enforced before the ValidateEvent runs.
                                ActionReturn ar1 = Owner.ValidateUpdates ? Owner.ValidateNode(null, insertNode, ignoreWarnings, false) : null;
                                if (ar1 != null)
                                {
                                    return ar1;
                                }
                            }


							// Owner.Insert attaches and returns a copy, so insertNode is
							// reassigned and the notification, key and event all use the stored
							// record.
							insertNode = Owner.Insert(insertPoint,resolveLastItem==null?null:resolveLastItem.Name, insertNode, new Hashtable());

                            // When the parent holds a cache under the field name plus
                            // '__SEQCACHE', the stored record is added to it keyed by its ID string.
                            Hashtable cachedHash = resolveLastItem == null ? null : insertPoint.GetChildData(resolveLastItem.Name + "__SEQCACHE") as Hashtable;
                            if (cachedHash != null)
                            {
                                cachedHash[insertNode.GetChildData("ID").ToString()] = insertNode;
                            }

							ChangeSet updateRequest = new ChangeSet();
							updateRequest.AddChange(ChangeType.Insert, path,expr, null, insertNode);
							if(Owner.FireUpdates && EnableValidation)
								Owner.host.ProcessUpdates(Owner, updateRequest);

							// The key is read after insertion, so counter fields and defaults
							// filled above can supply it.
							object id = XmlInfoSet.GetNodeKey(insertNode);
							
							if(id == null)
								throw new ApplicationException("The node does not contain key data");
							
							// The event path is the request path narrowed to the new record by a
							// predicate on the type's first primary key field equal to the new
							// key; a root path is used unchanged.
							CPathExpression expr2 = CPathExpression.Compile(path);
							
							if(!CPathExpression.IsRoot(path))
								expr2.GetLastPathItem().GetPredicate().AddPredicate(
									insertNode.Schema.FindElement(
									insertNode.SchemaElementName).PrimaryKey.Field1, id);
							// The change event gets an empty info set of the same type as old
							// data, which marks the record as new.
							IDataSource newData = CloneAndRemoveComplexFields(insertNode);
                            if (EnableValidation)
                            {
                                ActionReturn ret1=null;
                                if (config == null || (config != null && config.FireEvents))
                                    ret1 = Owner.RaiseEvent(ignoreWarnings, insertNode.Schema.FindElement(insertNode.SchemaElementName).ChangeEvent,
                                        insertNode.SchemaElementName, expr2.ToString(true), new XmlInfoSet(insertNode.Schema, insertNode.SchemaElementName), ref newData);
                                if (ret1 != null && !ret1.Successful)
                                    return ret1;
                            }
						}
						catch(Exception)
						{
							throw;
						}
					}

					if(ActionType == CrudActionTypes.Delete)
					{
						CPathExpression expr=null;
						// Every matching node is deleted in turn; no match means nothing changes
						// and the action still reports success.
						ArrayList existing = XmlFileQuery.ResolvePath(Owner, path, false, ref resolveLastItem, ref expr);

						try
						{
							foreach(XmlInfoSet delNode in existing)
							{
								IDataSourceNode origNode = CloneAndRemoveComplexFields(delNode);
								
								if(Owner.CheckPermissions)
								{
                                    CPathExpression _path = CPathExpression.Compile(path);
									bool noQuery;
                                    Schema.ComplexType nodeType = origNode.Schema.FindElement(origNode.SchemaElementName);
                                    if (!Owner.host.GetSecurityManager().GetPermissions(Owner, ref _path, nodeType, out noQuery, false).Delete)
                                        throw new ApplicationException("Permission Denied");
                                    if (noQuery)
                                        throw new ApplicationException("Permission Denied");
                                }

                                ret = null;

                                // Pre-delete events cascade through child sequences before
                                // removal; any non-null result, failed or not, ends the action and
                                // is returned, leaving this node and later matches in place.
                                CascadeDelRet casc1 = CascadeDeleteEvents(true, ignoreWarnings, delNode.SchemaElementName, path, null, null);
                                ret = casc1.ret;
                                if (ret != null)
                                    return ret;
                                Owner.DeleteNode(delNode);

                                // Post-delete events reuse the node and expression found by the
                                // pre pass; a non-null result here is returned after the node is
                                // already removed.
                                CascadeDelRet casc2 = CascadeDeleteEvents(false, ignoreWarnings, delNode.SchemaElementName, path, casc1.node, casc1.expr);
                                ret = casc2.ret;
                                if (ret != null)
                                    return ret;
                                
								ChangeSet updateRequest = new ChangeSet();
								updateRequest.AddChange(ChangeType.Delete, path, expr, origNode, null);
                                if(Owner.FireUpdates && EnableValidation)
									Owner.host.ProcessUpdates(Owner, updateRequest);

								// ret is replaced on each pass; the one left after the loop is
								// marked successful at the end of Execute.
								ret = new ActionReturn();
							}
						}
						catch(Exception)
						{
							throw;
						}
					}
				}
				catch(Exception ex)
				{
					ret.Successful = false;
					ret.AddWarning("Operation Failed",ex.Message,ex);
					return ret;
				}
                
                ret.Successful = true;
				return ret;
			}

			/// <summary>
			/// An Insert action on a type named Order reads 'Insert item as Order'.
			/// </summary>
			public string Description
			{
				get
				{
					string action = "";
					if(ActionType == CrudActionTypes.Insert)
						action = "Insert item as ";
					if(ActionType == CrudActionTypes.Delete)
						action = "Delete item at ";
					if(ActionType == CrudActionTypes.Update)
						action = "Update item at ";
					return action + CType.Name.Substring(ActionType.ToString().Length);
				}
			}

			/// <summary>
			/// The argument type's name, which joins the enum name and the type name, e.g.
			/// 'InsertOrder', so each action type and schema type pair gets its own name.
			/// </summary>
			public string Name
			{
				get
				{
					return CType.Name;
				}
			}

			public Schema.ComplexType Output
			{
				get {return null;}
			}

			public Schema.ComplexType Input
			{
				get {return CType;}
			}

			public bool IsInputSequence
			{
				get {return false;}
			}

			public string ThrottleByPathField
			{
				get {return null;}
			}

			public bool Throttle
			{
				get {return false;}
			}
		}

		
		#region User Settings and IXAML Stuffs
        [NonSerialized]
		XmlFileDbUserSettings userSettings = new XmlFileDbUserSettings();

		public Type UserSettingsType
		{
			get {return typeof(XmlFileDbUserSettings);}
		}

		/// <summary>
		/// When AutoSave is set, asks the host for a timer of AutoSaveMinutes * 60, so the default
		/// 3 gives 180. User settings can separately enable the local autoSaveTimer and set its
		/// Interval, in milliseconds, from their AutoSaveMinutes.
		/// </summary>
		private void SetUpAutoSave()
		{
			if(AutoSave)
				host.SetUpTimer((int)(this.AutoSaveMinutes * 60), new EventHandler(autoSaveTimer_Tick));
			
			if(userSettings != null)
			{
				if(userSettings.AutoSaveOverride)
					autoSaveTimer.Enabled = userSettings.AutoSave;
				if(userSettings.AutoSaveMinutesOverride)
					autoSaveTimer.Interval = (int)(userSettings.AutoSaveMinutes * 60000);
			}
		}

		#region Autosave code
		/// <summary>
		/// Saves to the host's current file only when there is one, the data is dirty and
		/// background processing is allowed; save errors are swallowed so the schedule keeps going.
		/// </summary>
		private void autoSaveTimer_Tick(object sender, System.EventArgs e)
		{
			try
			{
				if(host.UserFilename != null && this.Dirty && DebugSettings.Instance.AllowBackgroundProcessing)
				{
					Save(host.UserFilename);
				}
			}
			catch(Exception)
			{
			}
			// The host timer is requested again after every tick, so the next save is scheduled
			// whether or not this one ran.
			host.SetUpTimer((int)(this.AutoSaveMinutes * 60), new EventHandler(autoSaveTimer_Tick));
		}
		#endregion
		#region Fields
		/// <summary>
		/// Read by SetUpAutoSave and by the tick handler each time, so a new value applies from the
		/// next timer request.
		/// </summary>
		[RestartOnChange(false)] public double AutoSaveMinutes = 3;
		[RestartOnChange(false)]  public bool AutoSave;
		private volatile bool dirty = false;
		internal string InternalID;
		internal IQueryEngineHost host;
        /// <summary>
        /// FireUpdates gates ChangeSet notifications to the host, FireEvents gates business events
        /// in RaiseEvent and the delete cascade, and ValidateUpdates gates the ValidateNode calls
        /// in Execute.
        /// </summary>
        [NonSerialized] public bool FireUpdates = true;
        [NonSerialized] public bool FireEvents = true;
        [NonSerialized] public bool ValidateUpdates = true;

		//Actions
		[NonSerialized][ContainsActions] public XmlFileActionGroup[] Actions;

		//Object stuffs
		private System.Windows.Forms.Timer autoSaveTimer;
		private IContainer components = null;
		#endregion

		[PropertyNonSerialized] public object UserSettings
		{
			get {return userSettings;}
			set {userSettings = (XmlFileDbUserSettings)value;this.SetUpAutoSave();}
		}
		#endregion
		
		#region Text Search stuffs
		/// <summary>
		/// Catalog names are the string forms of each SearchCatalogs Title, in order; with no
		/// catalogs configured an empty array is returned.
		/// </summary>
		public string[] Catalogs
		{
			get
			{
				if(SearchCatalogs==null)
					return new string[0];
				string[] ret = new string[SearchCatalogs.Length];
				int c = 0;
				foreach(SearchablePath sp in SearchCatalogs)
					ret[c++] = Radeo.Utilities.Utility.ToString(sp.Title);
				return ret;
			}
		}

		/// <summary>
		/// Picks the first catalog whose title equals catalogName exactly, runs a snapshot query
		/// for its RootPath and scans the results. bookmark counts matches already passed: null
		/// counts as 0 and matches up to that count are skipped, so a bookmark of 20 with
		/// itemsToReturn 10 sends matches 21 to 30.
		/// </summary>
		public void StartSearch(object cookie, string catalogName, ITextSearchResultSink results, FullTextSearchExpression expr, 
			ref object bookmark, int itemsToReturn, bool highPriority)
		{
			//first resolve path for catalog
			SearchablePath catalog = null;
			foreach(SearchablePath sp in this.SearchCatalogs)
				if(catalogName == Radeo.Utilities.Utility.ToString(sp.Title))
				{
					catalog = sp;
					break;
				}
			if(catalog == null)
				throw new ApplicationException("The catalog " + catalogName + " was not found");

			object[] ret;
			host.RunSnapshotQuery(StartSession(), CPathExpression.Compile(catalog.RootPath), null, out ret, true);

			int index=0;
			if(bookmark==null)
				bookmark=0;
			int scanned = 0;
			CPathExpression xpath = CPathExpression.Compile(catalog.RootPath);
			StartSearch(cookie, ret, results, expr,ref index, ref bookmark, highPriority, (int)bookmark, ref itemsToReturn,ref scanned, xpath);
		}

        /// <summary>
        /// Walks the records and, recursively, their complex sequence fields, scoring Title, Memo,
        /// Rtf and ObscureTitle text fields with expr. A record is a hit when any such field scores
        /// above zero; its abstract and percentage come from the last scoring field, not the
        /// highest one.
        /// </summary>
        private void StartSearch(object cookie, ICollection result, ITextSearchResultSink sink, FullTextSearchExpression expr,
			ref int index, ref object bookmark, bool highPrio, int startAt, ref int itemsToReturn, ref int scanned, CPathExpression xpath)
		{
			if(result == null)
				return;

			gxdotnet.Rtf.RtfProcessor rtfp = new gxdotnet.Rtf.RtfProcessor();
			string titleObscure = null, firstDateObscure = null;
			CPathItem lastPathItem = xpath.GetLastPathItem();
			
			foreach(XmlInfoSet val1 in result)
			{
				string bestMatch=null;
				string title=null; DateTime firstDate=DateTime.Now;
				bool match = false;
				double bestValue=0;
				
				Schema.ComplexType ctype = val1.Schema.FindElement(val1.SchemaElementName);
				// The shared last path item gets a predicate on the record's first primary key
				// field, so xpath addresses this record and the reported result path points at it.
				lastPathItem.Predicate = new CPathPredicate();
				lastPathItem.Predicate.AddPredicate(ctype.PrimaryKey.Field1, val1[ctype.PrimaryKey.Field1]);
				foreach(Schema.ElementField ef in ctype.Fields.Values)
				{
					scanned++;
					// Every 100th field scanned sleeps 10 ms unless highPrio is set, so a
					// low-priority scan of 1,000 fields spends about 100 ms sleeping.
					if(scanned%100 == 0 && !highPrio)
						System.Threading.Thread.Sleep(10);

					if(ef.IsTypePrimitive)
						if(ef.SpecialField == Schema.ElementField.SpecialFieldOptions.Title || ef.SpecialField == Schema.ElementField.SpecialFieldOptions.Memo
						|| ef.SpecialField == Schema.ElementField.SpecialFieldOptions.Rtf || ef.SpecialField == Schema.ElementField.SpecialFieldOptions.ObscureTitle)
						{
							string val = (string)val1[ef.ID];

							// Rtf text is converted to plain text before matching, so formatting
							// codes are not searched.
							if(ef.SpecialField == Schema.ElementField.SpecialFieldOptions.Rtf && val!=null)
							{
								rtfp = new gxdotnet.Rtf.RtfProcessor();
								val = rtfp.FromRtf(val,false);
							}

							double res = expr.ContainsWords(val);
							if(res > 0)
							{
								// The abstract keeps at most the first 255 characters of the
								// matching text.
								bestMatch = val==null?null:val.Substring(0,val.Length<255?val.Length:255);
								bestValue = res;
								match = true;

								// The ObscureTitle and ObscureFirstDate field IDs are looked up
								// once, from the first hit's type, and reused for every later
								// record in this call.
								if(titleObscure==null)
									foreach(Schema.ElementField ef2 in ctype.Fields.Values)
										if(ef2.SpecialField == Schema.ElementField.SpecialFieldOptions.ObscureTitle)
										{
											titleObscure = ef2.ID;
											break;
										}
								if(firstDateObscure==null)
									foreach(Schema.ElementField ef2 in ctype.Fields.Values)
										if(ef2.SpecialField == Schema.ElementField.SpecialFieldOptions.ObscureFirstDate)
										{
											firstDateObscure = ef2.ID;
											break;
										}
								if(titleObscure != null)
									title = (string)val1[titleObscure];
								if(firstDateObscure != null)
								{
									object obj = val1[firstDateObscure];
									if(obj!= null)
										firstDate = (DateTime)obj;
									else
										firstDate = DateTime.Now;
								}
							}
						}
					// Child sequences are searched as their field is reached, before this record
					// is reported, so nested hits come first and share the same index and item
					// budget.
					if(!ef.IsTypePrimitive && ef.Sequence)
					{
						CPathExpression newPath = xpath.Clone();
						newPath.AddPath(ef.ID);
						StartSearch(cookie, val1[ef.ID] as XmlSequence, sink, expr, ref index, ref bookmark, highPrio, startAt, ref itemsToReturn, ref scanned, newPath);
						if(itemsToReturn==0)
							return;
					}
				}
				if(match)
				{
					TextSearchResult result1 = new TextSearchResult();
					result1.Abstract = bestMatch;
					
					if(title==null)
						title = XmlInfoSet.GetTitle(val1);
					result1.Title = title;

					result1.CreatedDate = firstDate;
					result1.PercentageMatch = bestValue;
					result1.ItemType = val1.Schema.FindElement(val1.SchemaElementName);
					
					result1.Path = xpath.ToString(true);
					
					index++;
					// index counts every hit; only hits past startAt are sent, the bookmark follows
					// the last hit sent, and the walk stops once the budget reaches zero.
					if(index > startAt && itemsToReturn>0)
					{
						sink.AppendResult(cookie, result1);
						itemsToReturn--;
						bookmark = index;
						if(itemsToReturn==0)
							return;
					}
				}
			}
		}
		#endregion

		#region Transaction log
		public event ChangeLogEntryHandler ChangeLogEntry;
		#endregion

        /// <summary>
        /// Host functions take precedence; only when XmlTranslator returns null does 'value' map to
        /// upgradeFieldValueTemp, and any other name gives null.
        /// </summary>
        private object comp_PropertyGetter(string propName)
        {
            object ret = XmlTranslator.ExecuteFunction(host, propName);
            if (ret != null)
                return ret;
            if (propName == "value")
            {
                return upgradeFieldValueTemp;
            }
            return null;
        }

        /// <summary>
        /// The button's Tag holds the file path set in CheckUpgrade; the copy overwrites an
        /// existing target, and errors are shown in a message box rather than thrown.
        /// </summary>
        private void backupButton_Click(object sender, EventArgs e)
        {
            string currFile = (string)(((Button)sender).Tag);
            System.Windows.Forms.SaveFileDialog sfd = new SaveFileDialog();
            string file = ShowSaveAsDialog(currFile);
            if (file == null)
                return;

            try
            {
                System.IO.File.Copy(currFile, file, true);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(this, "Unable to save file: " + ex.Message);
            }
        }

        object upgradeFieldValueTemp;
        #region Apply Upgrade Stuffs

        /// <summary>
        /// Types the loaded tree with the database schema, runs the upgrade script through the host
        /// and then applies each field upgrade to every record of its type.
        /// </summary>
        private XmlInfoSet ApplyUpgrade(XmlInfoSet iset, string moniker, string script, FieldUpgradePathDef fieldUpgrades)
        {
            iset.Schema = GetDatabaseSchema(); iset.SchemaElementName = GetRootType();
            XmlInfoSet.ApplySchema(iset, iset.Schema.FindElement(iset.SchemaElementName), false, true);
            if (!string.IsNullOrEmpty(script))
            {
                string output = null;
                ActionReturn ar = host.RunScript(null, script, this, "/", iset, false, new string[0], ref output, null);
                if (ar != null && !ar.Successful)
                    throw new ApplicationException("The upgrade script failed: " + output);
            }
            if (fieldUpgrades != null)
                foreach (FieldUpgradePathDef.FieldUpgradeDef field in fieldUpgrades.FieldUpgrades)
                    TraverseUpgrade(iset, field);
            return iset;
        }

        /// <summary>
        /// Sets FieldName of every TypeName record to NewValue, read through comp_PropertyGetter
        /// with 'value' standing for the field's old value; a NewValue that names nothing is
        /// taken as the literal value.
        /// </summary>
        private void TraverseUpgrade(XmlInfoSet iset, FieldUpgradePathDef.FieldUpgradeDef field)
        {
            if (iset.SchemaElementName == field.TypeName)
            {
                upgradeFieldValueTemp = iset[field.FieldName];
                iset[field.FieldName] = comp_PropertyGetter(field.NewValue) ?? field.NewValue;
            }
            foreach (DictionaryEntry de in iset.GetDictionaryEnumerable())
                if (de.Value is XmlInfoSet)
                    TraverseUpgrade((XmlInfoSet)de.Value, field);
                else if (de.Value is XmlSequence)
                    foreach (XmlInfoSet child in (XmlSequence)de.Value)
                        TraverseUpgrade(child, field);
        }


        #endregion
		#region Check Upgrade stuffs
		/// <summary>
		/// Each dot-separated part is left-padded with zeros to five digits and the parts are
		/// joined, with missing parts up to four taken as zero, so '1.2' becomes
		/// '00001000020000000000', parsed as 1000020000000000, '1.10' sorts above it and '1.2.3'
		/// between them. Null or empty gives 0; a part that is not digits makes double.Parse
		/// throw.
		/// </summary>
		private double GetDoubleVer(string ver)
		{
			if(ver== null || ver=="")
				return 0;
			string[] verParts = ver.Split(new char[] {'.'});
			string totalVer="";
			foreach(string s in verParts)
			{
				string s2 = s;
				while(s2.Length < 5)
					s2 = "0" + s2;
				totalVer += s2;
			}
			for(int i = verParts.Length; i < 4; i++)
				totalVer += "00000";
			return double.Parse(totalVer, NumberFormatInfo.InvariantInfo);
		}

		/// <summary>
		/// Returns true at once on a server. Otherwise builds wizard pages, then for every upgrade
		/// step whose FromVersion is at or above the file version and that has help text, adds a
		/// page and applies its script, in ascending version order. When no such step exists it
		/// returns true with the file unchanged; on success the data is marked dirty and the file
		/// rewritten with the current application version, and any failure throws.
		/// </summary>
		public bool CheckUpgrade(string moniker, string fileVer, string appVer)
		{
			if(Radeo.Utilities.Platform.Instance.RunningInServer) return true;
			gxdotnet.WizardCtl wiz = new gxdotnet.WizardCtl();
			wiz.Init("Upgrade Wizard", host.GetPictureLibrary(), "Standard:New");
			wiz.AddPage("Main","File Needs Upgrading","The file '" + moniker + "' was either created with an older version of " + host.VersionInfo.AppName + " or you have recently upgraded. \r\n\r\n" +
				"To continue working with this file it will need to be upgraded. \r\n\r\nThe upgrade process will apply changes to your file that make it compatible with the current version. \r\n\r\nTo continue click Next.");

			System.Windows.Forms.Button backupButton = new System.Windows.Forms.Button();
			backupButton.Width = 100;
			backupButton.Height = 20;
			backupButton.Text = "Backup File";
			backupButton.Click += new EventHandler(backupButton_Click);
            backupButton.Tag = moniker;
            wiz.AddPage("CheckBackup", "File Backup", "Do you want to backup your file before the upgrade?", backupButton);

            // Both versions go through the same padding, e.g. file version '1.2' gives 1000020000000000 for
            // the comparison below.
            double fVer = GetDoubleVer(fileVer), appVerD = GetDoubleVer(appVer);

			//Okay the application version does not equal the fileVersion. Find an upgrade to apply
			ArrayList paths = new ArrayList();
			if(this.UpgradePath.Upgrades != null)
				foreach(UpgradePathDef.Upgrade up in UpgradePath.Upgrades)
				{
					up.DoubleVer = GetDoubleVer(up.FromVersion);
					paths.Add(up);
				}
			paths.Sort(new UpgradePathDef.UpgradeComparer());
			Hashtable counters = new Hashtable();
			XmlInfoSet iset = (XmlInfoSet)XmlFile.LoadFile(moniker, GetDatabaseSchema(), GetDatabaseSchema().FindElement(GetRootType()), false, counters);

            UpgradePathDef.Upgrade failedUpgrade = null;
            bool upgradeFailed = false;
            bool upgradeFound = false;
            try
            {
                foreach (UpgradePathDef.Upgrade up in paths)
                {
                    // With a file at '1.2', a step from '1.2' or later qualifies and one from '1.1'
                    // does not; steps without help text are never applied.
                    if (up.DoubleVer >= fVer && up.UpgradeHelp != null && up.UpgradeHelp.Length > 0)
                    {
                        upgradeFound = true;
                        failedUpgrade = up;
                        wiz.AddPage("Upgrade" + up.FromVersion, "Upgrade Details (from " + up.FromVersion + " to " + up.ToVersion + ")", up.UpgradeHelp);
                        iset = ApplyUpgrade(iset, moniker, up.UpgradeScript, up.UpgradeFieldScript);
                        upgradeFound = upgradeFound && ((iset == null) == false);
                    }
                }
            }
            catch (Exception ex)
            {
                wiz.AddPage("Error", "Unable to Apply Upgrade", "An error occured while applying the upgrade script to your file. \r\n\r\nThe file cannot be opened by the latest version of " +
                    host.VersionInfo.AppName + ". Please contact support.");
                wiz.AddPage("Error2", "Technical Information", "This is some technical information about the failure you can provide to technical support." +
                    "\r\nVersion: " + failedUpgrade.FromVersion + " to " + failedUpgrade.ToVersion + "\r\n\r\n" + ex.ToString());
                upgradeFailed = true;
            }

            if (!upgradeFound)
                return true;

			if(!upgradeFailed)
			{
                wiz.AddPage("Done", "Finished Upgrading File", "The upgrade process is complete. \r\n\r\nClick Finish to proceed.");
				this.Dirty = true;
			}

            // The wizard shows the help, backup and result pages before anything is written;
            // cancelling it throws the cancel message, and a failed upgrade then throws the error
            // message below.
            if(wiz.Start(host.GetMainWindow())==System.Windows.Forms.DialogResult.Cancel)
			{
				throw new ApplicationException("User cancelled upgrade process"); 
			}

            if (upgradeFailed)
            {
                throw new ApplicationException("Error applying upgrade");
            }

			try
			{
				// The upgraded set is written with the current application version and the file's
				// counters, and a save error is shown before being rethrown as an ApplicationException.
				iset.Schema = GetDatabaseSchema(); iset.SchemaElementName = GetRootType();
				
				iset.WriteToFile(moniker, host.VersionInfo.AppVersion, counters);
			}
			catch(Exception ex)
			{
				System.Windows.Forms.MessageBox.Show(host.GetMainWindow(), "Unable to save upgraded file: " + ex.Message, "Error Upgrading");
				throw new ApplicationException("Error saving upgrade file");
			}

			return true;
		}
        #endregion

        /// <summary>
        /// Reports no geospatial indexing and lockless writes to the host.
        /// </summary>
        public DatabaseFeatures Features
        {
            get
            {
                DatabaseFeatures features = new DatabaseFeatures();
                features.GeoSpatialIndexing = false;
                features.LocklessWrites = true;
                return features;
            }
        }

        public long GetDatabaseSize()
        {
            long size = CountRecords(GetDataStore());

            return size;
        }

        /// <summary>
        /// Walks the tree from dataStore, counting each node and descending into child nodes and into
        /// every item of child sequences; primitive values are not descended into and a null node
        /// gives 0.
        /// </summary>
        private long CountRecords(IDataSourceNode node)
        {
            long ret = (node != null) ? 1 : 0;
            if (node != null)
            {
                foreach (DictionaryEntry ds in node.GetDictionaryEnumerable())
                {
                    if (ds.Value is IDataSourceNode)
                        ret += CountRecords(ds.Value as IDataSourceNode);
                    else if (ds.Value is IDataSourceSequence)
                    {
                        foreach (IDataSourceNode node2 in (ds.Value as IDataSourceSequence))
                            ret += CountRecords(node2);
                    }
            }
            }
            return ret;
        }
	}
}
