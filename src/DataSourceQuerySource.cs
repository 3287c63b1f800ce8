/*
 * Runs path queries over an in-memory tree of schema-described data-source nodes, and routes
 * inserts, updates and deletes into an XmlFileDb. Navigate is called once per path step. It
 * replaces the node list held in Tag with the children that pass the step's predicate, while Tag2
 * follows the schema complex type reached so far. Realize then turns that list into a response of
 * copies or of the stored nodes, handling count aggregates, fields from ancestor types, paging and
 * sorting. The static ResolvePath helpers run that Navigate-then-Realize sequence for a given
 * path, and XmlFileQuery ties it to a database and its per-type action groups built by
 * XmlFileActionGroup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SaxdaAPI;
using Radeo.Utilities;

namespace XmlDbAdapter
{
    public enum SQLFlavors { 
        SQLCE,
		SQLServer
    }

    /// <summary>
    /// Query source whose cursor lives in Tag, an ArrayList of current nodes where null means
    /// "start from rootNode", and in Tag2, the complex type of the last step.
    /// </summary>
    public class DataSourceQuerySource: QuerySource
    {
		/// <summary>
		/// Top of the tree. Navigate starts here when Tag is null, and ValidateRoot requires every
		/// checked node to climb to it.
		/// </summary>
		protected IDataSourceNode rootNode;
		/// <summary>
		/// When true, Realize returns new XmlInfoSet copies of the matched nodes. When false, and
		/// no counts are requested, it returns the stored nodes themselves, so changes made by a
		/// caller reach the store.
		/// </summary>
		public bool CopyData = true;

        public DataSourceQuerySource (IDataSourceNode rootNode)
        {
            this.rootNode = rootNode;
        }

        /// <summary>
        /// Leaves rootNode null; XmlFileQuery sets it from its database.
        /// </summary>
        public DataSourceQuerySource()
        {
       
        }
                
        /// <summary>
        /// Clearing Tag makes the next Navigate restart from rootNode and reload Tag2 from the
        /// owner's query result schema.
        /// </summary>
        public override void Reset()
        {
            Tag = null;
        }

        private object Clone(object tag)
        {
            return ((ArrayList)tag).Clone();
        }

        /// <summary>
        /// The getter hands out a shallow copy of the node list (the list is new but the nodes are
        /// shared) with the current type. The setter restores both as the cursor.
        /// </summary>
        public override object Bookmark
        {
            get
            {
                return new object[] { Tag == null ? null : Clone(Tag), Tag2 };
            }
            set
            {
                Tag = ((object[])value)[0];
                Tag2 = ((object[])value)[1];
            }
        }

        /// <summary>
        /// This source keeps no record numbers or change interests, so these members return null or
        /// do nothing.
        /// </summary>
        public override string ResolveRecordNumber(string ctypeName, int recNum)
        {
            return null;
        }

        public override object AddInterest()
        {
            return null;
        }

        public override void RemoveInterest(object token)
        {
            
        }

		public override IDeepQueryProvider GetDeepQueryProcessor()
		{
            // The as cast gives the processor a null database when Owner is not an XmlFileDb.
            return new DeepQueryProcessor(Owner as XmlFileDb);
		}

		public override IDeepInsertProvider GetDeepInsertProcessor()
		{
			// Only XmlFileQuery implements deep insert, so other sources report none.
			if (this is XmlFileQuery)
				return (XmlFileQuery)this;
			else
				return null;
		}
		
		/// <summary>
		/// Throws unless every child sequence of node is the Parent of each of its items, and
		/// unless climbing Parent links from node ends at rootNode.
		/// </summary>
		private void ValidateRoot(IDataSourceNode node)
		{
			foreach (DictionaryEntry d in node.GetDictionaryEnumerable())
			{
				IDataSourceSequence seq = d.Value as IDataSourceSequence;

				if (seq != null)
				{
					foreach (IDataSource ds in seq)
						if (ds.Parent != seq)
							throw new ApplicationException("Invalid database state");
				}
			}

			IDataSource p = node;
			// Leaves p on the last non-null ancestor, the top of node's tree.
			for (IDataSource temp = node; temp != null; temp = temp.Parent)
				p = temp;

			if (p != rootNode)
				throw new ApplicationException();	
		}

        /// <summary>
        /// Advances the cursor one path step named childName, keeping only children that pass the
        /// predicate. For example, a step Orders with a predicate on ID turns the current customer
        /// list into the matching orders found under all of those customers.
        /// </summary>
        public override void Navigate(string childName, CPathPredicate predicate, QueryRequestDetails requestDetails)
        {

            ArrayList tagind = (ArrayList)Tag;

            // First step: the list starts with rootNode, and Tag2 comes from the owner's result
            // schema, so Owner must implement ISchemaSource here.
            if (tagind == null)
            {
                tagind = new ArrayList();
                tagind.Add(rootNode);
				Schema rschema;
				string ctypeName;
				((Owner as ISchemaSource)).GetQueryResultSchema(out rschema, out ctypeName);

				this.Tag2 = rschema.FindElement(ctypeName);
            }
            
            ArrayList nseq = new ArrayList();
            // A missing predicate becomes an empty TestList so one code path serves both cases;
            // reqFields is then dropped.
            TestList tl = predicate == null ? new TestList() : predicate.CompileToTestList();
            Hashtable reqFields = tl.GetUniqueFieldList();

            if (predicate == null)
                reqFields = null;
            bool haveFixedTypes = false;

          
            // The step is checked against Tag2 before any node is visited, so an unknown or
            // primitive child name throws even when the list is empty. Tag2 then moves to the
            // child's complex type for the next step.
            Schema.ElementField ptr = ((SaxdaAPI.Schema.ComplexType)this.Tag2).FindField(childName);
			
			if (ptr == null)
				throw new ApplicationException("Field not found " + childName);

			if (ptr.IsTypePrimitive)
				throw new ApplicationException("Field is primitive, cannot be part of path: " + childName);

			this.Tag2 = ptr.Parent.OwnerSchema.FindElement(ptr.ComplexType);

			if (this.Tag2 == null)
				throw new ApplicationException("The type of the field " + ptr.Name +" (" + ptr.ComplexType + ") was not found");

			foreach (IDataSourceNode node in tagind)
			{

				if (node == null)
					continue;

				// Each node is also resolved against its own schema, and the field must exist
				// there too.
				Schema.ComplexType ctype = node.Schema.FindElement(node.SchemaElementName);


				Schema.ElementField f = ctype.FindField(childName);

				if (f == null)
					throw new ApplicationException("Could not resolve '" + childName + "' part of path");

				// Predicate literals are typed once, against the child type found on the first
				// non-null node.
				if (!haveFixedTypes)
				{
					tl.FixTypes(ctype.OwnerSchema.FindElement(f.ComplexType));
					haveFixedTypes = true;
				}

				object data = node.GetChildData(childName);

				IDataSourceSequence seq = data as IDataSourceSequence;
                bool cacheHit = false;
                if (seq != null)
                {

                    // SimpleIDOnly is used below as a key into a table keyed by each child's ID
                    // text.
                    string cache = tl.SimpleIDOnly;
                    // With OptimizeQueries on and an ID-only filter, the children are indexed
                    // into a Hashtable stored on the parent under childName + "__SEQCACHE", again
                    // whenever its size no longer matches the list (records were deleted). Later
                    // lookups are a single Contains. For example, a step Items filtered on ID 42
                    // returns the entry "42" without scanning. Hashtable.Add throws on a duplicate
                    // ID.
                    if (Owner != null && ((XmlFileDb)Owner).OptimizeQueries && cache != null)
                    {
                        Hashtable h2 = node.GetChildData(childName + "__SEQCACHE") as Hashtable;

                        if (h2 == null || h2.Count != ((IDataSourceSequence)data).Count)
                        {
                            Hashtable hw = new Hashtable();
                            foreach (XmlInfoSet xin in data as IDataSourceSequence)
                            {
                                hw.Add(xin.GetChildData("ID").ToString(), xin);
                            }

                            node.InternalSet(childName + "__SEQCACHE", hw);
                            h2 = hw;
                        }
                        else
                        {
                            h2.Count.ToString();
                        }

                        if (h2.Contains(cache))
                        {
                            nseq.Add(h2[cache]);
                        }

                        // Set even when the ID is absent, so a missing ID yields no match without
                        // a linear scan.
                        cacheHit = true;
                    }

                    if (!cacheHit)
                    {
                        foreach (XmlInfoSet x in data as IDataSourceSequence)
                        {
						    if (tl.EvaluateStrict(x))
						    	nseq.Add(x);
                        }
                    }

				}
				
				// A child that is a single node rather than a sequence is kept only if it passes
				// the predicate.
				if (data is IDataSourceNode)
					if (tl.EvaluateStrict((IDataSourceNode)data))
					    nseq.Add(data);	
			}

			// Tag gets a new list, so a bookmark copied earlier still holds the previous step.
			Tag = nseq;		

	
        }

        /// <summary>
        /// Stores, per complex type name, the next record number in the owner's Counters table.
        /// </summary>
        public override void SetCounterSeed(string ctypeName, int nextRecNum)
        {
            ((XmlFileDb)Owner).Counters[ctypeName] = nextRecNum;
           
        }

		/// <summary>
		/// Builds the response from the node list left by Navigate, or from rootNode alone when no
		/// step was taken.
		/// </summary>
		public override SaxdaAPI.QuerySource.QueryResponse Realize(CPathExpression path, SaxdaAPI.QuerySource.QueryRequestDetails request)
		{
			if (request == null)
				request = new SaxdaAPI.QuerySource.QueryRequestDetails();

            ArrayList tagind = (ArrayList)Tag;

            if (tagind == null)
            {
                tagind = new ArrayList(new object[] { rootNode });                
            }

			XmlSequence ctype_coll = new XmlSequence();
			ctype_coll.DoNotTakeOwnership = true;
			ArrayList fieldNames = new ArrayList();
			DupHashtable refparents = new DupHashtable();
			ArrayList childFlags = new ArrayList();
            string schemaElementName = null;

            // The result sequence takes its schema from the first node. An empty list leaves the
            // schema null, which later skips sorting.
            if (tagind.Count > 0)
            {
                schemaElementName = ((IProvidesSchema)tagind[0]).SchemaElementName;
                ctype_coll.Schema = ((IProvidesSchema)tagind[0]).Schema;
                ctype_coll.SchemaElementName = schemaElementName;
            }
				

			// Splits the requested fields. Plain fields of the result type go to fieldNames, plain
			// fields of another type go to refparents under that type name, Count aggregates go to
			// childFlags, and other aggregates throw. For example, Name, Customer's Name and
			// Count(Lines) on Order nodes give fieldNames [Name], refparents Customer→[Name] and
			// childFlags [Lines].
			if (request != null && request.Fields != null)
			{
				foreach (FieldReference f in request.Fields)
				{
					if (f.AggregateType == AggregateType.None)
					{
                        if (f.CTypeName == null || f.CTypeName == schemaElementName)
						    fieldNames.Add(f.FieldName);
                        else
                            refparents.Add(f.CTypeName, f.FieldName);
					}
					else if (f.AggregateType == AggregateType.Count)
					{
						childFlags.Add(f.FieldName);
					}
					else throw new ApplicationException("The aggregate " + f.AggregateType.ToString() + " is not supported in xml files");
			
				}
			}

			bool haveChildList = false;

			// A counted field that the path's result type lacks, or that is primitive, switches
			// the whole query into a count of the matched nodes.
			if (childFlags.Count != 0)
			{
				Schema refSchema = null;
				string refCType = null;
				((ISchemaSource)Owner).GetQueryResultSchema(out refSchema, out refCType);

				List<Schema.ElementField> altPath = new List<Schema.ElementField>();
				Schema.ElementField lastField;
				Schema.ComplexType ctype = refSchema.FindElement(refCType);
				Schema.ComplexType tmpl = path.GetCType(refSchema, out lastField, altPath, ctype);

				foreach (string chf in childFlags)
				{
					Schema.ElementField e = tmpl.FindField(chf);
					if (e == null || e.IsTypePrimitive)
						haveChildList = true;
				}
			}

			if (haveChildList)
			{
				Schema refSchema = null;
				string refCType = null;
				((ISchemaSource)Owner).GetQueryResultSchema(out refSchema, out refCType);

				List<Schema.ElementField> altPath = new List<Schema.ElementField>();
				Schema.ElementField lastField;
				Schema.ComplexType ctype = refSchema.FindElement(refCType);

				Schema.ComplexType tmpl = path.GetCType(refSchema, out lastField, altPath, ctype);
				QueryResponse retVar1 = new QueryResponse();

				// One synthetic record with a fresh GUID ID holds, for each counted field, the
				// number of matched nodes; 3 matches and Count(X),Count(Y) give {ID: new GUID, X: 3, Y: 3}.
				XmlInfoSet xi = new XmlInfoSet(refSchema, tmpl.Name);
				xi["ID"] = Guid.NewGuid().ToString();
				foreach (string chf in childFlags)
					xi[chf] = tagind.Count;
				retVar1.Result = xi;

				return retVar1;
			}

			foreach(XmlInfoSet xi in tagind)
			{
                IDataSourceNode newnode = null;

                // We still have to import child elements
				if (CopyData || childFlags.Count != 0 )
				{
                    newnode = new XmlInfoSet(xi.Schema, xi.SchemaElementName);


                    ((XmlInfoSet)newnode).ImportData(xi, null, 
                    fieldNames.Count == 0 ? null : ((string[])fieldNames.ToArray(typeof(string))), 
                    true, request.ChangesOnly);

                            // streamBlobData becomes true when any requested field asks for its BLOB
                            // data to be streamed.
                            bool streamBlobData = false;

                            if (request.Fields != null)
                            {
                                Schema.ComplexType ctype = xi.Schema.FindElement(xi.SchemaElementName);
                            
                                foreach (FieldReference f in request.Fields)
                                {
                                    if (f.DownloadBLOBData == FieldReference.BlobAction.Stream)
                                    {
                                        streamBlobData = true;
                                        break;
                                    }
                                }
                            }

						    // && binds tighter than ||, so file requests run when DownloadFileData
						    // is set or any field streams a BLOB; request is never null here.
						    if (request != null && request.DownloadFileData || streamBlobData == true)
                                ((XmlFileDb)Owner).DBHelper.ProcessFileRequests(newnode, request);

				} 
				else 
					newnode = xi;


				// A primitive counted field receives the total number of matches. A child field
				// receives its item count: the sequence Count, 1 for a single node, or 0 when
				// absent. For example, an order with four lines gets Lines = 4.
				if (childFlags.Count != 0)
				{
					foreach (string chf in childFlags)
					{
                        if (xi.Schema.FindElement(xi.SchemaElementName).FindField(chf).IsTypePrimitive)
                        {
                            newnode.InternalSet(chf, tagind.Count);
                        }
                        else
                        {

                            IDataSource sc = xi.GetChildData(chf) as IDataSource;

                            if (sc != null)
					      		newnode.InternalSet(chf, sc is IDataSourceSequence  ? 
                                    ((IDataSourceSequence)sc).Count : 1);
                            else
                                newnode.InternalSet(chf, 0);

                        }
                    }
				}

				// For each other type named in the request, climbs Parent links from the matched
				// node to the first node of that type. Each of its requested fields is copied into
				// the result under "x:" plus the field name; when no ancestor matches, nothing is
				// added.
				if (refparents.Count != 0)
				{
					foreach (string ch in refparents.Keys)
					{
						IDataSource s = xi; 

						while (s != null && s.SchemaElementName != ch)
							s = s.Parent;

						if (s != null)
						{
							foreach (string fieldName in refparents.GetList(ch))
							{
								newnode.InternalSet("x:" + fieldName, s.GetChildData(fieldName));
							}
						}
					}
				}

				ctype_coll.Add(newnode);
			}

            // Sorts the collected nodes by PreferredSort, or by the type's DefaultSort when
            // none is given.
            if (ctype_coll != null && ctype_coll.Schema != null && ctype_coll.SchemaElementName != null)
            {
                ctype_coll.Sort(request.PreferredSort == null ?
                    ctype_coll.Schema.FindElement(ctype_coll.SchemaElementName).DefaultSort : request.PreferredSort);
            }

            // Then pages the sorted rows. RowsToReturn of -1 means no limit. Otherwise RowsToReturn + 1
            // rows are kept, so StartingAtRow 10 and RowsToReturn 5 give rows 10 to 15.
            ctype_coll.RemoveRange(0, Math.Min(request.StartingAtRow, ctype_coll.Count));
            if (request.RowsToReturn != -1 && ctype_coll.Count > request.RowsToReturn + 1)
                ctype_coll.RemoveRange(request.RowsToReturn + 1, ctype_coll.Count - request.RowsToReturn - 1);

			QueryResponse retVar = new SaxdaAPI.QuerySource.QueryResponse();
            // A single match is returned as the node itself, while zero or several matches return
            // the sequence, so callers must handle both shapes.
            if (ctype_coll.Count > 1)
                retVar.Result = ctype_coll;
            else if (ctype_coll.Count == 1)
                retVar.Result = ctype_coll[0];
            else
                retVar.Result = ctype_coll;

			return retVar;
		}

		/// <summary>
		/// Resolves a path string from node, returning copies under a default request.
		/// </summary>
		public static object ResolvePath(string path, IDataSourceNode node)
		{
			 CPathExpression expr = CPathExpression.Compile(path);
			 return ResolvePath(expr, node, null, true);
		}

		/// <summary>
		/// Runs one Navigate per path item, starting at node and its own complex type rather than
		/// the owner's schema, then Realize. Owner stays null, so the ID cache in Navigate is not
		/// used on this route.
		/// </summary>
		public static object ResolvePath(CPathExpression expr, IDataSourceNode node, 
			SaxdaAPI.QuerySource.QueryRequestDetails qr, bool copyNodes)
		{
            DataSourceQuerySource qs = new DataSourceQuerySource(node);

			qs.CopyData = copyNodes;
            qs.Reset();
            qs.Tag = new ArrayList(new object[] { node } );
            qs.Tag2 = node.Schema.FindElement(node.SchemaElementName);

            ArrayList rootc = new ArrayList(expr.Path);

            foreach (CPathItem i in rootc)
                qs.Navigate(i.Name, i.Predicate, qr);

            SaxdaAPI.QuerySource.QueryResponse res = null;

            res = qs.Realize(expr, qr);

	   		return res.Result;
		}

        /// <summary>
        /// Copies a whole branch for synchronisation and sorts every nested sequence.
        /// </summary>
        public class DeepQueryProcessor : IDeepQueryProvider
        {
            XmlFileDb owner;

            public DeepQueryProcessor(XmlFileDb db) {
                this.owner = db;
            }

            /// <summary>
            /// Sorts a sequence by its type's DefaultSort, then recurses into each item's
            /// non-primitive fields through DeepSortNode.
            /// </summary>
            private void DeepSort(XmlSequence seq)
            {
                if (seq == null || seq.SchemaElementName == null)
                    return;

                if (seq.SchemaElementName != null)
                    seq.Sort(seq.Schema.FindElement(seq.SchemaElementName).DefaultSort);
      
                Schema.ComplexType ctype = seq.Schema.FindElement(seq.SchemaElementName);

                foreach (IDataSourceNode nd in seq)
                    DeepSortNode(ctype, nd);
            }

            private void DeepSortNode(Schema.ComplexType ctype, IDataSourceNode nd)
            {
                foreach (Schema.ElementField fkf in ctype.GetNonPrimitiveFields())
                {
                    IDataSource data = nd.GetChildData(fkf.Name) as IDataSource;

                    if (data is IDataSourceSequence)
                    {
                        DeepSort(data as XmlSequence);
                    }

                    if (data is IDataSourceNode)
                    {
                        DeepSortNode(data.Schema.
                            FindElement(data.SchemaElementName), data as IDataSourceNode);
                    }
                }
            }

            /// <summary>
            /// Only unfiltered transfers are accepted. The source path is resolved against the data
            /// store without copying, and the data is then imported into new objects, so the store
            /// is not handed out.
            /// </summary>
            public IDataSourceSequence PerformTransfer(Synchronizer.TransferConfig transferConfig)
            {
                if (transferConfig.TransferLongListsWithoutFilters == false)
                    throw new ApplicationException("DQ not supported");

                IDataSource data = DataSourceQuerySource.ResolvePath(transferConfig.SourcePath, 
                   owner.GetDataStore(), null, false)                     
                   as IDataSource;

                IDataSourceSequence outs = null;

                // A single node is copied and wrapped in a one-item sequence, so the caller always
                // receives a sequence.
                if (data is IDataSourceNode)
                {
                    // Single value transfer is "weird"
                    // particularly in deep queries
                    // (i.e. when transferring a path that isn't parent-terminating)
                    // but to make sure SYNC writes complete node:
                    XmlInfoSet reti = new XmlInfoSet();
                    reti.Schema = data.Schema;
                    reti.SchemaElementName = data.SchemaElementName;
                    reti.ImportData((IDataSourceNode)(object)data);

                    XmlSequence retis = new XmlSequence();
                    retis.SchemaElementName = data.SchemaElementName;
                    retis.Schema = data.Schema;
                    retis.Add(reti);
                    XmlInfoSet.ApplySchema(reti, data.Schema.
                        FindElement(data.SchemaElementName), false, true);

                    outs = retis;
                }
                else
                {
                    XmlSequence retis = new XmlSequence();
                    retis.SchemaElementName = data.SchemaElementName;
                    retis.Schema = data.Schema;

                    retis.ImportData(data as IDataSourceSequence, true);

                    foreach (IDataSourceNode nd in retis)
                        XmlInfoSet.ApplySchema(nd, data.Schema.
                    FindElement(data.SchemaElementName), false, true);

                    outs = retis;
                }

                // Sorting the whole branch gives every nested list its DefaultSort order before it
                // is returned.
                this.DeepSort(outs as XmlSequence);

                return outs;
            }
        }
    }

	/// <summary>
	/// Query source bound to an XmlFileDb. It starts from the database's data store and supplies
	/// its insert, update and delete actions and deep inserts.
	/// </summary>
	public class XmlFileQuery : DataSourceQuerySource, IDeepInsertProvider
	{
		protected XmlFileDb db;

		public XmlFileQuery(XmlFileDb db)
		{
			// Owner is set so Navigate can use the database's OptimizeQueries flag and Realize can
			// process file requests.
			this.Owner = db;
			this.db = db;

            InsertAction = new DatabaseInsertAction(db);
            UpdateAction = new DatabaseUpdateAction(db);
            DeleteAction = new DatabaseDeleteAction(db);
            rootNode = db.dataStore;
		}

		/// <summary>
		/// Resolves every step but the last to find the parent nodes. It then attaches sequence as
		/// the last step's child on the first parent only and reapplies that parent's schema. When
		/// no parent matches, nothing happens.
		/// </summary>
		void IDeepInsertProvider.PerformDeepInsert(CPathExpression path, IDataSourceSequence sequence)
		{
			CPathExpression pout = path.Clone();
			pout.RemoveLastPathItem();
			CPathItem lastpath = null;


			CPathExpression cpout = null;
           
			ArrayList res = ResolvePath(db, path.ToString(), true, ref lastpath, ref cpout);

			if (res.Count > 0)
			{
				IDataSourceNode node = (IDataSourceNode)res[0];
				
				if (sequence.Schema == null)
					throw new ApplicationException("No schema set on sequence");
					
				node.InternalSet(path.GetLastPathItem().Name, sequence);
				node.Unset(path.GetLastPathItem().Name + "__SEQCACHE"); // the ID table of the replaced list
				XmlInfoSet.ApplySchema(node, node.Schema.FindElement(node.SchemaElementName), false, true);
			}
		}

        /// <summary>
        /// db.dataStore and rootNode must change together, or later queries would start from the
        /// old root.
        /// </summary>
        public void SetDataStore(XmlInfoSet iset)
        {
            db.dataStore = iset;
            rootNode = iset;
        }

		/// <summary>
		/// Reduces the last step's predicate to the single test on the node type's first
		/// primary-key field, and throws when no such test exists. For example, a last step
		/// filtered on Status and ID keeps only its ID item. node must be non-null even when
		/// expPath is null, because its type is looked up first.
		/// </summary>
		public static CPathExpression GetEventSafePath(IDataSourceNode node, string expPath)
		{
			Schema.ComplexType ctype = node.Schema.FindElement(node.SchemaElementName);

			if (expPath == null)
				return null;

			CPathExpression expr = CPathExpression.Compile(expPath);
			CPathItem lastpath = expr.GetLastPathItem();

			if (lastpath != null)
			{
				string key = ctype.PrimaryKey.Field1;
				CPathPredicateItem keyItem = null;

				if (lastpath.Predicate != null && lastpath.Predicate.Items != null)
				{
					foreach (CPathPredicateItem i in lastpath.Predicate.Items)
						if (i.LHS == key)
						{
							keyItem = i;
							break;
						}
				}

				if (keyItem == null)
					throw new ApplicationException("Editing path does not contain primary key predicate");

				lastpath.ClearPredicates();
				lastpath.Predicate = new CPathPredicate();
				lastpath.Predicate.Items = new CPathPredicateItem[] { keyItem };

				return expr;
			}
			else
			{
				return expr;
			}
		}

        public static ArrayList ResolvePath(XmlFileDb db, string path, bool allButLast, ref CPathItem lastPathField, ref CPathExpression expr)
        {
            object lastTag;
            return ResolvePath(db, path, allButLast, ref lastPathField, ref expr, out lastTag);
        }

		/// <summary>
		/// Compiles path into expr and walks it from the data store. With allButLast, the final
		/// step is removed into lastPathField instead of being walked. It returns the stored nodes
		/// matched, without copies. lastTag holds the list before the last walked step, or null
		/// when no step ran. For example, A/B/C with allButLast gives lastPathField C and returns
		/// the B nodes, with lastTag holding the A nodes.
		/// </summary>
		public static ArrayList ResolvePath(XmlFileDb db, string path, bool allButLast, ref CPathItem lastPathField, ref CPathExpression expr, out object lastTag)
		{
			expr = CPathExpression.Compile(path);

			XmlFileQuery qs = new XmlFileQuery(db);
            qs.Reset();
            qs.Tag2 = db.dataStore.Schema.FindElement(db.dataStore.SchemaElementName);

			qs.Tag = new ArrayList(new object[] { db.dataStore } );

            ArrayList rootc = new ArrayList(expr.Path);

			if (allButLast)
			{
				if (rootc.Count == 0)
					lastPathField = null;
				else
				{
					lastPathField = rootc[rootc.Count-1] as CPathItem;
					rootc.RemoveAt(rootc.Count-1);
				}
			}

			lastTag = null;

			foreach (CPathItem i in rootc)
			{
				lastTag = qs.Tag;
				qs.Navigate(i.Name, i.Predicate, null);
			}

			return qs.Tag as ArrayList;
		}

		/// <summary>
		/// Routes an insert to the insert action of the node's type.
		/// </summary>
		public class DatabaseInsertAction : EmptyAction, IDataInsertAction
		{
			private XmlFileDb owner;

			public DatabaseInsertAction(XmlFileDb owner)
			{
				this.owner = owner;
			}

			public ActionReturn ExecuteInsert(string parentPath, IDataSource node, 
				string[] ignoreWarnings, bool validateOnly, UpdateDetails config)
			{
                
				IAction act = owner.GetAction(node.SchemaElementName).
                    InsertAction;
                
				if (act == null)
					throw new ApplicationException("The input node's schema is not supported by this action");
		
				// The validation flag is stored on the shared action object, so it persists into
				// later calls that pass no config.
				if (config != null)
					((XmlFileDb.DatabaseAction)act).EnableValidation = config.PerformValidation;

				ActionReturn ar = null;

				// Events fire when no config is given or when config.FireEvents is set. The
				// handler may replace node through the ref argument, and an unsuccessful result
				// stops the insert.
				if (config == null || (config != null && config.FireEvents))
				{
					ar = owner.RaiseEvent(ignoreWarnings, node.Schema.
                        FindElement(node.SchemaElementName).InsertEvent,
                        node.SchemaElementName, 
                        parentPath, 
						null, ref node);
				}

				if (ar != null && ar.Successful == false)
				{
					return ar;
				}

				ar = null;
				
				// Builds the argument set in the shape of the generated Insert type, Path plus
				// Insert, after applying the node's defaults.
				XmlInfoSet iset = new XmlInfoSet();
				iset.Add("Path", parentPath);
                XmlInfoSet.SetDefaults((IDataSourceNode)(object)node);
				iset.Add("Insert", node);
                node.Path = parentPath;
				ar = ((XmlFileDb.DatabaseAction)act).Execute(null, null, iset, ignoreWarnings, validateOnly, config);
            
				return ar;
			}
		}

		/// <summary>
		/// Routes a shallow update to the update action of the node's type. Deep updates throw, no
		/// event is raised here, and config is not passed on to Execute.
		/// </summary>
		public class DatabaseUpdateAction : EmptyAction, IDataUpdateAction
		{
			private XmlFileDb owner;

			public DatabaseUpdateAction(XmlFileDb owner)
			{
				this.owner = owner;
			}

            public ActionReturn ExecuteUpdate(string parentPath, IDataSource node, string[] ignoreWarnings, bool validateOnly, UpdateDetails config)
			{
                if (config != null && config.IsDeep)
                    throw new NotSupportedException();

				IAction act = owner.GetAction(node.SchemaElementName).UpdateAction;

				if (act == null)
					throw new ApplicationException("The input node's schema is not supported by this action");
				
				if (config != null)
					((XmlFileDb.DatabaseAction)act).EnableValidation = config.PerformValidation;


				XmlInfoSet iset = new XmlInfoSet();
				iset.Add("Path", parentPath);
				iset.Add("Update", node);
                node.Path = parentPath;

				ActionReturn ar = null;

				ar = act.Execute(null, null, iset, ignoreWarnings, validateOnly);
	
				return ar;
			}
		}

		/// <summary>
		/// Routes a delete by type name and path. Only Path is set, so the delete type's AllowMany
		/// and RequestConfirm fields are left empty.
		/// </summary>
		public class DatabaseDeleteAction : EmptyAction, IDataDeleteAction
		{
			private XmlFileDb owner;

			public DatabaseDeleteAction(XmlFileDb owner)
			{
				this.owner = owner;
			}

			public ActionReturn ExecuteDelete(string complexType, string path, 
				string[] ignoreWarnings, bool validateOnly, UpdateDetails config)
			{
                if (config != null && config.IsDeep)
                    throw new NotSupportedException();

				IAction act = owner.GetAction(complexType).DeleteAction;

				if (act == null)
					throw new ApplicationException("The input node's schema is not supported by this action");

				
				if (config != null)
					((XmlFileDb.DatabaseAction)act).EnableValidation = config.PerformValidation;


				XmlInfoSet iset = new XmlInfoSet();

				iset.Add("Path", path);

				ActionReturn ar = null;

				ar = act.Execute(null, null, iset, ignoreWarnings, validateOnly);

				return ar;

			}
		}
	}

	/// <summary>
	/// Creates, for one complex type, its insert, update and delete actions, each with an argument
	/// type generated in actionsSchema. The name is the verb plus the capitalised type name, so
	/// "order" gives InsertOrder, UpdateOrder and DeleteOrder.
	/// </summary>
	[Serializable]
	public class XmlFileActionGroup
	{
		private string itemTypeName;
		internal XmlFileDb Owner;
		internal Schema.ComplexType CType;

		public string Name
		{
			get
			{
				if (itemTypeName == null)
					return "?";
				else
					return itemTypeName;
			}
		}

		public XmlFileDb.DatabaseAction InsertAction;
		public XmlFileDb.DatabaseAction UpdateAction;
		public XmlFileDb.DatabaseAction DeleteAction;

		public XmlFileActionGroup(XmlFileDb db, Schema actionsSchema, Schema.ComplexType ctype)
		{
			this.itemTypeName = ctype.Name;
			this.CType = ctype;
		
			this.Owner = db;
			

			// Only the first letter is raised, and only when it is lower case.
			if (char.IsLower(itemTypeName[0]))
			{
				itemTypeName = itemTypeName.Substring(0, 1).ToUpper() + itemTypeName.Substring(1);
			}

			InsertAction = new XmlFileDb.DatabaseAction();
			InsertAction.Owner = this.Owner;
			InsertAction.CType = actionsSchema.CreateSimpleComplexType(
				"Insert" + itemTypeName, new object[]{
																"Path", typeof(string), 
																"Insert", "master:" + ctype.Name
															});
			InsertAction.CType.Name = InsertAction.CType.Name +  "";
			InsertAction.ActionType = CrudActionTypes.Insert;

			UpdateAction = new XmlFileDb.DatabaseAction();
			UpdateAction.Owner = this.Owner;
			UpdateAction.CType = actionsSchema.CreateSimpleComplexType(
				"Update" + itemTypeName, new object[]{
																"Path", typeof(string), 
																"Update", "master:" + ctype.Name 
															});
			UpdateAction.CType.Name = UpdateAction.CType.Name +  "";
			UpdateAction.ActionType = CrudActionTypes.Update;


			DeleteAction = new XmlFileDb.DatabaseAction();
			DeleteAction.Owner = this.Owner;
			DeleteAction.CType = actionsSchema.CreateSimpleComplexType(
				"Delete" + itemTypeName, new object[]{
															"Path", typeof(string),
															"AllowMany", typeof(bool),
															"RequestConfirm", typeof(bool)
														});
			DeleteAction.CType.Name = DeleteAction.CType.Name + "";

			DeleteAction.ActionType = CrudActionTypes.Delete;                

		}
	}

    /// <summary>
    /// Auto-save settings, defaulting to on every 5 minutes with both override flags off.
    /// </summary>
    [Serializable]
    public class XmlFileDbUserSettings
    {
        public bool AutoSaveOverride = false;
        public bool AutoSaveMinutesOverride = false;

        public bool AutoSave = true;
        public double AutoSaveMinutes = 5.0f;

        public XmlFileDbUserSettings()
        {
        }
    }

    /// <summary>
    /// A titled list of field upgrades, each naming a type, a field and a new value. The empty
    /// array default lets callers iterate without a null check.
    /// </summary>
    [Serializable]
    public class FieldUpgradePathDef
    {
        public string Title;
        public FieldUpgradePathDef.FieldUpgradeDef[] FieldUpgrades = new FieldUpgradePathDef.FieldUpgradeDef[0];

        [Serializable]
        public class FieldUpgradeDef
        {
            public string TypeName;
            public string FieldName;
			public string NewValue;

            public FieldUpgradeDef()
            {
            }
        }
    }
}
