/*
 * Turns path navigation and realize requests from a QuerySource into SQL against the owner
 * adapter's tables, runs that SQL and turns the rows back into XmlInfoSet nodes. The constructor
 * subscribes the session's handlers to the Source events. Source_NavigateRequest runs once per
 * path step and builds up shared state: table aliases, currentType, PathSoFar and tag-list
 * settings. Source_RealizeRequest then builds the statement through PrepareRealize,
 * ProcessFieldList, GenerateOrderBySQL and AddWhere and runs it with RunSql. Source_ResetRequest
 * clears all of that state so the session can be reused. The nested DeepQueryProcessor walks the
 * schema below a path to fetch and reassemble whole record trees, or to build matching delete
 * statements, and the session also carries out inserts, updates and deletes for the Source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using static SaxdaAPI.Schema;
using System.Data;
using System.Data.Common;
using static SaxdaAPI.QuerySource;
using System.Globalization;
using System.Windows.Forms;
using Radeo.Utilities;
using SaxdaAPI;

namespace XmlDbAdapter
{
    /// <summary>
    /// One instance serves one Source. Its query state (sql, where, tableAliases, currentType,
    /// tagOptions) is built up step by step across navigate and realize calls, so calls for two
    /// queries must not be interleaved on one instance without a reset in between.
    /// </summary>
    public class SqlQuerySession : IDataInsertAction, IAction, IDataUpdateAction, IDataDeleteAction, IDeepQueryProvider
    {
        /// <summary>
        /// Walks every complex field reachable from a root path. When Query is called with
        /// actionQueryDelete true it fetches the root records and all reachable child records and
        /// links each child under its parent by record id. When it is false it instead builds
        /// delete statements for the same records and their path-index rows and runs them as one
        /// batch.
        /// </summary>
        public class DeepQueryProcessor
        {
            /// <summary>
            /// Adapter that supplies the schema, table names, SQL generation and execution for
            /// every statement this processor builds.
            /// </summary>
            private BaseSqlAdapter owner;
            /// <summary>
            /// Child type name mapped to the set of link keys ("ParentType_FieldName") through
            /// which CreatePaths reached it. Each key names a Parent_&lt;key&gt; column that is
            /// requested with the child rows and read back to find the parent. The map lives for
            /// the processor's lifetime.
            /// </summary>
            private Dictionary<String, Hashtable> ctypeParentList = new Dictionary<String, Hashtable>();
            /// <summary>
            /// For a type that occurs more than once on one branch of the schema walk, this holds
            /// the largest path length to follow, read from that type's path-index table.
            /// CreatePaths stops going deeper once a path is longer than this.
            /// </summary>
            private Dictionary<String, int> ctypeLevelsDeep = new Dictionary<String, int>();
            public DeepQueryProcessor(BaseSqlAdapter owner)
            {
                this.owner = owner;
            }
            /// <summary>
            /// Asks the adapter for a select of the records at path. When a field list is given,
            /// _RecID is appended so each row can later be matched to its parent or used in a
            /// delete. A null list becomes "*". The from, join, where and returnType outputs are
            /// not used here.
            /// </summary>
            string GetSqlSelect(ComplexType ctype, CPathExpression path, FieldReference[] fields, bool allowSort)
            {
                string from, join, where;
                ComplexType returnType;
                QueryRequestDetails details = new QueryRequestDetails();
                if (fields != null)
                {
                    // The request is copied into a new list before _RecID is added, so the
                    // caller's array keeps its contents.
                    List<FieldReference> fr = new List<FieldReference>(fields);
                    fr.Add(new FieldReference("_RecID"));
                    fields = fr.ToArray();
                }
                details.Fields = fields == null ? new FieldReference[] { new FieldReference("*") } : fields;
                return owner.GetJoinSqlForPath(ctype, path, out from, out join, out where, details, false, allowSort, false, null, out returnType);
            }
            /// <summary>
            /// Main entry point. Step order: resolve the root type, let CreatePaths collect every
            /// child path and its parent links, handle the root, handle each child type in turn,
            /// then either link children into parents (fetch mode) or run the accumulated delete
            /// batch. Fetch mode returns the root sequence, optionally paged. Delete mode returns
            /// null.
            /// </summary>
            public IDataSourceSequence Query(SqlQuerySession sess, CPathExpression path, SaxdaAPI.Synchronizer.TransferConfig transferConfig, bool actionQueryDelete)
            {
                // The database schema is resolved once and used for both the root type and every
                // child type found later.
                Schema schema = owner.Config.GetDatabaseSchema(owner.host);
                ComplexType rootType = path.GetCType(schema);
                // A path that does not resolve to a complex type stops the whole transfer before
                // any SQL is built.
                if (rootType == null)
                {
                    throw new ApplicationException("Cannot resolve path in database: " + path.ToString());
                }
                 // Holds every path under which a child type was reached. The same type name can
                 // be stored several times and GetList returns all of its paths.
                 DupHashtable pathList = new DupHashtable();
                // Link key, then parent _RecID, then the child nodes that point at that parent.
                // Filled while child rows are read and used by PopulateNodes to attach children.
                Dictionary<string, Dictionary<int, List<IDataSourceNode>>> byParentField = new Dictionary<string, Dictionary<int, List<IDataSourceNode>>>();
                // Starts the chain of type names that CreatePaths uses to spot a type that repeats
                // on the same branch, e.g. "/Folder" grows to "/Folder/Folder".
                string ctypeInitialPath = "/" + rootType.Name;

                SaxdaAPI.FieldReference[] idFieldsOnly = null;
                // Only key columns are requested. At this point CreatePaths has not yet run, so
                // the root gets no Parent_ columns. When actionQueryDelete is false the list is
                // empty and GetSqlSelect asks for _RecID alone.
                if (transferConfig.GetPrimaryKeysOnly) 
                    idFieldsOnly = CreateIDFieldRequest(rootType.Name, actionQueryDelete, actionQueryDelete);

                // When set, each child type is read with one unfiltered query over the whole path
                // index instead of one select per collected path.
                bool noFilter = false;
                if ( transferConfig.Filters == null || transferConfig.Filters.Count == 0 )
                {
                    // If there are no filters, and the option to transfer all data is enabled, switch 
                    // query style to "no filter" queries
                    if (transferConfig.TransferLongListsWithoutFilters)
                        noFilter = true;
                }

                // Must run before the child loop: it fills pathList, ctypeParentList and
                // ctypeLevelsDeep, and it adds configured filter predicates to the paths it
                // collects.
                CreatePaths(pathList, path, rootType, transferConfig, null, null, ctypeInitialPath);
                XmlSequence results = null;
                StringBuilder deleteSql = new StringBuilder();
                if (actionQueryDelete)
                {
                    // get the root node with all necessary data
                    results = owner.RunSqlGetList(rootType, GetSqlSelect(rootType, path, idFieldsOnly, true), transferConfig.DownloadFileDataAsSnapshot, false);

                    if (results != null)
                    {
                        // The schema and element name are stamped on the sequence and on every
                        // node, because PopulateNodes later finds each node's ComplexType through
                        // node.Schema and node.SchemaElementName.
                        results.Schema = rootType.OwnerSchema;
                        results.SchemaElementName = rootType.Name;
                        foreach (XmlInfoSet node in results)
                        {
                            node.Schema = rootType.OwnerSchema;
                            node.SchemaElementName = rootType.Name;
                        }
                        // Lets the adapter fill in its reference numbers on the root rows before
                        // children are attached.
                        owner.FillInReferenceNumbers(results);
                    }
                }
                else
                {
                    // delete root nodes
                    deleteSql.Append(GetDeleteFromSelect(rootType.Name, GetSqlSelect(rootType, path, idFieldsOnly, false)));
                }

                // now go 1 level deep                
                foreach (string ctype in pathList.Keys)
                {
                    // Collects the SQL for one child type: one unfiltered query, or several
                    // selects separated by semicolons.
                    StringBuilder selectForType = new StringBuilder();
                    XmlSequence childResults = null;
                    int currentCount = 0;

                    // Every path under which this child type was reached during CreatePaths.
                    ArrayList fetchlist = pathList.GetList(ctype);
                    // The child type is resolved by name from the same schema as the root.
                    ComplexType childType = schema.FindElement(ctype);

                    // The field request is rebuilt for each child type so that its own
                    // Parent_<key> columns are included. Without them the rows could not be linked
                    // back to parents.
                    if (transferConfig.GetPrimaryKeysOnly) idFieldsOnly = CreateIDFieldRequest(ctype, actionQueryDelete, actionQueryDelete);

                    // Unfiltered mode ignores the collected paths and selects every record of this
                    // type that lies under the root path in the path index.
                    if (noFilter)
                    {
                        // unfiltered query
                        selectForType.Append(GetSqlForDeepNoFilterQuery(sess, path, childType, idFieldsOnly, false, null, null, null));
                    }
                    else
                    {
                        // specific instances
                        foreach (CPathExpression childPath in fetchlist)
                        {
                            // currentCount puts a semicolon only between selects, so three paths
                            // give "s1;s2;s3" with no trailing separator.
                            currentCount++;
                            bool last = false;
                            if (currentCount >= fetchlist.Count)
                                last = true;
                            // Each collected path carries the filter predicates that CreatePaths
                            // attached to it.
                            selectForType.Append(GetSqlSelect(childType, childPath, idFieldsOnly, true));
                            if (currentCount < fetchlist.Count)
                                selectForType.Append(";");
                        }
                    }

                    if (actionQueryDelete)
                    {
                        // The whole semicolon-separated batch for this type is sent in one call.
                        childResults = owner.RunSqlGetList(childType, selectForType.ToString(), transferConfig.DownloadFileDataAsSnapshot, false);

                        // A null result means no rows for this type. Nothing gets linked and the
                        // loop moves on.
                        if (childResults != null)
                        {
                            childResults.Schema = childType.OwnerSchema;
                            childResults.SchemaElementName = childType.Name;
                            // Reference numbers are filled in on the whole child sequence before
                            // the nodes are stamped and sorted into parent lists.
                            owner.FillInReferenceNumbers(childResults);
                            foreach (XmlInfoSet node in childResults)
                            {
                                node.Schema = childType.OwnerSchema;
                                node.SchemaElementName = childType.Name;


                                // link in to proper lists by parent path                        
                                Hashtable fkeys = null;
                                // The link keys under which this type can hang, e.g. "Order_Lines"
                                // and "Invoice_Lines" for a type reachable from both.
                                if (ctypeParentList.ContainsKey(ctype))
                                    fkeys = ctypeParentList[ctype];
                                if (fkeys != null)
                                {
                                    // Each Parent_<key> column is read and then removed so it does
                                    // not appear in the output. The node is filed under the first
                                    // key whose value is present and not -1, and the break stops
                                    // it being filed twice. Example: Parent_Order_Lines = 42 and
                                    // Parent_Invoice_Lines = -1 files the node under
                                    // byParentField["Order_Lines"][42].
                                    foreach (string foreignLink in fkeys.Keys)
                                    {
                                        string fFieldName = "Parent_" + foreignLink;
                                        object fieldID = node.GetChildData(fFieldName);
                                        node.Remove(fFieldName);
                                        if (fieldID != null)
                                        {
                                            // The parent column is cast straight to int, so it
                                            // must come back from the database as an integer.
                                            int fieldIDInt = (int)fieldID;
                                            if (fieldIDInt != -1)
                                            {
                                                Dictionary<int, List<IDataSourceNode>> list = null;
                                                if (byParentField.ContainsKey(foreignLink))
                                                    list = byParentField[foreignLink];
                                                else
                                                {
                                                    list = new Dictionary<int, List<IDataSourceNode>>();
                                                    byParentField.Add(foreignLink, list);
                                                }
                                                if (list.ContainsKey(fieldIDInt))
                                                    list[fieldIDInt].Add(node);
                                                else
                                                {
                                                    List<IDataSourceNode> newList = new List<IDataSourceNode>();
                                                    newList.Add(node);
                                                    list.Add(fieldIDInt, newList);
                                                }
                                                // found it, stop processing keys loop
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // In delete mode the child rows are removed by _RecID, together with their
                        // path-index rows.
                        deleteSql.Append(GetDeleteFromSelect(ctype, selectForType.ToString()));
                    }
                }
                // Fetch mode attaches the collected children to the roots, recursively. Delete
                // mode sends the root and all child delete statements, in the order they were
                // appended, as a single batch.
                if (actionQueryDelete)
                    PopulateNodes(results, byParentField);
                else
                {
                    owner.RunSql(deleteSql.ToString());
                }

                // Paging applies only when both StartAtRow and LimitRows are set (not -1), and
                // only to the root list. Example: 10 roots with StartAtRow 3 and LimitRows 4 give
                // start 3 and limit 4, so items 3 to 6 are kept. StartAtRow 12 clamps to 10 and
                // the limit to 0, which leaves an empty list.
                if (results != null && transferConfig != null && transferConfig.StartAtRow != -1 && transferConfig.LimitRows != -1)
                {
                    // Both values are clamped so the RemoveRange counts below never go negative or
                    // past the end.
                    int startAtRow = Math.Min(transferConfig.StartAtRow, results.Count);
                    int limitRows = Math.Min(transferConfig.LimitRows, results.Count - startAtRow);

                    // The tail is removed first so the head range still starts at index 0 when it
                    // is removed next.
                    results.RemoveRange(startAtRow + limitRows, results.Count-(startAtRow + limitRows));
                    results.RemoveRange(0, startAtRow);
                }

                // Null in delete mode and when the root query returned nothing.
                return results;
            }

            /// <summary>
            /// Builds a select of every record of ctype that the path index places under path, with
            /// optional predicate, sort, TOP, aggregates and a join to the __PX table. It changes
            /// the state of sess: alias MT (and PI) for the tables, currentType, and the where
            /// builder. The caller should therefore pass a session that is not in use for another
            /// query.
            /// </summary>
            internal string GetSqlForDeepNoFilterQuery(SqlQuerySession sess, CPathExpression path, ComplexType ctype, FieldReference[] fields, bool getPathFieldsAlso, CPathPredicate predicate, List<System.Data.IDbDataParameter> sqlParams, QueryRequestDetails qrd)
            {
                bool aggregated = false;
                string selectStmt = "";


                // Forcing alias MT means that every later GetAlias call for this table (in
                // order-by and where generation) produces the same "MT" used in the from clause.
                sess.NewAlias(owner.GetTableName(ctype.Name), "MT");

                SortColumn[] sort = ctype.DefaultSort;
                string table = owner.GetTableName(ctype.Name);
                string sqlTop = null;
                // A preferred sort in the request replaces the type's default sort.
                if (qrd != null && qrd.PreferredSort != null)
                    sort = qrd.PreferredSort;

                // A null field list means every field of the type.
                if (fields == null)
                {
                    fields = ctype.GetFieldReferenceList().ToArray();
                }

                // Field names already placed in the select list, so a repeated field or a sort
                // column that is also a field is emitted once.
                Hashtable addedFields = new Hashtable();
                foreach (FieldReference field in fields)
                {
                    if (field.AggregateType != AggregateType.None)
                        aggregated = true;
                }

                // Once any field is aggregated, every plain field is changed to First so the outer
                // query stays valid without a group by. This changes the caller's FieldReference
                // objects.
                if (aggregated)
                {
                    foreach (FieldReference fref in fields)
                    {
                        if (fref.AggregateType == AggregateType.None)
                            fref.AggregateType = AggregateType.First;
                    }
                }

                // Only used for aggregated requests. Count becomes count(*), First becomes
                // first(col), and any other aggregate type is emitted as a bare column. Example:
                // Name (now First) and Total (Count) give " first([Name]) as [Name], count(*) as
                // [Total],", and the trailing comma is trimmed below.
                string selectAggString = "";
                if (aggregated)
                {
                    foreach (FieldReference field in fields)
                    {
                        if (!addedFields.Contains(field.FieldName))
                        {
                            string prefix = "";
                            string suffix = "";
                            if (field.AggregateType == AggregateType.Count)
                            { prefix = " count("; suffix = ")"; }
                            if (field.AggregateType == AggregateType.First)
                            { prefix = " first("; suffix = ")"; }
                            string sqlName = field.FieldName;
                            if (field.AggregateType == AggregateType.Count) sqlName = "*";
                            selectAggString += prefix + (sqlName != "*" ? "[" + EscapeIdentifier(sqlName) + "]" : sqlName) + suffix + " as [" + EscapeIdentifier(field.FieldName) + "],";
                        }
                    }
                }
                selectAggString = selectAggString.Trim(new char[] { ',' });

                // Plain select list. ExternalID fields are read from _RecID under the field's own
                // name. ID is qualified with MT so it is taken from the main table. Every other
                // field is a bracketed, escaped column aliased to itself.
                if (!aggregated)
                {
                    foreach (FieldReference field in fields)
                    {
                        if (!addedFields.Contains(field.FieldName))
                        {
                            string prefix = "";
                            string suffix = "";
                            addedFields[field.FieldName] = true;
                            if (ctype.FindField(field.FieldName) != null && ctype.FindField(field.FieldName).SpecialField == ElementField.SpecialFieldOptions.ExternalID)
                            {
                                selectStmt += "[_RecID] as " + field.FieldName + ", ";
                            }
                            else if (field.FieldName == "ID")
                            {
                                selectStmt += "MT.[" + field.FieldName + "] as [" + field.FieldName + "], ";
                            }
                            else
                                selectStmt += prefix + "[" + EscapeIdentifier(field.FieldName) + "]" + suffix + " as [" + EscapeIdentifier(field.FieldName) + "], ";
                        }
                    }

                    // add sort columns
                    if (sort != null && (!aggregated))
                    {
                        foreach (SaxdaAPI.SortColumn field in sort)
                        {
                            if (!addedFields.Contains(field.ColumnID))
                            {
                                addedFields[field.ColumnID] = true;
                                selectStmt += "[" + EscapeIdentifier(field.ColumnID) + "],";
                            }
                        }
                    }
                }
                // _RecID is always the last column. In the aggregated case it is the only column,
                // so the statement can serve as the IN (...) list of the outer query built at the
                // end.
                selectStmt += "_RecID";

                // order by
                System.Text.StringBuilder sOrder = new StringBuilder();

                // add __Size for path indicies if wanted
                if (getPathFieldsAlso)
                {
                    List<SortColumn> sorts = sort == null ? new List<SortColumn>() : new List<SortColumn>(sort);
                    sorts.Add(new SortColumn("Parent", true));
                    sort = sorts.ToArray();
                }
                StringBuilder outerApply = new StringBuilder();
                if (!aggregated)
                {
                    // GenerateOrderBySQL fills sOrder and may add _SK_n columns for enumeration
                    // sorts. They come from outer apply clauses when the adapter lacks scalar
                    // subqueries, otherwise from inline subqueries.
                    selectStmt = sess.GenerateOrderBySQL(ctype, selectStmt, sOrder, sort, true, false, owner.GetSupportedFeatures().SupportsScalarSubQueries?null:outerApply);
                }
                string pxJoin = "";
                if (getPathFieldsAlso)
                {
                    // Joins the type's path-index table as PI on NodeRecID. PI.Size is exposed as
                    // __Size, which ProcessDeepDescendentsQuery uses to know how many path items
                    // to rebuild.
                    string px = owner.GetTableName(ctype.Name) + "__PX";
                    sess.NewAlias(px, "PI");
                    pxJoin = "inner join " + px + " as PI on MT._RecID = PI.NodeRecID ";
                    if (!aggregated)
                        selectStmt += ", PI.*, PI.Size as [__Size]";
                }
                
                // Leading and trailing commas are trimmed before the outer apply text is placed
                // after the joins.
                string outerApplies = "";
                if (outerApply.Length > 0)
                    outerApplies = " " + outerApply.ToString().Trim(new char[] { ',' }) + " ";
                
                // AddWhere reads currentType to resolve predicate fields, so it must be set before
                // the call. The where text uses alias MT.
                sess.currentType = ctype;
                sess.AddWhere(null, null, predicate, "MT", null, sqlParams);

                // handle TOP
                if (qrd != null && qrd.RowsToReturn != -1)
                    sqlTop = owner.SqlTop(qrd.RowsToReturn + 1) + " ";
                else
                    sqlTop = "";

                // DEEP GET
                string strSql = "select " + sqlTop + selectStmt +
                        " from [" + owner.GetTableName(ctype.Name) +
                        "] as MT " +
                        pxJoin + outerApplies +
                        " where MT._RecID in (" +

                        owner.CreatePathIndexSelectSql(path, ctype, BaseSqlAdapter.PathIndexQuery.RecID, new List<string>(), null, true, null) +

                        ")  " + (sess.where.Length == 0 ? "" : " AND " + sess.where.ToString()) + " " + sOrder.ToString();

                // The aggregated case wraps the inner select, which returns only _RecID, so that
                // the aggregates run over the matching rows, e.g. "select count(*) as [Total] from
                // [T] as OT where OT._RecID in (select ... _RecID from [T] as MT ...)".
                if (aggregated)
                {
                    strSql = "select " + selectAggString + " from [" + table + "] as OT where OT._RecID in (" + strSql + ")";
                }

                return strSql;
            }
            /// <summary>
            /// Produces two statements: one deletes the records from the type's table and one
            /// deletes their rows from its __PX path-index table. Both use the same select, which
            /// must return a single column of _RecID values.
            /// </summary>
            private string GetDeleteFromSelect(string ctype, string select)
            {
                string withFrom = "delete from [" + owner.GetTableName(ctype) + "] where _RecID in (" + select.ToString() + "); \r\n";
                withFrom += "delete from [" + owner.GetTableName(ctype) + "__PX] where NodeRecID in (" + select.ToString() + ");";
                return withFrom;
            }
            /// <summary>
            /// Builds the minimal field list for a type: ID when idOrRecID is true, plus
            /// Parent_&lt;key&gt; for each link key recorded for the type when addParentFields is
            /// true. Example: type Line reached via "Order_Lines", with both flags true, gives [ID,
            /// Parent_Order_Lines], and GetSqlSelect then adds _RecID. With both flags false the
            /// list is empty.
            /// </summary>
            private SaxdaAPI.FieldReference[] CreateIDFieldRequest(string ctype, bool addParentFields, bool idOrRecID)
            {
                List<FieldReference> fields = new List<FieldReference>();
                if (idOrRecID) fields.Add(new FieldReference("ID"));
                Hashtable fkeys = null;
                if (ctypeParentList.ContainsKey(ctype))
                    fkeys = ctypeParentList[ctype];
                if (addParentFields && fkeys != null)
                {
                    foreach (string s in fkeys.Keys)
                    {
                        fields.Add(new FieldReference("Parent_" + s));
                    }
                }
                return fields.ToArray();
            }

            /// <summary>
            /// Recursively attaches children to each node of mainList. For every complex field it
            /// looks up the key "&lt;Type&gt;_&lt;Field&gt;", the same format CreatePaths stored as
            /// a link key, and then the node's own _RecID. Sequence fields receive the whole child
            /// list. Single fields receive only the first child. The children are then processed
            /// the same way.
            /// </summary>
            private void PopulateNodes(IDataSourceSequence mainList, Dictionary<string, Dictionary<int, List<IDataSourceNode>>> byParentField)
            {
                if (mainList != null)
                {
                    foreach (IDataSourceNode node in mainList)
                    {
                        // Every node must carry an integer _RecID. A missing one fails the cast.
                        int rid = (int)node.GetChildData("_RecID");
                        ComplexType ctype = node.Schema.FindElement(node.SchemaElementName);
                        foreach (Schema.ElementField fld in ctype.Fields.Values)
                        {
                            if (!fld.IsTypePrimitive)
                            {
                                string listName = ctype.Name + "_" + fld.Name;
                                Dictionary<int, List<IDataSourceNode>> list = null;
                                if (byParentField.TryGetValue(listName, out list))
                                {
                                    List<IDataSourceNode> childList=null;
                                    if (list.TryGetValue(rid, out childList))
                                    {
                                        // The child list is wrapped in a new XmlSequence whose
                                        // element name is the field's complex type, so the
                                        // recursive call can resolve the children's type.
                                        XmlSequence seq = new XmlSequence();
                                        seq.Schema = ctype.OwnerSchema;
                                        seq.SchemaElementName = fld.ComplexType;
                                        seq.AddRange(childList);
                                        if (fld.Sequence)
                                            node.InternalSet(fld.Name, seq);
                                        else
                                        {
                                            if (seq.Count > 0)
                                                node.InternalSet(fld.Name, seq[0]);
                                        }
                                        PopulateNodes(seq, byParentField);
                                    }
                                }
                            }                            
                        }
                    }

                }
            }

            /// <summary>
            /// Depth-first walk over the schema from ctype. It records each reached child path in
            /// pathList and the link key under which it was reached. The root call passes a null
            /// parentCType, so the root itself is not added. Recursion along a path stops once a
            /// repeating type has a depth limit that the path has passed.
            /// </summary>
            void CreatePaths(DupHashtable pathList, CPathExpression path, ComplexType ctype, SaxdaAPI.Synchronizer.TransferConfig transferConfig, string parentCType, string parentField, string ctypePath)
            {
                // ctypeLevelsDeep contains how many levels deep a cycle starts for each particular ctype.
                // it is the index of the deepest path item that contains this ctype
                if (ctypeLevelsDeep.ContainsKey(ctype.Name))
                {
                    // too deep, stop.
                    if (path.Path.Length > ctypeLevelsDeep[ctype.Name])
                        return;
                }
                else if (ctypePath.Contains("/" + ctype.Name + "/"))
                {
                    ctypeLevelsDeep.Add(ctype.Name, FindDeepestLevel(ctype));
                }

                // Filters are added to the path before it is stored, so the selects built later
                // carry them.
                AddPredicates(transferConfig, ctype, path);

                if (parentCType != null)
                {
                    // Because the same type can be reached by several routes, each route is stored
                    // as a separate path under its name.
                    pathList.Add(ctype.Name, path);
                    Hashtable fkeys = null;
                    if (ctypeParentList.ContainsKey(ctype.Name))
                        fkeys = ctypeParentList[ctype.Name];
                    else
                    {
                        fkeys = new Hashtable();
                        ctypeParentList.Add(ctype.Name, fkeys);
                    }
                    // The key "<ParentType>_<Field>" is the suffix of the child's Parent_ column
                    // and also the key PopulateNodes looks up.
                    fkeys[parentCType + "_" + parentField] = true;
                }

                foreach (ElementField field in ctype.Fields.Values)
                {
                    if (!field.IsTypePrimitive)
                    {
                        // branching, go to all ctypes
                        bool addComplex = false;
                        // LongList children are followed only when lists may be transferred
                        // without filters, or when a filter is configured for the child type. All
                        // other complex fields are always followed.
                        if (field.SpecialField == ElementField.SpecialFieldOptions.LongList)
                        {
                            // check if filtered, only add if so
                            if (transferConfig.TransferLongListsWithoutFilters)
                                addComplex = true;
                            else if (transferConfig.Filters.ContainsKey(field.ComplexType))
                                addComplex = true;
                        }
                        else addComplex = true;

                         if (addComplex)
                        {
                            // The path is cloned so that sibling branches do not share path items
                            // or predicates.
                            CPathExpression newpath = path.Clone();
                            ComplexType newctype = ctype.OwnerSchema.FindElement(field.ComplexType);
                            newpath.AddPath(field.Name);
                            CreatePaths(pathList, newpath, newctype, transferConfig, ctype.Name, field.Name, ctypePath + "/" + newctype.Name);
                        }
                    }
                }
            }

            /// <summary>
            /// Reads the largest Size value in the type's __PX table, which CreatePaths uses as the
            /// path-length limit for a repeating type. A null result gives 0, so every later visit
            /// to that type with a non-empty path stops.
            /// </summary>
            private int FindDeepestLevel(ComplexType ctype)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("select max(Size) as Sz from [");
                sb.Append(owner.GetTableName(ctype.Name));
                sb.Append("__PX]");

                object val = owner.RunSqlGet(sb.ToString())["SZ"];
                if (val == null) return 0;
                int v = (int)val;
                return v;
            }

            /// <summary>
            /// Appends the predicate configured for this type's filter to the last item of the
            /// path. Types without a filter, or a config without filters, leave the path unchanged.
            /// </summary>
            private void AddPredicates(SaxdaAPI.Synchronizer.TransferConfig transferConfig, ComplexType newctype, CPathExpression newpath)
            {
                if (transferConfig.Filters != null && transferConfig.Filters.ContainsKey(newctype.Name))
                {
                    SaxdaAPI.Synchronizer.Filter filter = transferConfig.Filters[newctype.Name];
                    newpath.GetLastPathItem().GetPredicate().AddPredicate(filter.Predicate);
                }
            }
        }

        private class StructuredSQLStatement
        {
            public string Select;
            public Dictionary<string, StructuredSQLStatement> Parameters = new Dictionary<string,StructuredSQLStatement>();
            public StructuredSQLStatement(string select, params object[] subqueries)
            {
                Select = select;
                int i = 1;
                foreach (object o in subqueries)
                {
                    if (o is string)
                        Parameters.Add("@" + i.ToString(), new StructuredSQLStatement((string)o));
                    if (o is StructuredSQLStatement)
                        Parameters.Add("@" + i.ToString(), (StructuredSQLStatement)o);
                    i++;
                }
            }
        }

        /// <summary>
        /// Tag-list state gathered by Source_NavigateRequest while the navigated path passes
        /// through tag-list fields. PrepareRealizeProcessTagOptions and AddWhereTagProcessing read
        /// it. PathStartPos and PathEndPos are the path lengths at the first and at the latest
        /// tag-list step.
        /// </summary>
        internal class TagConfig
        {
            public bool HasTagList = false;
            public int PathStartPos=-1;
            public int PathEndPos=-1;
            public int NonTagListFieldCount=0;
            public string AssociatedTagsFieldRefField;
            public string AssociatedTagsField;
            public string NonTagListFieldRef;
            public ComplexType NonTagListFieldType;
            public string NonTagListFieldPredValue;
            public bool AssociatedTagProcessing=false;
            public ComplexType AssociatedTagsType, TagDbCType;
            public bool IsSequence=false;
            public bool NeedsTagPathCollapse=false;
            public bool NeedsIntersect=false;

            public bool TagProcessing = true;
        }

        public QuerySourceImpl Source;
        public BaseSqlAdapter.Settings Config;
        /// <summary>
        /// The statement being built. "***" is the placeholder for the select list until
        /// PrepareRealize replaces it.
        /// </summary>
        private string sql = "";
        /// <summary>
        /// Where text shared between AddWhere, GenerateWhereClause and AddWhereTagProcessing. It is
        /// rebuilt on each AddWhere call.
        /// </summary>
        private StringBuilder where = new System.Text.StringBuilder();
        /// <summary>
        /// Table name mapped to its alias for this query. The NewAlias overloads fill it and
        /// GetAlias only reads it.
        /// </summary>
        private Hashtable tableAliases = new Hashtable();
        /// <summary>
        /// Set by the first navigate step, which writes the root select and switches currentType to
        /// the schema root.
        /// </summary>
        private bool doneRoot = false;
        private int tableIndex = 0;
        /// <summary>
        /// Type reached by the navigation so far. RunSql also uses it as the element name of the
        /// rows it returns.
        /// </summary>
        internal ComplexType currentType = null;
        private bool isOutputSequence = false;
        private BaseSqlAdapter owner;
        private int pathIndex = 0;
        /// <summary>
        /// Field of the latest navigate step. The realize step checks whether it is a sequence.
        /// </summary>
        ElementField currentField=null;
        /// <summary>
        /// Accumulates each navigated step with its predicate. The tag settings record positions in
        /// this path.
        /// </summary>
        internal CPathExpression PathSoFar=null;
        ComplexType old_currentType = null;
        string old_field = null;
        TagConfig tagOptions = null;
        const string GroupBySubKey = "^^^^GROUPBY^^^^";


        /// <summary>
        /// Wires every Source request to this session and registers the session itself as the
        /// Source's insert, update and delete action, so all work for this Source goes through the
        /// owner adapter.
        /// </summary>
        public SqlQuerySession(BaseSqlAdapter owner)
        {
            this.owner = owner;
            Source = new QuerySourceImpl();
            Source.Owner = owner;
            Source.NavigateRequest += new QuerySourceImpl.NavigateHandler(Source_NavigateRequest);
            Source.RealizeRequest += new QuerySourceImpl.RealizeHandler(Source_RealizeRequest);
            Source.GetDeepQueryProcessorRequest += new QuerySourceImpl.GetDeepQueryProcessorHandler(Source_GetDeepQueryProcessorRequest);

            Source.ResetRequest += new QuerySourceImpl.ResetHandler(Source_ResetRequest);
            Source.ResolveRecordNumberRequest += new QuerySourceImpl.ResolveRecordNumberHandler(Source_ResolveRecordNumberRequest);
            Source.SetCounterSeedRequest += new QuerySourceImpl.SetCounterSeedHandler(Source_SetCounterSeedRequest);
            
            Source.InsertAction = this;
            Source.UpdateAction = this;
            Source.DeleteAction = this;
            Config = owner.Config;
        }

        /// <summary>
        /// Reseeds the record counter of the type's table to nextRecNum, using SQL generated by the
        /// adapter. The returned null carries no message.
        /// </summary>
        private string Source_SetCounterSeedRequest(QuerySource source, string ctype, int nextRecNum)
        {
            string tableName = owner.GetTableName(ctype);
            string sql = owner.GetReseedSql(tableName, nextRecNum);
            owner.RunSql(sql);
            return null;
        }

        private string Source_ResolveRecordNumberRequest(QuerySource source, string ctype, int recNum)
        {
            return owner.ResolveRecordNumber(source, ctype, recNum);
        }

        /// <summary>
        /// Deep transfers are offered only when the adapter reports support for them. Otherwise the
        /// Source gets null.
        /// </summary>
        private IDeepQueryProvider Source_GetDeepQueryProcessorRequest(QuerySource source)
        {
            if (owner.GetSupportedFeatures().SupportsDeepQuery)
                return this;
            return null;
        }

        internal string CurrentSql { get { return sql; } }

        /// <summary>
        /// Only looks up an alias set earlier. An unknown table gives null, and no alias is
        /// created.
        /// </summary>
        public string GetAlias(string table)
        {
            // check if an alias is being forced
            string alias = (string)tableAliases[table];
            if (alias != null)
                return alias;
            else return null;
        }
        /// <summary>
        /// Forces a fixed alias for a table, replacing any earlier one. DeepQueryProcessor uses it
        /// for "MT" and "PI".
        /// </summary>
        private string NewAlias(string table, string id)
        {
            tableAliases[table] = id;
            return id;
        }
        /// <summary>
        /// Reuses an existing alias, otherwise builds one from the first three characters of the
        /// table name (fewer if the name is shorter) plus a running counter. Example: "Customers"
        /// and then "Or" give "Cus1" and "Or2".
        /// </summary>
        private string NewAlias(string table)
        {
            // check if an alias is being forced
            if (tableAliases.Contains(table))
            {
                return tableAliases[table].ToString();
            }

            tableIndex++;
            int cnt = 3;
            if (table.Length < cnt)
                cnt = table.Length;
            string retval = table.Substring(0, cnt) + tableIndex;
            tableAliases[table] = retval;
            return retval;
        }

        /// <summary>
        /// Doubles every "]" so that a bracket inside a name stays part of the [..] identifier,
        /// e.g. "a]b" becomes "a]]b". Null passes through.
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            return name == null ? null : name.Replace("]", "]]");
        }

        /// <summary>
        /// Maps a path comparator to SQL. Only the unquoted value NULL, which the foreign-link
        /// branch produces, turns = or == into IS and != or &lt;&gt; into IS NOT, and any other
        /// operator throws. LIKE and NOTLIKE, in any case, rewrite the wildcards in val, so "A*b?"
        /// becomes "A%b_". Other operators are returned unchanged.
        /// </summary>
        internal static string SqlGetComparator(string celComp, ref string val)
        {
            if (val == "NULL")
            {
                if (celComp == "=" || celComp == "==") return " IS ";
                if (celComp == "!=" || celComp == "<>") return " IS NOT ";
                throw new ApplicationException("Invalid operator on NULL value");
            }
            if (celComp.ToUpper().Trim() == "LIKE")
            {
                if (val != null)
                    val = val.Replace("*", "%").Replace("?", "_");
                return " LIKE ";
            }
            if (celComp.ToUpper().Trim() == "NOTLIKE")
            {
                if (val != null)
                    val = val.Replace("*", "%").Replace("?", "_");
                return " NOT LIKE ";
            }
            return celComp;
        }
        /// <summary>
        /// Converts the value to the field's type and renders it as a SQL literal. Booleans become
        /// 1 or 0. Strings and DateTimes are put in single quotes with inner quotes doubled, and
        /// all values are formatted with the invariant culture. Example: "O'Brien" gives 'O''Brien'
        /// and 3.5 gives 3.5.
        /// </summary>
        internal static string GetSqlValue(Type type, object val)
        {
            if (val is CPathLiteralConstant)
                val = ((CPathLiteralConstant)val).Lit;

            object o = System.Convert.ChangeType(val, type);
            if (o is bool)
            {
                if ((bool)o)
                    return "1"; else return "0";
            }
            string qt = "";
            if (o is string || o is DateTime) 
                qt = "'";
            string fmt = "{0}"; // format
            return qt + System.String.Format(CultureInfo.InvariantCulture, fmt, o).Replace("'", "''") + qt;


        }

        /// <summary>
        /// Clears where first, because GenerateWhereClause may append the tag filter into it. Then
        /// the predicate clause and the tag filter are joined with AND into where. currentType must
        /// already be set, since fields are resolved against it.
        /// </summary>
        internal void AddWhere(CPathExpression origPath, CPathExpression currPath, CPathPredicate predicate, string tableAlias, QueryRequestDetails req, List<IDbDataParameter> sqlParams)
        {
            StringBuilder whereClause;
            where = new StringBuilder(); // GenerateWhereClause appends the tag-list filter here
            GenerateWhereClause(currentType, origPath, currPath, predicate, tableAlias, req, sqlParams, out whereClause, false);
            if (whereClause.Length > 0 && where.Length > 0)
                whereClause.Append(" AND ");
            where = whereClause.Append(where);
        }

        /// <summary>
        /// Items are grouped by a key: items with the same key are ORed inside parentheses and the
        /// groups are ANDed. Example: Status=A, Status=B and Total&gt;5 give "(Status='A' OR
        /// Status='B') AND (Total&gt;5)". Groups come from a Hashtable, so their order in the text
        /// is not fixed. The tag intersect filter, if needed, is appended to where rather than to
        /// whereClause.
        /// </summary>
        private void GenerateWhereClause(ComplexType whereType, CPathExpression origPath, CPathExpression currPath, CPathPredicate predicate, string tableAlias, QueryRequestDetails req, List<IDbDataParameter> sqlParams, out StringBuilder whereClause, bool allowID)
        {
            whereClause = new StringBuilder();
            Hashtable whereKeys = new Hashtable();
            if (predicate != null && predicate.Items!= null)
            {
                foreach (CPathPredicateItem item in predicate.Items)
                {
                    // An "ID =" test is left out unless allowID is set. GetBackLinks sets it so
                    // its record-id filter is applied.
                    if (allowID || (item.LHS != "ID" || item.Comparator != "="))
                    {
                        ArrayList list = new ArrayList();
                        // Default key is field plus comparator, so two "=" tests on one field OR
                        // together while "=" and ">" AND together.
                        string key = item.LHS + item.Comparator;
                        if (item.SubRef != null)
                            key = item.LHS + "/" + item.SubRef.LHS;
                        // In "Field:Group" the part after the colon is the grouping key, so
                        // "Name:g" and "City:g" are ORed with each other.
                        if (item.LHS.Contains(":"))
                        {
                            string[] path = item.LHS.Split(new char[] { ':' });
                            key = path[1];
                        }
                        // A random suffix gives each != test its own group, so multiple exclusions
                        // are ANDed rather than ORed.
                        if (item.Comparator == "!=")
                            key += System.Guid.NewGuid();
                        if (whereKeys.Contains(key))
                        {
                            list = (ArrayList)whereKeys[key];
                        }
                        else
                        {
                            whereKeys[key] = list;
                        }
                        list.Add(item);
                    }
                }

                if (whereKeys.Values != null)
                {
                    foreach (ArrayList withSameKey in whereKeys.Values)
                    {
                        if (whereClause.Length > 0)
                            whereClause.Append(" AND ");
                        string innerClause = "";
                        bool modifyToSubQuery = false;
                        if (withSameKey != null)
                        {
                            foreach (CPathPredicateItem item in withSameKey)
                            {
                                modifyToSubQuery = false;
                                bool handledNull = false;

                                if (innerClause != "")
                                {
                                    innerClause += " OR ";
                                }
                                // Remembers where this item's text starts, so the child-table
                                // prefix for a SubRef test can be inserted in front of it once the
                                // item is complete.
                                int itemStart = innerClause.Length; // where this item's test begins
                                string fieldLHS = item.LHS;
                                if (item.LHS.Contains(":"))
                                {
                                    string[] path = item.LHS.Split(new char[] { ':' });
                                    fieldLHS = path[0];
                                }
                                ElementField field = whereType.FindField(fieldLHS);
                                // _RecID is not a schema field, so an int field is created for it
                                // to let value formatting proceed.
                                if (fieldLHS == "_RecID") field = new ElementField { PrimitiveDataType = typeof(int) };
                                if (field == null)
                                {
                                    owner.host.DebugTrace("GenerateWhereClause", "Bad where clause for " + predicate.ToString() + " in " + whereType.Name);
                                    throw new ApplicationException(String.Format("The field {0} of the where clause cannot be resolved", fieldLHS));

                                }
                                // A test on a child's field (Orders/Item) takes that field's type.
                                Type fieldType = item.SubRef == null ? field.PrimitiveDataType : whereType.OwnerSchema.FindElement(field.ComplexType).FindField(item.SubRef.LHS).PrimitiveDataType;
                                string fieldName = fieldLHS;
                                // ExternalID fields are stored in the table's _RecID column.
                                if (field.SpecialField == ElementField.SpecialFieldOptions.ExternalID)
                                    fieldName = "_RecID";
                                string rhsVal = null;
                                bool foreignLinkResolved = false;

                                // A foreign-link field is compared through its <field>__RecID
                                // column with a select that the adapter builds from the text
                                // value. LIKE skips this and compares the plain column. A value of
                                // null or NULL becomes an IS / IS NOT NULL test.
                                if (!string.IsNullOrEmpty(field.ForeignLink))
                                {
                                    if (item.RHS is string || item.RHS is ICeliumPathWrapper || item.RHS is CPathLiteralConstant || item.RHS is CPathExpression)
                                    {
                                        if (item.Comparator != "LIKE")
                                        {
                                            foreignLinkResolved = true;
                                            fieldName += "__RecID";
                                            string foreignField = null;

                                            if (item.RHS is CPathLiteralConstant)
                                                foreignField = ((CPathLiteralConstant)item.RHS).Lit;
                                            else foreignField = item.RHS.ToString();
                                            // Without scalar subquery support the comparison is
                                            // written as IN (...) instead of the item's
                                            // comparator.
                                            if (!owner.GetSupportedFeatures().SupportsScalarSubQueries)
                                                modifyToSubQuery = true;
                                            if (foreignField == "null" || foreignField == "NULL")
                                            {
                                                modifyToSubQuery = false;
                                                rhsVal = "NULL";
                                            }
                                            else
                                            {

                                                foreignField = foreignField.Replace("\\\"", "\"");

                                                foreignField = foreignField.Replace("\\\"", "\"");
                                                rhsVal = "(" + owner.GenerateForeignLinkSelect(field, Schema.MakeForeignLinkField("", foreignField), req) + ")";
                                                // An empty generated select is replaced by a
                                                // constant select so the statement still has a valid
                                                // subquery.
                                                if (rhsVal == "()")
                                                    rhsVal = "( select -123456 )";
                                            }
                                        }
                                    }
                                }
                                if (!foreignLinkResolved)
                                {
                                    // A MetaphoneKey test becomes a prefix LIKE, e.g. "SMT" gives
                                    // LIKE 'SMT%'. An empty value gives NOT LIKE '%'. This
                                    // rewrites the predicate item itself.
                                    if (field.SpecialField == ElementField.SpecialFieldOptions.MetaphoneKey)
                                    {
                                        item.Comparator = " LIKE ";
                                        if (string.IsNullOrEmpty((string)item.RHS))
                                            item.Comparator = " NOT LIKE ";
                                        item.RHS = string.IsNullOrEmpty((string)item.RHS) ? "%" : item.RHS.ToString() + "%";
                                        rhsVal = GetSqlValue(fieldType, item.RHS);
                                    }
                                    else
                                    {
                                        rhsVal = GetSqlValue(fieldType, item.RHS);
                                    }
                                }

                                bool orNull = false;
                                bool orNotNull = false;
                                string lhsVal = null;
                                string subRef = "";
                                // A test on a child's field is wrapped in an IN subquery on the
                                // child table, correlated by Parent_<Type>_<Field> = the row's
                                // _RecID. For example, Orders/Item = 'x' gives "[T].[_RecID] IN
                                // (SELECT Parent_Cust_Orders FROM [Orders] WHERE
                                // Parent_Cust_Orders = [T].[_RecID] AND [Item] = 'x') ".
                                if (item.SubRef != null)
                                {
                                    subRef = " [" + tableAlias + "].[_RecID] IN (SELECT Parent_" + whereType + "_" + fieldLHS + " FROM [" + owner.GetTableName(field.ComplexType) + "] WHERE Parent_" + whereType + "_" + fieldLHS + " = [" + tableAlias + "].[_RecID] AND ";
                                    lhsVal = "[" + EscapeIdentifier(item.SubRef.LHS) + "] ";
                                }
                                else
                                    lhsVal = " [" + tableAlias + "].[" + fieldName + "]";
                                // For an enumeration field, testing against its default value also
                                // matches rows where the column is NULL, and != the default also
                                // requires the column to be non-NULL. The opening parenthesis is
                                // closed after the extra test.
                                if (field.Restrictions != null && field.Restrictions.Enumeration != null && field.Restrictions.Enumeration.Length != 0 && rhsVal == GetSqlValue(fieldType, field.DefaultValue))
                                {
                                    if (item.Comparator == "!=")
                                        orNotNull = true;
                                    else orNull = true;
                                    lhsVal = "(" + lhsVal;
                                }

                                // A string test against '' also matches NULL, e.g. "(
                                // [T].[Name]=''OR  [T].[Name] IS NULL)".
                                if (fieldType == typeof(string))
                                {
                                    if (rhsVal == "''" || rhsVal == null)
                                    {
                                        if (item.Comparator == "!=")
                                            orNotNull = true;
                                        else orNull = true;
                                        lhsVal = "(" + lhsVal;
                                    }
                                }
                                // A Boolean test against 0 also matches NULL, so rows never set
                                // count as false.
                                if (fieldType == typeof(Boolean))
                                {
                                    if (rhsVal == "0")
                                    {
                                        if (item.Comparator == "!=")
                                            orNotNull = true;
                                        else orNull = true;
                                        lhsVal = "(" + lhsVal;
                                    }
                                }
                                // The quoted date literal is parsed back, and a test against
                                // Utility.NullDate also matches NULL columns.
                                if (fieldType == typeof(DateTime))
                                {
                                    if (rhsVal != null)
                                    {
                                        DateTime rhsDate = DateTime.Parse(rhsVal.ToString().Trim(new char[] { '\'' }), CultureInfo.InvariantCulture);
                                        if (rhsDate.Equals(Radeo.Utilities.Utility.NullDate))
                                        {
                                            if (item.Comparator == "!=")
                                                orNotNull = true;
                                            else orNull = true;
                                            lhsVal = "(" + lhsVal;
                                        }
                                    }
                                }

                                // Subquery foreign links use IN. Everything else uses the
                                // comparator from SqlGetComparator, which may also rewrite
                                // wildcards or NULL in rhsVal.
                                innerClause += lhsVal + (modifyToSubQuery ? " in " : SqlGetComparator(item.Comparator, ref rhsVal)) + rhsVal;
                                // Substring(1) drops the "(" that was added to lhsVal, so the
                                // column name can be repeated inside the parentheses.
                                if (orNull)
                                    innerClause += "OR " + lhsVal.Substring(1) + " IS NULL)";
                                if (orNotNull)
                                    innerClause += "AND " + lhsVal.Substring(1) + " IS NOT NULL)";
                                if (item.SubRef != null)
                                    innerClause += ") ";
                                // The child-table prefix is inserted at this item's start, so "A
                                // OR B" becomes "A OR prefix B ) " and B's subquery stays
                                // self-contained.
                                innerClause = innerClause.Insert(itemStart, subRef);

                            }
                        }
                        whereClause.Append("(" + innerClause + ")");
                    }
                }
            }
            // The tag intersect filter is needed only when the path passed several tag-list steps
            // and tag processing is still on.
            if (tagOptions != null && tagOptions.NeedsIntersect && tagOptions.TagProcessing)
            {
                AddWhereTagProcessing(origPath, currPath, tableAlias, sqlParams);
            }
        }

        /// <summary>
        /// Appends to where an "X in (...)" filter whose subqueries, one per tag step from
        /// PathStartPos to PathEndPos - 1, each select the records linked to that step's tag ID,
        /// joined by INTERSECT so that only records carrying every tag remain. Example:
        /// PathStartPos 1 and PathEndPos 3 run i = 0 and 1, giving two selects with one intersect.
        /// </summary>
        internal void AddWhereTagProcessing(CPathExpression origPath, CPathExpression currPath, string tableAlias, List<IDbDataParameter> sqlParams)
        {
            string tableToUse = null;
            // With no drilldown out of the tag database the tag table's own _RecID is filtered.
            // Otherwise the current table's <Ref>__RecID column is filtered.
            if (tagOptions.NonTagListFieldCount == 0)
            {
                // need to use a different table, the tag database
                tableToUse = string.Format("[{0}]", GetAlias(owner.GetTableName(tagOptions.TagDbCType.Name)));
            }
            else
            {
                tableToUse = "[" + tableAlias + "]";
            }
            if (where.Length > 0)
                where.Append(" AND ");
            if (tagOptions.NonTagListFieldCount>0)
            {
                where.Append(string.Format("{0}.{1}_{2} in (", tableToUse, tagOptions.NonTagListFieldRef, "_RecID"));
            }
            else
            {
                where.Append(string.Format("{0}.{1} in (", tableToUse, "_RecID"));
            }
            StringBuilder sb = new StringBuilder();
            // The current path is cloned because its start item's predicate is replaced for every
            // tag step.
            CPathExpression newPath = currPath.Clone();
            ComplexType ctype = null;
            if (tagOptions.NonTagListFieldCount==0)
            {
                // we're modifying the path statement to drill down to tag db
                newPath.AddPath(tagOptions.AssociatedTagsField);
                ctype = tagOptions.TagDbCType;
            }
            else
            {
                ctype = currentType;
            }
            // Each pass replaces the start item's predicates with the ID from the matching step of
            // the original, uncollapsed path, so each subquery targets exactly one tag.
            for (int i = tagOptions.PathStartPos - 1; i < tagOptions.PathEndPos - 1; i++)
            {
                // for each in the tag rule path
                CPathItem item = origPath.Path[i];
                newPath.Path[tagOptions.PathStartPos-1].ClearPredicates();
                newPath.Path[tagOptions.PathStartPos-1].GetPredicate().AddPredicate("ID", item.GetPredicate().GetValue("ID"));
                string sql = null;

                if (tagOptions.NonTagListFieldCount == 0)
                {
                     string alias = NewAlias(owner.GetTableName(tagOptions.AssociatedTagsType.Name));
                     // Selects the tag-reference column (<Ref>__RecID) from the associated-tags
                     // table for the rows returned by the adapter's select for the rewritten path.
                     sql = string.Format("select [{0}_{1}] from [{2}] AS [{3}] where [{1}] in ({4})", tagOptions.AssociatedTagsFieldRefField, "_RecID", owner.GetTableName(tagOptions.AssociatedTagsType.Name), alias, owner.GetSelect(null, ctype, newPath, true));
                }
                else
                {
                    string alias = NewAlias(owner.GetTableName(tagOptions.NonTagListFieldType.Name));
                    sql = string.Format("select [{0}_{1}] from [{2}] AS [{3}] where [{1}] in ({4})", tagOptions.NonTagListFieldRef, "_RecID", owner.GetTableName(tagOptions.NonTagListFieldType.Name), alias, owner.GetSelect(null, ctype, newPath, true));
                }
                sb.Append(sql);
                // INTERSECT goes only between subqueries, never after the last one.
                if (i + 1 < tagOptions.PathEndPos - 1)
                    sb.Append(" intersect ");
            }
            where.Append(sb.ToString() + ")");
            // When PrepareRealizeProcessTagOptions removed an ID predicate from the drilldown
            // item, it is applied here as a parameter on that table's ID.
            if (tagOptions != null && tagOptions.TagProcessing && tagOptions.NonTagListFieldPredValue != null)
            {
                string alias = GetAlias(owner.GetTableName(tagOptions.NonTagListFieldType.Name));
                where.Append(string.Format(" and [{0}].ID = {1}", alias, owner.AddParam(sqlParams, tagOptions.NonTagListFieldPredValue)));
            }
        }
        /// <summary>
        /// Looks up the user-facing name for a field through the table translation settings. A
        /// table or field without a translation keeps its name.
        /// </summary>
        private string TranslateToUserName(string table, string childName)
        {
            // this for back compatibility only. now this happens on local client in SaxdaAPI because it can do allcatalogs

            BaseSqlAdapter.TranslationSettings.TableTranslation tt = (BaseSqlAdapter.TranslationSettings.TableTranslation)owner.TranslationConfig.TableTranslations[table];
            if (tt == null) return childName;
            BaseSqlAdapter.TranslationSettings.TableTranslation.FieldTranslation ft = (BaseSqlAdapter.TranslationSettings.TableTranslation.FieldTranslation)tt.FieldTranslations[childName];
            if (ft == null) return childName;
            return ft.NewField;
        }

        /// <summary>
        /// Runs once per navigated path step. It extends PathSoFar, writes the root select on the
        /// first step, resolves the step's field against currentType, moves currentType to the
        /// field's complex type and gives that table an alias. Tag-list steps update tagOptions.
        /// Any failure is rethrown unchanged.
        /// </summary>
        private void Source_NavigateRequest(QuerySource source, string childname, CPathPredicate predicate, QueryRequestDetails req)
        {
            try
            {
                if (PathSoFar == null) PathSoFar = new CPathExpression();
                PathSoFar.AddPath(childname);
                PathSoFar.Path[PathSoFar.Path.Length - 1].Predicate = predicate;
                string userchildname = childname;
                // Before the first step currentType can be null, and the schema root stands in as
                // the current type.
                string currentTypeName = owner.Config.GetDatabaseSchema(owner.host).Root.Name;
                if (currentType != null)
                    currentTypeName = currentType.Name;

                // The step name is translated back to its SQL column name before the field is
                // looked up.
                string sqlName = TranslateToSqlName(new FieldReference(currentTypeName, childname), currentTypeName, childname);
                childname = sqlName;
                if (!doneRoot)
                {
                    // join root table
                    doneRoot = true;
                    string sqlTblAlias = NewAlias(owner.GetTableName(currentTypeName));
                    // The root statement uses the "***" placeholder for the select list and
                    // carries any lock hints.
                    sql = "select *** from [" + owner.GetTableName(currentTypeName) + "] " + sqlTblAlias + GetLocks(req, currentType) + " ";

                    // set to root type
                    currentType = owner.Config.GetDatabaseSchema(owner.host).Root;
                }

                ElementField field = currentType == null ? null : currentType.FindField(childname);
                currentField = field; // to be used by realize for Sequence type
                
                if (field == null)
                {
                    throw new ApplicationException(String.Format("The child {0} could not be resolved in {1}", childname, currentType.Name));
                }
                // Only complex fields can be navigated into. A primitive field throws.
                if (field.IsTypePrimitive)
                {
                    // data item
                    throw new NotImplementedException("Resolved to primitive type which is not supported");
                }
                ComplexType parentType = currentType;
                string parTName = currentType.Name + "." + sqlName;

                string origType = currentType.Name;
                currentType = currentType.OwnerSchema.FindElement(field.ComplexType);
                if (currentType == null)
                {
                    throw new ApplicationException(String.Format("Unable to resolve type {0} of {1}", field.ComplexType, origType));
                }

                // The alias is created here so that later GetAlias calls in PrepareRealize and
                // ProcessFieldList can qualify columns of this table.
                string sqlTblName = NewAlias(owner.GetTableName(currentType.Name));


                // The first tag-list step creates the tag settings: start position, tag database
                // type, associated-tags field and type, and that type's TagReference field. A
                // configuration without such a field throws. A later tag-list step marks the path
                // for collapsing. Every tag step moves PathEndPos forward, and a start different
                // from the end means an intersect is needed.
                if (field.IsTagList || (tagOptions!=null && field.ComplexType == tagOptions.TagDbCType.Name))
                {
                    if (tagOptions == null)
                    {
                        tagOptions = new TagConfig();

                        tagOptions.HasTagList = true;
                        tagOptions.PathStartPos = PathSoFar.Path.Length;
                        tagOptions.TagDbCType = currentType;
                        tagOptions.AssociatedTagsField = field.AssociatedTagsField;
                        tagOptions.AssociatedTagsType = currentType.OwnerSchema.FindElement(currentType.FindField(field.AssociatedTagsField).ComplexType);
                        // The associated-tags type is enumerated directly as its fields, and the
                        // first TagReference field is taken.
                        foreach (ElementField f2 in tagOptions.AssociatedTagsType)
                        {
                            if (f2.SpecialField == ElementField.SpecialFieldOptions.TagReference)
                            {
                                tagOptions.AssociatedTagsFieldRefField = f2.Name;
                                break;
                            }
                        }
                        if (tagOptions.AssociatedTagsFieldRefField == null)
                            throw new ApplicationException("Invalid tag database configuration. The associated tag drilldown must have a tag reference field.");
                        // tag processing can stop once included in tag rule path
                        tagOptions.AssociatedTagProcessing = false;
                    }
                    else
                    {
                        tagOptions.NeedsTagPathCollapse = true;
                    }
                    tagOptions.PathEndPos = PathSoFar.Path.Length;

                    if (tagOptions.PathStartPos != tagOptions.PathEndPos)
                        tagOptions.NeedsIntersect = true;
                    // A tag step without predicate items is treated as selecting a sequence.
                    if (predicate == null || predicate.Items == null || predicate.Items.Length == 0)
                    {
                        tagOptions.IsSequence = true;
                    }
                    else tagOptions.IsSequence = false;
                }
                else if (tagOptions != null )
                {
                    if (childname == tagOptions.AssociatedTagsField)
                        tagOptions.TagProcessing = false;
                    if (tagOptions.PathStartPos != tagOptions.PathEndPos)
                        tagOptions.NeedsIntersect = true;
                    if (predicate == null || predicate.Items == null || predicate.Items.Length == 0)
                    {
                        tagOptions.IsSequence = true;
                    }
                    else tagOptions.IsSequence = false;
                    tagOptions.NonTagListFieldCount++;
                    // entering non-tag structures, need further processing on associated tag field
                    tagOptions.AssociatedTagProcessing = true;
                    if (tagOptions.NonTagListFieldCount > 1)
                        throw new ApplicationException("Invalid query path. Drilldowns from tag database root currently cannot exceed one");
                    foreach (ElementField f2 in currentType.Fields.Values)
                    {
                        if (f2.SpecialField == ElementField.SpecialFieldOptions.TagReference)
                        {
                            tagOptions.NonTagListFieldRef = f2.Name;
                            tagOptions.NonTagListFieldType = currentType;
                            break;
                        }
                    }
                    if (tagOptions.NonTagListFieldRef == null)
                        throw new ApplicationException("Invalid query path. The drilldown from the tag database must have a foreign link field with a special type of 'TagReference'");
                }
                old_currentType = currentType;
                old_field = childname;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// When the global ReadLocks flag is off, every table gets nolock. Otherwise no request
        /// means no hint, and a per-type hint replaces the request's default hint. Example: default
        /// RowLock with Serializable set for ctype gives " with (serializable) ".
        /// </summary>
        internal string GetLocks(QueryRequestDetails req, ComplexType ctype)
        {
            if (!Radeo.Utilities.Utility.ActionSender.ReadLocks)
                return " with (nolock) ";
            string prefix = req == null ? "" :  " with (" + LockHintName(req.DefaultLock) + ") ";
            if (req == null)
                return prefix;
            if (req.LockHintsByType == null)
                return prefix;
            if (!req.LockHintsByType.ContainsKey(ctype))
                return prefix;

            QueryRequestDetails.LockHint hint = req.LockHintsByType[ctype];
            string ret = " with (";
            string hintName = LockHintName(hint);
            ret += hintName + ") ";
            return ret;
        }
        /// <summary>
        /// Maps a lock hint to its SQL Server table-hint text. A value not listed yields null.
        /// </summary>
        private static string LockHintName(QueryRequestDetails.LockHint hint)
        {
            string hintName = null;
            switch (hint)
            {
                case QueryRequestDetails.LockHint.RowLockExclusive:
                    hintName = "rowlock,xlock";
                    break;
                case QueryRequestDetails.LockHint.FastFirstRow:
                    hintName = "fastfirstrow";
                    break;
                case QueryRequestDetails.LockHint.NoLock:
                    hintName = "nolock";
                    break;
                case QueryRequestDetails.LockHint.PageLock:
                    hintName = "paglock";
                    break;
                case QueryRequestDetails.LockHint.ReadCommitted:
                    hintName = "readcommitted";
                    break;
                case QueryRequestDetails.LockHint.ReadUnCommitted:
                    hintName = "readuncommitted";
                    break;
                case QueryRequestDetails.LockHint.RowLock:
                    hintName = "rowlock";
                    break;
                case QueryRequestDetails.LockHint.Serializable:
                    hintName = "serializable";
                    break;
                case QueryRequestDetails.LockHint.TableLock:
                    hintName = "tablock";
                    break;

            }            
            return hintName;
        }
        /// <summary>
        /// Runs the statement on a new connection within the current transaction and turns each row
        /// into an XmlInfoSet of currentType. The first skipRows rows are skipped: with 2, rows one
        /// and two are dropped and row three is kept. Columns pass through IncludeField. Count
        /// subqueries, if given, run once per row afterwards. Failures are rethrown wrapped with
        /// the adapter's connection description, and the connection is closed in every case.
        /// </summary>
        private IDataSource RunSql(string sql, bool isSequence, int skipRows, List<IDbDataParameter> sqlParams, Hashtable subqueries)
        {
            DateTime dtStart = DateTime.Now;


            IDbConnection conn=null;
            XmlSequence results = new XmlSequence();
            try
            {
                results.Schema = owner.Config.GetDatabaseSchema(owner.host);
                results.SchemaElementName = currentType.Name;

                conn = null;
                conn = owner.NewConnection();
                // Without a connection the empty, typed sequence is returned and no SQL runs.
                if (conn == null)
                    return results;
                using (IDbCommand cmd = owner.CreateCommand(sql, conn, owner.GetCurrentTxn()))
                {
                    // CommandTimeout is in seconds, so each command gets two minutes where the
                    // adapter supports timeouts.
                    if (owner.GetSupportedFeatures().SupportsTimeout)
                        cmd.CommandTimeout = 120;
                    if (sqlParams != null)
                    {
                        foreach (IDbDataParameter dp in sqlParams)
                            cmd.Parameters.Add(dp);
                    }

                    owner.LogCommand(cmd);
                    DbDataReader rdr=null;
                    int numRows = 0;
                    try
                    {
                        rdr = (DbDataReader)cmd.ExecuteReader();
                    }
                    catch (System.Data.SqlClient.SqlException)
                    {
                        throw;
                    }
                    while (rdr.Read())
                    {
                        skipRows--;
                        if (skipRows < 0)
                        {
                            XmlInfoSet xml = new XmlInfoSet(owner.Config.GetDatabaseSchema(owner.host), currentType.Name, 0);
                            Hashtable hashVals = new Hashtable();
                            for (int i = 0; i < rdr.FieldCount; i++)
                            {
                                object val = rdr.GetValue(i);
                                string name = rdr.GetName(i);
                                bool preserveRecIDs = false;
                                // With deferred subqueries pending, record ids are kept in the
                                // rows so the subqueries below can be run for each row.
                                if (subqueries != null) preserveRecIDs = true;
                                if (IncludeField(val, name, preserveRecIDs))
                                    hashVals[name] = val;
                            }
                            xml.SetBulk(hashVals);
                            results.Add(xml);
                        }
                    }
      
                    rdr.Close();
                }


                // The adapter fills in its reference numbers on all rows before the result is
                // returned.
                owner.FillInReferenceNumbers(results);
            }
            catch (Exception e)
            {
                throw new ApplicationException(string.Format("Unable to retrieve data from the SQL database. {0}\r\n\r\n{1}", e.Message, owner.GetConnectionStringSafe()), e);
            }
            finally
            {
                // close the temp. conn
                if (conn != null)
                    owner.CloseConn(conn);
            }

            // Each deferred count query has "***" replaced by the row's _RecID and is run. Its
            // Column1 value is stored as an int under the subquery's key, in place of the "0"
            // placeholder selected in the main query.
            if (subqueries != null && subqueries.Count > 0)
            {
                foreach (IDataSourceNode node in results)
                {
                    foreach ( DictionaryEntry subquery in subqueries )
                    {
                        string subq = (string)subquery.Value;
                        object recid = node.GetChildData("_RecID");
                        string sRecID = recid == null ? null : recid.ToString();
                        if (recid != null)
                        {
                            IDataSourceNode preResult = RunSql(subq.Replace("***", sRecID.ToString()), false, 0, new List<IDbDataParameter>(), null) as IDataSourceNode;
                            if (preResult != null)
                                node.InternalSet(((string)subquery.Key), int.Parse(preResult.GetChildData("Column1").ToString()));
                        }
                    }
                }
            }

            // A sequence comes back when there are several rows or a sequence was asked for.
            // Exactly one row comes back as the node itself. Zero rows give the empty sequence.
            if (results.Count > 1 | isSequence)
                return results;
            else if (results.Count == 1)
                return results[0] as IDataSource;
            return results;

        }

        /// <summary>
        /// Decides whether a column becomes a node field. DBNull, array values, "__BLOB" columns,
        /// "UNQ_Parent_" columns and "_SK_" sort-key columns are dropped. Unless leaveRecIDs is
        /// set, _RecID, Parent_* and *__RecID columns are also dropped. _RecID itself is always
        /// kept in the end. Example: "Parent_Order_Lines" is dropped normally and kept with
        /// leaveRecIDs, while "_SK_1" is always dropped.
        /// </summary>
        internal static bool IncludeField(object val, string name, bool leaveRecIDs)
        {
            bool include = true;
            if (val == DBNull.Value) include = false;
            else if (val != null && val.GetType().IsArray) include = false;
            else if (name.EndsWith("__BLOB")) include = false; //must be some kind of field that has a blob entry in the database, skip unless it is called
            else if (name.StartsWith("UNQ_Parent_") || name.StartsWith("_SK_"))
                include = false;

            if (include && !leaveRecIDs)
            {
                if (name == "_RecID" || name.StartsWith("Parent_") || name.EndsWith("__RecID"))
                    include = false;
            }
            if (name == "_RecID") include = true;
            return include;
        }




        /// <summary>
        /// Maps a user field name to its SQL column. First it looks for a table translation whose
        /// new name matches. Then it checks the adapter's translatedFields entry "table.name",
        /// whose value is split at the dot: a stored "Cust.CustName" gives "CustName". Otherwise
        /// the name is unchanged.
        /// </summary>
        private string TranslateToSqlName(FieldReference fref, string table, string userName)
        {
            // this for back compatibility only. now this happens on local client in SaxdaAPI because it can do allcatalogs

            BaseSqlAdapter.TranslationSettings.TableTranslation tt = (BaseSqlAdapter.TranslationSettings.TableTranslation)owner.TranslationConfig.TableTranslations[table];
            if (tt != null)
            {
                foreach (BaseSqlAdapter.TranslationSettings.TableTranslation.FieldTranslation ft in tt.FieldTranslations.Values)
                {
                    if (ft.NewField == userName)
                        return ft.OldField;
                }
                
            }

            string uniq = table + "." + userName;
            if (owner.translatedFields.Contains(uniq))
            {
                string translated = (string)owner.translatedFields[uniq];
                return translated.Split(new char[] { '.' })[1];
            }

            return userName;
        }

        /// <summary>
        /// Checks are made in a fixed order: an external access script, an external data source,
        /// the bare root path, back links, descendants, and finally the normal path query. Unless
        /// record ids were requested they are removed, and the adapter then handles any file
        /// requests on the result.
        /// </summary>
        private void Source_RealizeRequest(QuerySource source, CPathExpression path, QueryRequestDetails requestDetails,out QueryResponse response)
        {
            if (currentType != null)
            {
                if (!string.IsNullOrEmpty(currentType.ExternalDataSourceAccessScript))
                {
                    // Because && binds tighter than ||, this reads as: no details at all, or
                    // details that allow external data while the global AllowExternalDataSources
                    // flag is also on.
                    if (requestDetails == null || requestDetails!=null && requestDetails.AllowExternalData && Radeo.Utilities.Utility.ActionSender.AllowExternalDataSources)
                    {
                        ActionReturn ret = null;
                        try
                        {
                            // The script runs only for a path whose last step has no predicate.
                            // The global flag is turned off while it runs and turned back on in
                            // finally, and the lock lets only one script run at a time per type.
                            if (!path.GetLastPathItem().HasPredicate())
                            {
                                Radeo.Utilities.Utility.ActionSender.AllowExternalDataSources = false;
                                string output=null;
                                lock (currentType)
                                {
                                    ret = owner.host.RunScript(null, currentType.ExternalDataSourceAccessScript, owner, path.ToString(), null, false, new string[0], ref output, null);
                                }
                                if (!ret.Successful)
                                    throw ret;
                            }
                        }
                        catch (Exception e)
                        {
                            owner.host.DebugTrace("SqlServer", "Access script failed: " + e.ToString());
                        }
                        finally
                        {
                            Radeo.Utilities.Utility.ActionSender.AllowExternalDataSources = true;
                        }
                        // The repeat call has AllowExternalData off, so it skips both external
                        // branches. This also changes the caller's request object.
                        if (requestDetails == null) requestDetails = new QueryRequestDetails();
                        requestDetails.AllowExternalData = false;
                        Source_RealizeRequest(source, path, requestDetails, out response);
                        return;
                    }
                }
                // Types backed by an external source are answered from that source's cache instead
                // of the database.
                if (!string.IsNullOrEmpty(currentType.ExternalDataSource))
                {
                    if (requestDetails == null || requestDetails != null && requestDetails.AllowExternalData)
                    {

                        response = ProcessExternalDataSourceQuery(path, requestDetails);
                        return;
                    }
                }
            }
            response = new QueryResponse();
            // The bare root path, without a descendants request, returns an empty node of the root
            // type.
            if (path.ToString() == "/")
            {
                if (requestDetails == null || requestDetails != null && !requestDetails.GetDescendents)
                {
                    XmlInfoSet results = new XmlInfoSet();
                    results.Schema = owner.Config.GetDatabaseSchema(owner.host);
                    results.SchemaElementName = results.Schema.Root.Name;
                    response.Result = results;
                    return;
                }
            }
            if (requestDetails.GetBackLinks)
            {
                GetBackLinks(path, requestDetails.ForeignTable, requestDetails.ForeignField, requestDetails, out response);
                return;
            }


            List<IDbDataParameter> sqlParams = new List<IDbDataParameter>();
            Hashtable subqueries=null;
            // Without SQL variable support, child-collection counts are collected as separate
            // queries and run per row by RunSql.
            if (!owner.GetSupportedFeatures().SupportsSqlVariables)
                subqueries = new Hashtable();
            if (requestDetails != null && requestDetails.GetDescendents)
            {
                response.Result = ProcessDeepDescendentsQuery(path, requestDetails);
            }
            else
            {
                PrepareRealize(path, currentType, requestDetails, true, true, sqlParams, subqueries);
                bool isSequence = false;
                // The result is a list only when the navigated field is a sequence and the last
                // step has no predicate to pick one item.
                if (currentField != null && currentField.Sequence)
                {
                    if (!path.GetLastPathItem().HasPredicate())
                    {
                        isSequence = true;
                    }
                }
                // StartingAtRow is passed as the number of rows to skip, matching the enlarged TOP
                // that PrepareRealize requested.
                response.Result = RunSql(sql, isSequence, requestDetails.StartingAtRow, sqlParams, subqueries);
            }
            if (!requestDetails.IncludeRecIDs)
                RemoveRecIDs(response.Result as IDataSource);
            owner.helper.ProcessFileRequests((IDataSource)response.Result, requestDetails);
        }

        /// <summary>
        /// Removes _RecID from a node, or from each node of a sequence. Child nodes nested inside
        /// those nodes are not visited.
        /// </summary>
        private void RemoveRecIDs(IDataSource node)
        {
            if (node is IDataSourceNode)
                ((IDataSourceNode)node).Unset("_RecID");
            else
            {
                foreach (IDataSourceNode subnode in node as IDataSourceSequence)
                    RemoveRecIDs(subnode);
            }
        }

        /// <summary>
        /// Fetches every record of GetDescendentsType under path, joined with its path-index rows.
        /// The rows are grouped by NodeRecID, and each record's full path is rebuilt from the
        /// F&lt;i&gt;/K&lt;i&gt; columns of its index rows. One node per record is returned, with
        /// the index columns removed.
        /// </summary>
        private IDataSourceSequence ProcessDeepDescendentsQuery(CPathExpression path, QueryRequestDetails requestDetails)
        {
            ComplexType getType = owner.Config.GetDatabaseSchema(owner.host).FindElement(requestDetails.GetDescendentsType);
            if (getType == null)
                throw new ApplicationException("The type specified in the descendents query does not exist");

            DeepQueryProcessor dqp = new DeepQueryProcessor(owner);
            // A separate session is used so its aliases and where text do not mix with this
            // session's query state.
            SqlQuerySession query = new SqlQuerySession(owner);
            List<IDbDataParameter> sqlParams = new List<IDbDataParameter>();
            string sqlStatement = dqp.GetSqlForDeepNoFilterQuery(query,path, getType, requestDetails.Fields, true, requestDetails.GetDescendentsPredicate,sqlParams,requestDetails);

            List<XmlSequence> results = owner.RunSqlGetList(getType, sqlStatement, false, sqlParams,requestDetails.DownloadFileAsSnapshot, requestDetails.GetInternalFileID);
            if (results == null || results.Count == 0)
            {
                XmlSequence x = new XmlSequence();
                x.Schema = getType.OwnerSchema;
                x.SchemaElementName = getType.Name;
                return x;
            }
            IDataSourceSequence mainList = results[0];
            XmlSequence populatedList = new XmlSequence(true);
            Radeo.Utilities.DupDictionary<String, IDataSourceNode> byNodeRecID = new Radeo.Utilities.DupDictionary<string, IDataSourceNode>();

            // A single row without NodeRecID has no path-index data, e.g. an aggregate result, and
            // is returned unchanged.
            if (((ICollection)mainList).Count == 1)
            {
                if ((mainList.ItemAt(1) as IDataSourceNode).GetChildData("NodeRecID") == null)
                    return mainList;
            }

            foreach (IDataSourceNode n in mainList)
            {
                int fieldIDInt = (int)n.GetChildData("NodeRecID");
                byNodeRecID.Add(fieldIDInt.ToString(), n);
            }

            foreach (string k in byNodeRecID.Keys)
            {
                List<IDataSourceNode> l = byNodeRecID.GetList(k);
                CPathExpression rebuildExp = new CPathExpression();
                // __Size is the total number of path items to rebuild, which may span several
                // index rows.
                int size = (int)l[0].GetChildData("__Size");
                int acc = 0;
                List<CPathItem> items = new List<CPathItem>();

                Hashtable parRecIDs = new Hashtable();

                // the path is rebuilt incorrectly unless the root entry comes last
                if (l.Count == 2 && l[1].GetChildData("Parent").ToString() == "-1")
                {
                    l.Add(l[0]);
                    l.RemoveAt(0);
                }
                // Each distinct Parent value contributes one index row. Its F<i> columns give step
                // names and its K<i> columns give Guid IDs, which become ID predicates, until acc
                // reaches size. Example: size 2 with F0 "Customers"/K0 g1 and F1 "Orders"/K1 g2
                // rebuilds Customers[ID=g1]/Orders[ID=g2].
                foreach (IDataSourceNode n in l)
                {
                    int rid =(int)n.GetChildData("Parent");
                    if (!parRecIDs.Contains(rid))
                    {
                        parRecIDs[rid]=true;
                        for (int i = 0; i < SqlDbAdmin.PathItemsPerIndexRow; i++)
                        {
                            // acc counts every slot read, including empty names, so reading stops
                            // after exactly size slots across the rows.
                            if (acc >= size) break;
                            CPathItem item = new CPathItem();
                            item.Name = (string)n.GetChildData("F" + i);
                            if (item.Name != null)
                            {
                                Guid key = (Guid)n.GetChildData("K" + i);
                                item.Predicate = new CPathPredicate();
                                item.Predicate.AddPredicate("ID", key.ToString());
                                items.Add(item);
                                if (n is XmlInfoSet)
                                {
                                    ((XmlInfoSet)n).Remove("F" + i);
                                    ((XmlInfoSet)n).Remove("K" + i);
                                }
                            }
                            acc++;
                        }
                    }
                }
                rebuildExp.Path = items.ToArray();
                // The rebuilt path is stored on the first row, which becomes the returned node.
                // Any other index rows for the same record are left out.
                l[0].Path = rebuildExp.ToString();
                IDataSourceNode node = l[0];
                if (node is XmlInfoSet)
                {
                    ((XmlInfoSet)node).Remove("Parent");
                    ((XmlInfoSet)node).Remove("NodeRecID");
                    ((XmlInfoSet)node).Remove("Size");
                    ((XmlInfoSet)node).Remove("__Size");
                }
                populatedList.Add(node);
            }
            return populatedList;
        }

        /// <summary>
        /// Answers the query from the type's external data source, creating and caching that source
        /// first if needed.
        /// </summary>
        private QueryResponse ProcessExternalDataSourceQuery(CPathExpression path, QueryRequestDetails requestDetails)
        {
            SetUpExternalDataSourceCache(owner.host, currentType);
            QueryResponse response = new QueryResponse();
            response.Result = currentType.ExternalDataSourceCache.Query(path, requestDetails);
            return response;
        }

        /// <summary>
        /// Creates the external source once per type: it resolves the configured name through the
        /// host, asks the result for its service, initializes it with the host and type, and stores
        /// it on the type so later queries reuse it.
        /// </summary>
        public static void SetUpExternalDataSourceCache(IQueryEngineHost host, ComplexType currentType)
        {
            if (currentType.ExternalDataSourceCache == null)
            {
                    ICelExternalDataSource cachingResolver = ((host.Resolve(currentType.ExternalDataSource)) as IServiceProvider).GetService(null) as ICelExternalDataSource;
                    cachingResolver.InitializeDataSource(host, currentType);
                    currentType.ExternalDataSourceCache = cachingResolver;
            }
        }
        /// <summary>
        /// Finds records of complexType whose &lt;foreignLinkField&gt;__RecID points at a record
        /// selected by path. One batch returns two result sets: the path-index rows of the matches,
        /// used to build each node's path, and the data rows. Child-collection counts that
        /// ProcessFieldList deferred are then run per row.
        /// </summary>
        private void GetBackLinks(CPathExpression path, ComplexType complexType, string foreignLinkField, QueryRequestDetails request, out QueryResponse response)
        {
            if (foreignLinkField == null)
            {
                throw new ApplicationException("The call to 'load links from' does not specify a foreign link field");
            }
            
            // get list of ids in the path index .
            path = path.Clone();
            // The path is cloned because its last predicate is rewritten below. The index select
            // returns the _RecID of each record at the path.
            string subSql = owner.CreatePathIndexSelectSql(path, path.GetCType(complexType.OwnerSchema), BaseSqlAdapter.PathIndexQuery.RecID, null, null, false, null);
            
            string comparer = " = ";
            if (!owner.GetSupportedFeatures().SupportsScalarSubQueries)
                comparer = " in ";
            string tblAlias = NewAlias(owner.GetTableName(complexType.Name));
            // "%%" is filled in twice: with [_RecID] for the path-index query and with the field
            // list for the data query.
            string sql = "select %% from [" + owner.GetTableName(complexType.Name) 
                + "] " + tblAlias + " where [" + EscapeIdentifier(foreignLinkField) + "__RecID] " + comparer + " (" + subSql + ")";
            StringBuilder wherePart;
            List<IDbDataParameter> sqlParams = new List<IDbDataParameter>();
            // @where is the where clause used to filter the index table. we restart it and use a custom
            // built one here so that we don't grab all the child records and include them in the result
            CPathPredicate wherePred = path.GetLastPathItem() == null ? path.Pred : path.GetLastPathItem().GetPredicate();
            wherePred.LeaveOnlyNonIDPredicates();
            if (request.ForeignRecordID != null)
                wherePred.AddPredicate("ID", request.ForeignRecordID);
            GenerateWhereClause(complexType, path, path, wherePred, tblAlias, request, sqlParams, out wherePart,true);
            if (wherePart.Length > 0)
                sql += " AND " + wherePart.ToString();
            string sqlIndex = "select * from " + owner.GetTableName(complexType.Name)
                + "__PX where [NodeRecID] in (" + sql.Replace("%%","[_RecID]") + "); ";

            Hashtable added = new Hashtable();
            List<string> groupBys;
            string strSelect;
            bool hasAggregates=false;
            bool hasGroup=false;
            // Passing the added table makes count fields on child collections become "***"
            // subqueries stored in it instead of inline SQL.
            ProcessFieldList(complexType, request, added, tblAlias, out groupBys, out strSelect, out hasAggregates,out hasGroup);


            // _RecID is needed to build paths and run the counts. With aggregates it is taken as
            // Max(_RecID) so it stays valid under group by.
            if (!strSelect.Contains("_RecID"))
            {
                if (hasAggregates)
                    strSelect += ", Max(_RecID) as _RecID";
                else
                    strSelect += ", _RecID";
            }
            sqlIndex += sql.Replace("%%", strSelect);
            if (hasGroup)
                sqlIndex += " group by " + string.Join(",", groupBys.ConvertAll(fld => "[" + EscapeIdentifier(fld) + "]"));
            List<XmlSequence> results = owner.RunSqlGetListMultiResult(null, sqlIndex, false);

            // The first result set is the path-index rows and the second is the data rows, in the
            // order the batch was written.
            XmlSequence sequencePIX = results==null ? null : results[0];
            XmlSequence dataList = results == null ? null : results[1];
            Hashtable recIDInList = new Hashtable();

            if (sequencePIX != null)
            {
                foreach (IDataSourceNode node in sequencePIX)
                {
                    recIDInList[node.GetChildData("NodeRecID")] = true;
                }
            }

            XmlSequence backlinkresponse = new XmlSequence();
            backlinkresponse.Schema = complexType.OwnerSchema;
            backlinkresponse.SchemaElementName = complexType.Name;
            if (dataList != null)
            {

                foreach (XmlInfoSet node in dataList)
                {
                    object rid=node.GetChildData("_RecID");
                    // A row without _RecID gets no path and no counts, but is still added to the
                    // response.
                    int recid=rid==null ? -1 : (int)rid;
                    node.ApplySchema(complexType, true, true);
                    if (recid != -1)
                    {
                        // The node's path is rebuilt from the index rows that belong to its record
                        // id.
                        node.Path = BaseSqlAdapter.ConstructPathFromPathIndexEntries(recid, sequencePIX);
                        foreach (DictionaryEntry count in added) // the count subqueries ProcessFieldList left for each row
                            node.InternalSet((string)count.Key, Convert.ToInt32(owner.RunSqlGet(((string)count.Value).Replace("***", recid.ToString()))["Column1"]));
                    }
                    backlinkresponse.Add(node);
                }
            }
            response = new QueryResponse();
            response.Result = backlinkresponse;
        }



        /// <summary>
        /// Builds the sql for a normal realize. The steps are: collapse tag steps, write the base
        /// select with lock hints, build the field list, insert TOP, add the sort, add outer
        /// applies, inner join the path-index select, add the where text, then group by and order
        /// by. TOP is put in front of "***" so it precedes the fields. The table's alias must
        /// already exist from navigation.
        /// </summary>
        internal void PrepareRealize(CPathExpression path, ComplexType ctype, QueryRequestDetails requestDetails, bool allowSort, bool orderByPrefixTables, List<IDbDataParameter> sqlParams, Hashtable subqueries)
        {
            if (requestDetails.ChangesOnly)
                throw new NotSupportedException("This provider does not support requesting only changed records");

            CPathExpression origPath = path;

            if (tagOptions != null && tagOptions.TagProcessing)
            {
                // The original path is kept for AddWhereTagProcessing, while path itself is
                // collapsed.
                origPath = PrepareRealizeProcessTagOptions(path, origPath);
            }

            string baseAlias = GetAlias(owner.GetTableName(ctype.Name));
            sql = string.Format("select *** from [{0}] {1}{2} ", owner.GetTableName(ctype.Name), baseAlias, GetLocks(requestDetails, ctype));

            List<string> groupBys;
            bool hasAggregates;
            bool hasGroup;
            string fields;
            baseAlias=ProcessFieldList(ctype, requestDetails, subqueries, baseAlias, out groupBys, out fields, out hasAggregates, out hasGroup);

            // TOP covers the skipped rows plus one extra: RowsToReturn 10 and StartingAtRow 20
            // give TOP 31, and RunSql then drops the first 20. Grouped queries use a fixed TOP
            // 20000 instead.
            if (requestDetails.RowsToReturn > 0)
            {
                if (!hasGroup)
                    sql = sql.Replace("***", owner.SqlTop(requestDetails.RowsToReturn + requestDetails.StartingAtRow + 1) + " ***");
                else
                    sql = sql.Replace("***", owner.SqlTop(20000) + " ***");
            }

            StringBuilder sOrder = new StringBuilder();
            SortColumn[] sort = null;
            // A preferred sort wins, otherwise the expected type's default sort is used. Aggregate
            // queries are not sorted.
            if (requestDetails.PreferredSort != null && requestDetails.PreferredSort.Length > 0)
                sort = requestDetails.PreferredSort;
            else if (requestDetails.ExpectedType != null)
                sort = requestDetails.ExpectedType.DefaultSort;

            StringBuilder outerApplies = new StringBuilder();
            if (sort != null && !hasAggregates)
            {
                fields = GenerateOrderBySQL(ctype, fields, sOrder, sort, allowSort, orderByPrefixTables, owner.GetSupportedFeatures().SupportsScalarSubQueries ? null : outerApplies);
            }
            sql = sql.Replace("***", fields);

            if (outerApplies.Length > 0)
                sql += " " + outerApplies.ToString().Trim(new char[] { ',' });

            // The path-index select is joined on this table's alias, so only records at the path
            // are returned.
            sql += string.Format(" inner join {0}",
                owner.CreatePathIndexSelectSql(path, ctype, BaseSqlAdapter.PathIndexQuery.InnerJoin, null, GetAlias(owner.GetTableName(ctype.Name)), false, null));
            if ((path.GetLastPathItem() != null && path.GetLastPathItem().GetPredicate() != null) || (tagOptions != null && tagOptions.TagProcessing))
            {

                AddWhere(origPath, path, path.GetLastPathItem().GetPredicate(), GetAlias(owner.GetTableName(ctype.Name)), requestDetails, sqlParams);
            }

            // There is no WHERE keyword. The filter is added to the join with " and ".
            if (where.Length > 0)
                sql += " and " + where.ToString();

            if (hasGroup)
            {
                string oldSql = sql;
                string strGroupBy="";
                foreach (string fld in groupBys)
                {
                    strGroupBy = strGroupBy + "[" + EscapeIdentifier(fld) + "],";
                }
                sql = sql + " group by " + strGroupBy.Trim(new char[] { ',' });
            }                    


            // The order by goes last, after any group by.
            sql = sql + sOrder.ToString();
        }

        /// <summary>
        /// Builds the select list from requestDetails.Fields. It keeps the first of any repeated
        /// name, qualifies each column with its own type's alias, translates names and wraps
        /// aggregates. Under group by, plain fields become First (MAX), while Boolean and
        /// MetaphoneKey fields are left out. ViaPath BLOB fields get a __BLOB column too. _RecID is
        /// appended unless "*" or _RecID was asked for, and with aggregates it becomes a leading
        /// MAX(_RecID). A null list selects alias.*. The last list item built is returned.
        /// </summary>
        private string ProcessFieldList(ComplexType ctype, QueryRequestDetails requestDetails, System.Collections.Hashtable subqueries, string alias, out List<string> groupBys, out string strFields,out bool hasAggregates, out bool hasGroup)
        {
            groupBys = new List<string>();
            strFields = null;
            hasAggregates = false;
            hasGroup = false;
            // remove case sensitive duplicates
            if (requestDetails.Fields != null)
            {
                string fieldsClause = "";
                bool hasFieldStar = false;
                foreach (FieldReference f in requestDetails.Fields)
                {
                    // Group-by fields are collected first, so every field in the second pass knows
                    // whether grouping applies.
                    if (f.GroupBy)
                    {
                        hasGroup = true;
                        groupBys.Add(f.FieldName);
                    }
                }
                Hashtable fieldsDone = new Hashtable();
                int fnum = 0;
                foreach (FieldReference f in requestDetails.Fields)
                {
                    fnum++;
                    if (fieldsDone.ContainsKey(f.FieldName)) continue;

                    fieldsDone[f.FieldName] = true;

                    // A field without a type name is taken to belong to ctype. This changes the
                    // caller's FieldReference.
                    if (f.CTypeName == null) f.CTypeName = ctype.Name;
                    string tempFieldName = f.FieldName;
                    if (tempFieldName == "_RecID" || tempFieldName == "*")
                        hasFieldStar = true;
                    tempFieldName = TranslateToSqlName(f, f.CTypeName, tempFieldName);
                    // The field's own type alias is used, so a field from another navigated type
                    // is read from that table.
                    string qualified = "[" + GetAlias(owner.GetTableName(f.CTypeName)) + "].";
                    if (tempFieldName != "*")
                        qualified = qualified + "[" + EscapeIdentifier(tempFieldName) + @"]";
                    else
                        qualified += tempFieldName;

                    if (f.AggregateType == AggregateType.None && hasGroup)
                    {
                        ElementField fld = ctype.FindField(f.FieldName);
                        if (fld != null && (fld.SpecialField == ElementField.SpecialFieldOptions.MetaphoneKey || fld.PrimitiveDataType == typeof(Boolean)))
                            continue; // skipping non-aggregated Boolean fields
                        f.AggregateType = AggregateType.First;
                    }
                    if (f.AggregateType != AggregateType.None)
                    {
                        PrepareRealizeProcessAggregate(ctype, ref hasAggregates, f, tempFieldName, ref qualified, fnum, subqueries, hasGroup);
                    }

                    // Example with alias Ord1: Name plus Sum(Total) gives " MAX([Ord1].[_RecID])
                    // AS [_RecID] ,[Ord1].[Name] AS [Name], SUM([Ord1].[Total]) AS [Total] ".
                    alias = qualified;
                    if (f.FieldName != "*")
                        alias += @" AS [" + EscapeIdentifier(f.FieldName) + "]";

                    fieldsClause += alias + ", ";
                    // A ViaPath BLOB adds its <field>__BLOB column next to the field, under the
                    // name <field>__BLOB.
                    if (f.DownloadBLOBData == FieldReference.BlobAction.ViaPath)
                    {
                        alias = "[" + GetAlias(owner.GetTableName(f.CTypeName)) + @"].[" + EscapeIdentifier(tempFieldName) + "__BLOB] AS [" + EscapeIdentifier(f.FieldName) + "__BLOB]";
                        fieldsClause += alias + ", ";
                    }
                }
                if (!hasFieldStar)
                {
                    if (!hasAggregates)
                    {
                        string strOutFld = "[" + GetAlias(owner.GetTableName(ctype.Name)) + @"].[_RecID]";
                        fieldsClause += strOutFld;
                    }
                    else
                    {
                        string rslt = " MAX([" + GetAlias(owner.GetTableName(ctype.Name)) + @"].[_RecID]) AS [_RecID] ";
                        fieldsClause = rslt + "," + fieldsClause;
                    }
                }
                // Only a trailing ", " is cut. The MAX(_RecID) form already places the id first.
                if (fieldsClause.EndsWith(", "))
                    fieldsClause = fieldsClause.Substring(0, fieldsClause.Length - 2) + " ";

                strFields = fieldsClause;
            }
            else
            {
                strFields = "[" + GetAlias(owner.GetTableName(ctype.Name)) + @"].*";
            }
            return alias;
        }

        /// <summary>
        /// Returns a clone of the path as it was before collapsing, and collapses the tag steps in
        /// path itself. The first tag step stays, the later tag steps are removed, and the last tag
        /// step's predicate moves onto the first. Example: A/Tags[x]/Tags[y]/B with start 2 and end
        /// 3 becomes A/Tags[y]/B.
        /// </summary>
        private CPathExpression PrepareRealizeProcessTagOptions(CPathExpression path, CPathExpression origPath)
        {
            origPath = path.Clone();

            List<CPathItem> pathItems = new List<CPathItem>(path.Path);
            if (tagOptions.NeedsTagPathCollapse || tagOptions.NeedsIntersect)
            {
                CPathItem lastPath = pathItems[tagOptions.PathEndPos - 1];
                pathItems.RemoveRange(tagOptions.PathStartPos, tagOptions.PathEndPos - tagOptions.PathStartPos);
                pathItems[tagOptions.PathStartPos - 1].ClearPredicates();
                pathItems[tagOptions.PathStartPos - 1].GetPredicate().AddPredicate(lastPath.GetPredicate());
                path.Path = pathItems.ToArray();

                // having drilled in, this implies that we only want to apply the predicate to the parent node
                // this is because the tag processing is done differently - we do not want to do a where on the root,
                // we want to do a where on the node drilled in to.
                if (tagOptions.NonTagListFieldCount > 0 && !tagOptions.IsSequence)
                {
                    // The drilldown item's ID predicate is saved for AddWhereTagProcessing and
                    // then cleared here, so the ID test is applied to the drilldown table rather
                    // than to the root.
                    string predVal = path.GetLastPathItem().GetIDPredicate();
                    tagOptions.NonTagListFieldPredValue = predVal;
                    path.GetLastPathItem().ClearPredicates();
                }
            }
            return origPath;
        }

        /// <summary>
        /// Wraps the qualified column in its aggregate. First and Last both use MAX. A count on a
        /// primitive field is COUNT(col). A count on a child collection becomes a correlated count
        /// of child rows by Parent_&lt;Type&gt;_&lt;Field&gt;, or "0" under group by, or "0" plus a
        /// deferred "***" query in subqueries. Child counts do not set hasAggregates, so no group
        /// by or MAX(_RecID) is forced.
        /// </summary>
        private void PrepareRealizeProcessAggregate(ComplexType ctype, ref bool hasAggregates, FieldReference fieldRef, string newFieldName, ref string qualified, int fieldNumber, Hashtable subqueries, bool hasGroup)
        {
            switch (fieldRef.AggregateType)
            {
                case AggregateType.Average:
                    qualified = "AVG(" + qualified + ")";
                    hasAggregates = true;
                    break;
                case AggregateType.First:
                    qualified = "MAX("+qualified+")";
                    hasAggregates = true;
                    break;
                case AggregateType.Last:
                    qualified = "MAX(" + qualified + ")";
                    hasAggregates = true;
                    break;
                case AggregateType.Count:
                    ElementField field = owner.Config.GetDatabaseSchema(owner.host).FindElement(ctype.Name).FindField(fieldRef.FieldName);
                    bool isSubQuery = false;
                    if (field != null && !field.IsTypePrimitive)
                    {
                        isSubQuery = true;
                    }
                    if (isSubQuery)
                        qualified = "*";
                    qualified = "COUNT("+qualified+")";
                    if (isSubQuery)
                    {
                        if (hasGroup)
                        {
                            qualified = "0"; // count will be handled on another type of query
                            break;
                        }
                        else
                        {
                            // Example: counting Customers.Orders gives "(select COUNT(*) from
                            // [Orders] ftable1 where ftable1.[Parent_Customers_Orders] =
                            // [Cus1]._RecID)".
                            string forQual = string.Format("(select {0} from [{1}] ftable1 where ftable1.[Parent_{2}_{3}] = [{4}]._RecID)", qualified, owner.GetTableName(field.ComplexType), EscapeIdentifier(fieldRef.CTypeName), EscapeIdentifier(newFieldName), NewAlias(owner.GetTableName(fieldRef.CTypeName)));
                            if (subqueries != null)
                            {
                                // The deferred form ends in "= ***", which RunSql replaces with
                                // each row's _RecID. It is stored under the field name, which is
                                // where the count is later written.
                                forQual = string.Format("select {0} from [{1}] ftable1 where ftable1.[Parent_{2}_{3}] = ***", qualified, owner.GetTableName(field.ComplexType), EscapeIdentifier(fieldRef.CTypeName), EscapeIdentifier(newFieldName));
                                subqueries.Add(field.Name, forQual);
                                qualified = "0";
                            }
                            else qualified = forQual;
                        }

                    }
                    else
                    {
                        hasAggregates = true;
                    }

                    break;
                case AggregateType.Minimum:
                    qualified = "MIN(" + qualified + ")";
                    hasAggregates = true;
                    break;
                case AggregateType.Maximum:
                    qualified = "MAX(" + qualified + ")";
                    hasAggregates = true;
                    break;
                case AggregateType.Sum:
                    qualified = "SUM(" + qualified + ")";
                    hasAggregates = true;
                    break;
            }
        }

        /// <summary>
        /// Adds an order-by term for each sort column. Enumeration fields sort by Position in their
        /// Enum_&lt;ID&gt; table, exposed as _SK_n through an outer apply or an inline subquery.
        /// Other fields sort by column name, with the table alias in front when prefixTables is
        /// set. ExternalID fields sort by _RecID. The select list is returned with any _SK_n
        /// columns appended.
        /// </summary>
        internal string GenerateOrderBySQL(ComplexType ctype, string strFields, StringBuilder sOrder, SortColumn[] sort, bool appendSortStatement, bool prefixTables, StringBuilder outerApply)
        {
            if (sort == null)
                return strFields;
            if (appendSortStatement)
                sOrder.Append(" order by ");
            bool first = true;

            int sKeyCount = 1;
            foreach (SortColumn column in sort)
            {
                if (!first && appendSortStatement)
                    sOrder.Append(", ");

                RestrictionDef restriction = null;
                string sortCol = null;
                // A column bound to a source column sorts by that column. Otherwise the column ID
                // is used directly.
                if (column.GetColumn() == null)
                    sortCol = column.ColumnID;
                else
                    sortCol = column.GetColumn().SourceColumn;
                ElementField fld = ctype.FindField(sortCol);
                if (fld != null && fld.SpecialField == ElementField.SpecialFieldOptions.ExternalID)
                    sortCol = "_RecID";
                restriction = fld == null ? null : fld.Restrictions;
                    

                if (restriction != null)
                {
                    string tblName = owner.GetTableName("Enum_" + restriction.ID);
                    // sk columns not in schema must be referred to with their alias? to be sure
                    string forTable = GetAlias(owner.GetTableName(ctype.Name));
                    // Example: sorting by enumeration field Status first gives ",_TB_1.Position AS
                    // _SK_1" in the fields, "outer apply (select Position FROM <enum table> WHERE
                    // <enum table>.EntryID=[Ord1].[Status] ) AS _TB_1" in the applies, and "_SK_1
                    // ASC" in the order by.
                    if (outerApply != null)
                    {
                        strFields += ",_TB_" + sKeyCount + ".Position AS " + string.Format("_SK_{0}", sKeyCount);
                        outerApply.Append(string.Format(" outer apply (select Position FROM {0} WHERE {0}.EntryID=", tblName, forTable));
                        outerApply.Append(string.Format("[{0}].", GetAlias(owner.GetTableName(ctype.Name))));
                        outerApply.Append(string.Format("[{0}] ", EscapeIdentifier(sortCol)));
                        outerApply.Append(")" + " AS _TB_" + sKeyCount + " ");

                    }
                    else
                    {
                        strFields += string.Format(",(SELECT Position FROM {0} WHERE {0}.EntryID=", tblName);
                        if (forTable != null)
                            strFields += string.Format("[{0}].", GetAlias(owner.GetTableName(ctype.Name)));
                        strFields += string.Format("[{0}]) AS _SK_{1}", EscapeIdentifier(sortCol), sKeyCount);
                    }

                    // _SK_n columns are dropped from the results by IncludeField, so they only
                    // affect the order.
                    sOrder.Append(string.Format("_SK_{0} {1}", sKeyCount, column.Direction == SortDirection.Ascending ? "ASC" : "DESC"));
                    sKeyCount++;
                }
                else
                {
                    if (appendSortStatement)
                    {
                        if (prefixTables)
                            sOrder.Append("[" + GetAlias(owner.GetTableName(ctype.Name)) + "].");
                        sOrder.Append("[" + EscapeIdentifier(sortCol) + "] " + (column.Direction == SortDirection.Ascending ? "ASC" : "DESC"));
                    }
                }

                first = false;
            }
            return strFields;
        }

        /// <summary>
        /// Clears every piece of per-query state and sets currentType back to the schema root, so
        /// the next navigation starts a new statement.
        /// </summary>
        private void Source_ResetRequest(QuerySource source)
        {
            PathSoFar = null;
            doneRoot = false;
            tagOptions = null;
            pathIndex = 0;
            tableAliases.Clear();
            old_currentType = null;
            old_field = null;
            where = new System.Text.StringBuilder();
            sql = "";
            tableIndex = 0;
            currentType = Config.GetDatabaseSchema(owner.host).Root;
            isOutputSequence = false;
            currentField = null;
        }

        #region IAction Members
        public bool ExpectsContextPath { get { return false; } }
        public ComplexType ContextPathType { get { return null; } }

        public SaxdaAPI.Schema.ComplexType Input
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }
        

        public bool IsInputSequence
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        public string Name
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        public string Description
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        /// <summary>
        /// This session acts only through its insert, update and delete entry points. Direct
        /// execution throws.
        /// </summary>
        public ActionReturn Execute(IQuerySourceSession contextSource, string contextPath, IDataSource input, string[] ignoreWarnings, bool validateOnly)
        {
            throw new Exception("This action cannot be executed directly");
        }

        public ActionWarning[] GetPossibleWarnings()
        {
            return new ActionWarning[] { };
        }
        #endregion
        #region IDataUpdateAction Members

        /// <summary>
        /// Compiles the path and lets the adapter update the node. Events fire unless config turns
        /// them off, and a null result becomes an empty ActionReturn.
        /// </summary>
        public ActionReturn ExecuteUpdate(string nodePath, IDataSource node, string[] ignoreWarnings, bool validateOnly, SaxdaAPI.UpdateDetails config)
        {
            ActionReturn retVal = null;
            retVal = owner.Update(CPathExpression.Compile(nodePath), (IDataSourceNode)node, ignoreWarnings, config==null || config.FireEvents);
            if (retVal == null)
                retVal = new ActionReturn();
            return retVal;
        }

        #endregion
        #region IDataInsertAction Members

        /// <summary>
        /// A deep insert goes to the helper's DeepInsert. A merge first looks for a record with the
        /// node's ID at parentPath and then either reports it locked, updates it, or deletes a
        /// moved single child before inserting. A plain insert resolves the parent type and inserts
        /// through the adapter. Insert at "/" does nothing.
        /// </summary>
        public ActionReturn ExecuteInsert(string parentPath, IDataSource node, string[] ignoreWarnings, bool validateOnly, SaxdaAPI.UpdateDetails config)
        {

            ActionReturn retVal=null;

            // if this is also a deep insert, fulfill action details
            if (config != null && config.IsDeep)
            {
                // A node without a schema is read against the adapter's query-result schema.
                Schema srcSchema = node.Schema;
                if (node.Schema == null)
                {
                    Schema connectedSchema;
                    string connectedType;
                    owner.GetQueryResultSchema(out connectedSchema, out connectedType);
                    srcSchema = connectedSchema;
                }
                owner.helper.DeepInsert(srcSchema, this, CPathExpression.Compile(parentPath), node as IDataSourceNode, ignoreWarnings, ref retVal, config);
                if (retVal == null)
                    retVal = new ActionReturn();
                return retVal;
            }


            if (config != null && config.Merge)
            {
                // try get child with same id;
                CPathExpression newPath = CPathExpression.Compile(parentPath);
                // The lookup path is the parent path plus an ID test for the node's ID.
                newPath.AppendPredicate("ID", node.GetChildData("ID"));
                FieldReference[] fields = null;
                ElementField newChildField = null;
                List<ElementField> fieldPath = new List<ElementField>();
                ComplexType ctype = newPath.GetCType(node.Schema, out newChildField, fieldPath);
                if (ctype == null)
                    throw new ApplicationException("The path for this data was not recognized");
                newChildField = fieldPath[fieldPath.Count - 1];
                // _Locked is requested only when the type defines it, so the query never asks for
                // a missing column.
                if (ctype.FindField("_Locked") != null)
                {
                    fields = new FieldReference[] { new FieldReference("ID"), new FieldReference("_Locked") };
                }
                else
                    fields = new FieldReference[] { new FieldReference("ID") };
                IDataSourceNode alreadyThere = owner.host.RunSnapshotQueryNode(Source, newPath, fields);
                if (alreadyThere != null) // done snapshot to avoid conflicts later. it is possible that same name uniq fields conflict and that is best detected now with a snapshot query
                {
                    // do not merge if the record already exists but is locked
                    if (alreadyThere.GetChildData("_Locked") != null && (bool)alreadyThere.GetChildData("_Locked"))
                    {
                        ActionReturn ret2 = new ActionReturn();
                        ret2.MergeResult = ActionReturn.MergeResultTypes.WasLocked;
                        return ret2;
                    }
                    else
                    {
                        // Only a single child field is checked. A differing ID means the record
                        // found is a different occupant. It is deleted, and execution falls
                        // through to the insert below.
                        if (newChildField.MaxOccurs == 1 && alreadyThere.GetChildData("ID").ToString() != node.GetChildData("ID").ToString()) // means this node was moved from a different location
                        {
                            owner.Delete(newPath, ctype, alreadyThere, new string[] { }, config != null && config.DeletingBecauseOfMove, config != null && !config.FireEvents);
                        }
                        else
                        {
                            // An existing record with the same ID is updated in place and reported
                            // as Updated.
                            retVal = owner.Update(newPath, (IDataSourceNode)node, ignoreWarnings, config == null || config.FireEvents);
                            if (retVal == null)
                                retVal = new ActionReturn();
                            retVal.MergeResult = ActionReturn.MergeResultTypes.Updated;
                            return retVal;
                        }
                    }
                }
            }


            if (parentPath == "/")
            {
                retVal = new ActionReturn();
            }
            else
            {
                CPathExpression newPath = CPathExpression.Compile(parentPath);
                ComplexType parentType = newPath.GetCType(node.Schema);
                if (parentType == null)
                {
                    owner.host.DebugTrace("SqlServer", "Error committing element for " + parentPath + ": Cannot resolve");
                    throw new ApplicationException("A location referenced in the record does not exist");
                }
                // The node takes the element name of the type that the parent path resolves to.
                if (node.SchemaElementName != parentType.Name)
                    node.SchemaElementName = parentType.Name;
                retVal = owner.Insert(newPath, (IDataSourceNode)node, false, ignoreWarnings, config == null || config.FireEvents);
                if (retVal == null)
                    retVal = new ActionReturn();
                retVal.MergeResult = ActionReturn.MergeResultTypes.Inserted;
            }

            if (retVal == null)
                retVal = new ActionReturn();
            return retVal;
        }

        #endregion
        #region IDataDeleteAction Members

        /// <summary>
        /// A deep delete with a filter collects the leaf records of the filter tree and deletes
        /// each one, stopping at the first failure. Otherwise a key-only node is built from the
        /// path's last predicate and passed to the adapter's Delete. Events are suppressed when
        /// config says not to fire them.
        /// </summary>
        public ActionReturn ExecuteDelete(string complexType, string path, string[] ignoreWarnings, bool validateOnly, SaxdaAPI.UpdateDetails config)
        {
            if (config != null && config.IsDeep && config.DeleteFilter!=null)
            {
                List<DictionaryEntry> paths = new List<DictionaryEntry>();
                CollectTerminalNodesForDelete(CPathExpression.Compile(path), config.DeleteFilter, paths);
                foreach (DictionaryEntry k in paths)
                {
                    // A null config sends each collected leaf down the plain delete branch.
                    ActionReturn ret = ExecuteDelete(k.Key.ToString(), k.Value.ToString(), ignoreWarnings, validateOnly,null);
                    if (!ret.Successful)
                        return ret;
                }
                return new ActionReturn();
            }
            ActionReturn retVal = null;
            ComplexType t = owner.Config.GetDatabaseSchema(owner.host).FindElement(complexType);
            XmlInfoSet del = new XmlInfoSet(t.OwnerSchema, t.Name);
            CPathExpression cp = CPathExpression.Compile(path);
            // For "/" there is no predicate to read, so no key is set.
            if (path != "/")
                del[t.PrimaryKey.Field1] = cp.GetLastPathItem().GetPredicate().GetValue(t.PrimaryKey.Field1);
            if (config != null && config.DeleteSingleOnly)
            {
                owner.RetrieveSimpleNode(cp, t);
                
            }
            retVal = owner.Delete(CPathExpression.Compile(path), t, del, ignoreWarnings, config != null && config.DeletingBecauseOfMove, config != null && !config.FireEvents);
            if (retVal == null)
                retVal = new ActionReturn();
            return retVal;
        }

        /// <summary>
        /// Walks the filter tree depth-first. A node with any non-null complex child is not
        /// recorded; instead each such child is visited under the path extended with the node's ID
        /// and the field. A leaf node is recorded as its type name with its path ending in its own
        /// ID. Example: Customer c1 with childless orders o1 and o2 yields two Order entries only.
        /// </summary>
        private void CollectTerminalNodesForDelete(CPathExpression rootPath, IDataSourceSequence seq, List<DictionaryEntry> paths)
        {
            foreach (IDataSourceNode node in seq)
            {
                bool hasSubNodes = false;
                foreach (ElementField field in node.Schema.FindElement(node.SchemaElementName).Fields.Values)
                {
                    if (!field.IsTypePrimitive && node.GetChildData(field.Name) != null)
                    {
                        hasSubNodes = true;
                        break;
                    }
                }
                if (hasSubNodes)
                {
                    foreach (ElementField field in node.Schema.FindElement(node.SchemaElementName).Fields.Values)
                    {
                        if (!field.IsTypePrimitive && node.GetChildData(field.Name) != null)
                        {
                            CPathExpression newPath = rootPath.Clone();
                            newPath.GetLastPathItem().GetPredicate().Replace("ID", node.GetChildData("ID"));
                            newPath.AddPath(field.Name);
                            IDataSource child = (IDataSource)node.GetChildData(field.Name); 
                            // A single child is wrapped in a one-item sequence so the recursive
                            // call can treat every child value as a sequence.
                            if (child is IDataSourceNode)
                            {
                                XmlSequence wrapper = new XmlSequence();
                                wrapper.Schema = node.Schema;
                                wrapper.SchemaElementName = field.ComplexType;
                                wrapper.Add(child as IDataSourceNode);
                                child = wrapper;
                            }
                            CollectTerminalNodesForDelete(newPath, child as IDataSourceSequence, paths);
                        }
                    }
                }
                else
                {
                    // rootPath is cloned before its last predicate is replaced, so the caller's
                    // path keeps its original ID.
                    rootPath = rootPath.Clone();
                    rootPath.GetLastPathItem().GetPredicate().Replace("ID", node.GetChildData("ID"));
                    DictionaryEntry de = new DictionaryEntry(node.SchemaElementName, rootPath.ToString());
                    paths.Add(de);
                }
            }
        }
        #endregion

        #region IDeepQueryProvider Members

        public string ThrottleByPathField { get { return null; } }

        public bool Throttle { get { return false; } }


        /// <summary>
        /// Runs the deep fetch (actionQueryDelete true) from the transfer's source path inside
        /// SaxdaAPI.Utility.TryTransaction, using a fresh processor so that its path and depth maps
        /// start empty.
        /// </summary>
        IDataSourceSequence IDeepQueryProvider.PerformTransfer(SaxdaAPI.Synchronizer.TransferConfig transferConfig)
        {
            return (IDataSourceSequence)SaxdaAPI.Utility.TryTransaction(delegate()
                        {
                            CPathExpression fullPath = transferConfig.SourcePath;
                            DeepQueryProcessor dqp = new DeepQueryProcessor(owner);
     
                            /**
                             * Algorithm:
                             * 
                             * Step 1: The /Nodes are all selected individually with their appropriate filters. Distinct Paths are
                             * registered, and parents recorded. Children are not really reconnected.
                             * 
                             * Step 2: For each distinct path from Step 1, the appropriate child nodes are fetched, and have their
                             * inclusive filters applied.
                             **/
                            return dqp.Query(this, fullPath, transferConfig, true);
                        });
        }
        #endregion
    }
}
