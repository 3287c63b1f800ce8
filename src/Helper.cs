/*
 * Coordinates the checks and side effects around inserts, updates and deletes against a query
 * source, and also stores BLOB files on disk and reads and writes a plain-text transaction log.
 * The Pre… methods fill default or audit values, check permissions through the host's security
 * manager and run validation. The Post… methods build a ChangeSet, hand it to the host and raise
 * business events through RaiseEvent. CascadeDelete walks child collections depth first:
 * pre-delete events, then children, then the parent's delete, then post-delete events.
 * MarshalTransaction writes records separated by the boundary line, and LoadTransactionStream
 * reads them back and replays each one as an insert, update or delete. The four flags given to the
 * constructor switch stages on or off for the whole instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SaxdaAPI;
using System.IO;
using Radeo.Utilities;
using System.Collections;
using System.Text.RegularExpressions;

namespace XmlDbAdapter
{
    /// <summary>
    /// Helper performs various processing, validation and checks for DbService functions.
    /// </summary>
    public class Helper
    {
        /// <summary>
        /// Written on a line of its own after every record by MarshalTransaction.
        /// LoadTransactionStream compares each raw line with it exactly, without trimming, so a
        /// boundary with leading tabs or trailing spaces is read as record content instead of a
        /// separator.
        /// </summary>
        internal const string boundary = "<BOUNDARY_5146/>";

        /// <summary>
        /// The initializers are always overwritten by the constructor. checkPermissions gates every
        /// security-manager call here, validateUpdates gates ValidateNode in the pre-processing
        /// steps, fireUpdates gates host.ProcessUpdates for change sets, and fireEvents makes
        /// RaiseEvent return null at once. Cascade deletes and imports pass their own event
        /// switches on top of these.
        /// </summary>
        bool checkPermissions = true;
        bool validateUpdates = true;
        bool fireUpdates = true;
        bool fireEvents = true;

        /// <summary>
        /// host supplies permissions, tracing, update processing, event firing, snapshot queries
        /// and temp file names. source is the session handed to permission checks and
        /// ProcessUpdates, and it starts the sessions for snapshot queries.
        /// </summary>
        IQueryEngineHost host;
        IQuerySourceSession source;

        /// <summary>
        /// Nothing is checked here. A null host or source only fails later, when a method first
        /// reaches for it.
        /// </summary>
        public Helper(IQueryEngineHost host, bool checkPermissions, bool validateUpdates, bool fireUpdates, bool fireEvents, IQuerySourceSession source)
        {
            this.host = host;
            this.source = source;
            this.checkPermissions = checkPermissions;
            this.validateUpdates = validateUpdates;
            this.fireUpdates = fireUpdates;
            this.fireEvents = fireEvents;
        }


        /// <summary>
        /// Insert validation
        /// </summary>
        /// <param name="path"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public ActionReturn PreInsertProcessing(CPathExpression path, ref IDataSourceNode data, string[] ignoreWarnings)
        {
            // Defaults are filled before the permission check and before validation. Any value
            // SetDefaults supplies is therefore already present when CheckMandatoryFields looks
            // for missing fields.
            XmlInfoSet.SetDefaults(data);

            if (checkPermissions)
            {
                Schema.ComplexType ctype = data.Schema.FindElement(data.SchemaElementName);

                bool fullTree = false;

                // The path goes by ref, so the security manager may replace this method's local
                // path. The possibly replaced path is the one later given to ValidateNode. Update
                // and delete pass false as the last argument where insert passes true.
                AccessFlags access = host.GetSecurityManager().GetPermissions(source,ref path, ctype, out fullTree, true);

                // A denied create is traced under the "Security" category with the type and path,
                // then thrown as an exception. The caller does not get a failed ActionReturn for
                // this case.
                if (!access.Create)
                {
                    host.DebugTrace("Security", "Access to " + ctype.Name + " at " + path.ToString());
                    throw new ApplicationException("Access Denied: You do not have permission to create entries in the requested area.");
                }

                // Workflow exclusion is checked only when the permission flags do not already
                // grant it. Inserts and updates pass the node; deletes pass null.
                if (!access.WorkflowExclusion)
                {
                    host.VerifyWorkflowExclusion(ctype, path, data);
                }
            }

            // A non-null result is a failed validation that the caller must return; null means the
            // insert may go on. Because data goes by ref, a validate event can replace the node
            // the caller holds.
            ActionReturn actionRet = validateUpdates ? ValidateNode(null, ref data, path, ignoreWarnings, false) : null;
            if (actionRet != null) return actionRet;

            return null;
        }



        /// <summary>
        /// Makes a new XmlInfoSet of the same schema element and copies only primitive values into
        /// it, so child collections are left behind. PostInsertProcessing hands this copy to events
        /// instead of the inserted node.
        /// </summary>
        private XmlInfoSet CloneAndRemoveComplexFields(IDataSourceNode node)
        {
            XmlInfoSet node2 = new XmlInfoSet(node.Schema, node.SchemaElementName);
            node2.MergePrimitiveOnly(node);

            return node2;
        }

        /// <summary>
        /// Recursive. For each node: resolve the schema if it is missing, optionally give it a new
        /// GUID ID, insert only this node with IsDeep off, then for each non-primitive field
        /// recurse with the parent path plus an ID predicate and the field name. Example: a node
        /// with ID 7 holding two Tasks is inserted under parentPath, then both tasks go under that
        /// path with ID 7 and "Tasks" appended. A failed insert at any level is written to ret and
        /// ends only that branch. Sibling branches keep going, so the caller must check ret
        /// afterwards.
        /// </summary>
        public void DeepInsert(Schema schema, IDataInsertAction caller, CPathExpression parentPath, IDataSourceNode node, string[] ignoreWarnings, ref ActionReturn ret, UpdateDetails updateConfig)
        {
            //In deep insert mode, the path points to where the value is to be created.
            //We still want events to fire so the path contained in the value must remain intact
            //since that is what will be eventually shown to UpdateActions and EventActions.

            //But, we need to start creating EntryFollowers and ValueFollowers below that path to fully construct the
            //data (the child elements of node). Those still need to be processed because they were not available
            //in the settings lookup (SettingsProvider) collection.

            //We call ExecuteInsert to process all this normally. However, we don't knot in the value is already there
            //or not and we need to handle that for entries that already exist.
            //postChain will contain what's needed to go to the url in the last path item.

            if (node == null)
                throw new ApplicationException("Cannot insert a null value");

            // Lets a bare node without schema information be inserted under a typed path. Its type
            // is taken from what parentPath resolves to.
            if (node.Schema == null)
            {
                Schema.ComplexType type = parentPath.GetCType(schema);
                node.Schema = type.OwnerSchema;
                node.SchemaElementName = type.Name;
            }

            Schema.ComplexType ctype = node.Schema.FindElement(node.SchemaElementName);

            // Cloning matters because one idPath object is shared by every item of a child
            // sequence. If the ID predicate were appended to it directly, the next sibling would
            // be inserted beneath the previous one.
            CPathExpression path = parentPath.Clone();

            // The new GUID is written before the ID predicate is read back from the node at the
            // append step. Children therefore attach to the new ID, not the imported one.
            if (updateConfig.RecreateIDs)
            {
                //Generate a new ID
                string IDValue = Guid.NewGuid().ToString();
                node.InternalSet("ID", IDValue);
            }

            // The caller's ExecuteInsert gets IsDeep false so it handles only this node, while
            // this method handles the children. IsDeep is set to true afterwards whatever it was
            // on entry, so the caller's UpdateDetails leaves with IsDeep true.
            updateConfig.IsDeep = false;
            // Merge is saved first. If this node merged into an existing record or created a
            // duplicate, Merge is turned off for every descendant. It is restored on both exits,
            // so only IsDeep stays changed for the caller.
            bool save = updateConfig.Merge;
                ActionReturn ret1 = caller.ExecuteInsert(parentPath.ToString(), node, ignoreWarnings, false, updateConfig);
                if (ret1 != null && (ret1.MergeResult == ActionReturn.MergeResultTypes.CreatedDuplicate || ret1.MergeResult == ActionReturn.MergeResultTypes.Merged))
                        updateConfig.Merge = false;
            updateConfig.IsDeep = true;

            // A null result counts as success, and the recursion into children goes on.
            if (ret1 != null && !ret1.Successful)
            {
                updateConfig.Merge = save;
                ret = ret1;
                return;
            }

            //Get the primary key
            path.AppendPredicate("ID", node.GetChildData("ID"));

            // Only non-primitive fields recurse, and a null child is skipped. A sequence recurses
            // once per item; a single node recurses once.
            foreach (Schema.ElementField field in ctype.GetNonPrimitiveFields())
            {
                CPathExpression idPath = path.Clone();
                idPath.AddPath(field.Name);

                //First insert all the values of the node
                IDataSource cNode = node.GetChildData(field.Name) as IDataSource;
                //If the child value is empty, don't even bother checking...


                if (cNode == null)
                    continue;

                //Else do the following...

                if (cNode is IDataSourceSequence)
                {
                    foreach (IDataSourceNode node2 in (IDataSourceSequence)cNode)
                    {
                        // Every item receives the same idPath object. The clone at the start of
                        // the recursive call keeps the items from altering it.
                        DeepInsert(ctype.OwnerSchema, caller, idPath, node2, ignoreWarnings, ref ret, updateConfig);
                    }
                }

                if (cNode is IDataSourceNode)
                {
                    DeepInsert(ctype.OwnerSchema, caller, idPath, cNode as IDataSourceNode, ignoreWarnings, ref ret, updateConfig);
                }
            }
            updateConfig.Merge = save;
        }

        /// <summary>
        /// Post-insert processing
        /// </summary>
        /// <param name="pathExpr">New path after insert</param>
        /// <param name="path">New path after insert as string</param>
        /// <param name="data">Data after insert</param>
        /// <returns>True if successful</returns>
        public ActionReturn PostInsertProcessing(CPathExpression pathExpr, string path, IDataSourceNode data, string[] ignoreWarnings)
        {
			//Generate the change sistene. Pass the full path for the change entry, as well as the full path
			//so event handlers have access to the full path and that doesn't require fixing
			//in the adapter layer for inserts and updates. We can't pass the path as-is from the client because
			//it may contain surrogate IDs (=indexes in the JSON array) or send lookups for the ID field.
			ChangeSet changes = new ChangeSet();
			// The change is a Create with no old data. It is handed to the host only when
			// fireUpdates is on.
			changes.AddChange(ChangeType.Create, path, pathExpr, null, data);

			if (fireUpdates)
	            host.ProcessUpdates(source, changes);

			//Raise Insert Event
			object id = XmlInfoSet.GetNodeKey(data);
			// The key check comes after ProcessUpdates has already run. A node without a key can
			// therefore have its change processed and still make this method throw.
			if (id == null)
				throw new ApplicationException("The node does not contain key data");

			CPathExpression pathForEvent = pathExpr.Clone();
			// For a non-root path, the value of the last path item's primary-key predicate is set
			// to the node's stored key. The events then address the record actually written.
			if (!CPathExpression.IsRoot(path))
				pathForEvent.GetLastPathItem().GetPredicate().Replace(data.Schema.FindElement(data.SchemaElementName).PrimaryKey.Field1, id);

			//This clone is because the data node will get given away to whatever happens to it,
			//but we need the original for the change event.
			IDataSource clonedData = CloneAndRemoveComplexFields(data);

			// The Insert event runs first. A failed result returns at once, so the Change event is
			// not raised. Both events get an empty node of the same type as old data and the same
			// primitive-only copy as new data.
			ActionReturn ret;

            ret = RaiseEvent(ignoreWarnings, data.Schema.FindElement(data.SchemaElementName).InsertEvent, data.SchemaElementName, pathForEvent, new XmlInfoSet(data.Schema, data.SchemaElementName), ref clonedData);
			if (ret != null && !ret.Successful)
				return ret;

			ret = RaiseEvent(ignoreWarnings, data.Schema.FindElement(data.SchemaElementName).ChangeEvent, data.SchemaElementName, pathForEvent, new XmlInfoSet(data.Schema, data.SchemaElementName), ref clonedData);
			if (ret != null && !ret.Successful)
				return ret;

            return null;
        }


        /// <summary>
        /// Audit values are stamped on the passed node before the permission check. If the check
        /// then throws, the node has still been changed. The modified date is local time from
        /// DateTime.Now.
        /// </summary>
        public ActionReturn PreUpdateProcessing(CPathExpression expr, IDataSourceNode oldData, ref IDataSourceNode data, string[] ignoreWarnings)
        {
            Schema.ComplexType ctype = data.Schema.FindElement(data.SchemaElementName);

			if (ctype != null)
			{
				if (ctype.ModifiedByField != null)
					data.InternalSet(ctype.ModifiedByField, Radeo.Utilities.Utility.ActionSender.UserName);

				if (ctype.ModifiedDateField != null)
					data.InternalSet(ctype.ModifiedDateField, DateTime.Now);

				if (ctype.Fields.Contains(ctype.ModifiedByAccountField))
					data.InternalSet("_ModifiedByAcct", host.AccountManager.AccountName);
			}


			// The same permission pattern as inserts, but it tests Edit and passes false as the
			// last argument of GetPermissions.
			if (checkPermissions)
            { 
                bool fullTree = false;

                AccessFlags access = host.GetSecurityManager().GetPermissions(source,ref expr, ctype, out fullTree, false);

                if (!access.Edit)
                {
                    host.DebugTrace("Security", "Access to " + ctype.Name + " at " + expr.ToString());
                    throw new ApplicationException("Access Denied: You do not have permission to update the specified entries.");
                }

                if (!access.WorkflowExclusion)
                {
                    host.VerifyWorkflowExclusion(ctype, expr, data);
                }
            }

            // Passing true makes ValidateNode skip the mandatory-field check. An update node that
            // lacks required fields still reaches the validate event.
            ActionReturn actionRet = validateUpdates ? ValidateNode(oldData, ref data, expr, ignoreWarnings, true) : null;
            if (actionRet != null) return actionRet;

            return null;
        }

        /// <summary>
        /// Update validation
        /// </summary>
        /// <param name="path"></param>
        /// <param name="oldData"></param>
        /// <param name="data"></param>
        public ActionReturn PostUpdateProcessing(CPathExpression pathExpr, string path, Schema.ComplexType ctype, IDataSourceNode oldData, IDataSourceNode data, string[] ignoreWarnings)
        {
            //Generate the change sistene. Pass the full path for the change entry, as well as the full path
            //so event handlers have access to the full path and that doesn't require fixing
            //in the adapter layer for inserts and updates. We can't pass the path as-is from the client because
            //it may contain surrogate IDs (=indexes in the JSON array) or send lookups for the ID field.
            ChangeSet changes = new ChangeSet();
            // Unlike inserts, the change carries both the old and the new record. ProcessUpdates
            // receives it before any event runs.
            changes.AddChange(ChangeType.Update, path, pathExpr, oldData, data);

            if (fireUpdates)
                host.ProcessUpdates(source, changes);



            //Raise Update Event
            IDataSource data2 = data;

            ActionReturn ret;

            // The Update event and then the Change event both get the path from GetEventSafePath
            // instead of pathExpr. The first failed result is returned, and the later steps are
            // skipped.
            ret = RaiseEvent(ignoreWarnings, ctype.UpdateEvent, data.SchemaElementName, XmlFileQuery.GetEventSafePath(data, path), oldData, ref data2);
            if (ret != null && !ret.Successful)
                return ret;

            ret = RaiseEvent(ignoreWarnings, ctype.ChangeEvent, data.SchemaElementName, XmlFileQuery.GetEventSafePath(data, path), oldData, ref data2);
            if (ret != null && !ret.Successful)
                return ret;

            // Runs only when the type lists foreign link references, has a display expression and
            // the new data holds a value for it. Records elsewhere whose link fields show this
            // record's title are then rewritten with GetTitle(data). It is not reached when an
            // event fails.
            if (!string.IsNullOrEmpty(ctype.FLinkRefs) && ctype.DisplayExpression != null && data.GetChildData(ctype.DisplayExpression) != null)
            {
                ProcessForeignLinkUpdate(source, pathExpr, ctype, XmlInfoSet.GetTitle(data));
            }

            return null;
        }

        /// <summary>
        /// FLinkRefs is a comma-separated list of Table.Column entries. For each entry, a back-link
        /// query from pathExpr loads only that column. Each linked record's value is then rebuilt
        /// with the new title and its old link path, and saved with events off. Global
        /// permissioning is switched off for the whole run and restored in finally, even when
        /// something throws.
        /// </summary>
        private void ProcessForeignLinkUpdate(IQuerySourceSession database, CPathExpression pathExpr, Schema.ComplexType ctype, string newTitle)
        {
            //Update any bound records
            //Iterate through each bound value and perform the actual update

            //Simple updaring of links, don't care about permissions or events
            bool fPermEnabled = Radeo.Utilities.Utility.ActionSender.PermissioningEnabled;
            try
            {
                Radeo.Utilities.Utility.ActionSender.PermissioningEnabled = false;
                Schema schema;
                string schemaVersion;

                ((ISchemaSource)database).GetQueryResultSchema(out schema, out schemaVersion);

                // Example: "Orders.Customer,Invoices.Client" gives two queries. An empty entry,
                // such as the one after a trailing comma, is skipped.
                string[] vals = ctype.FLinkRefs.Split(',');
                List<CPathExpression> fLinkPaths = new List<CPathExpression>();

                foreach (string fLinkEntry in vals)
                {
                    if (fLinkEntry == "")
                        continue;

                    string tableName = fLinkEntry.Split('.')[0];
                    string colName = fLinkEntry.Split('.')[1];


                    QuerySource.QueryRequestDetails request = new QuerySource.QueryRequestDetails();

                    request.GetBackLinks = true;
                    request.ForeignTable = schema.FindElement(tableName);
                    // Double quotes are removed from the column name. The same unquoted name is
                    // used both as the field to load and as the field to rewrite.
                    request.ForeignField = Radeo.Utilities.Utility.RemoveDoubleQuotes(colName);
                    request.Fields = new FieldReference[] { new FieldReference(request.ForeignField) };

                    IDataSourceSequence foreignLinkNodes = host.RunSnapshotQuery(database.StartSession(), pathExpr, request) as IDataSourceSequence;
                    // Progress is shown only for more than 50 linked records, and only when a
                    // FormStatus exists. The sub-target bounds are set to -1.
                    if (foreignLinkNodes != null && foreignLinkNodes.Count > 50 && Radeo.Utilities.Utility.ActionSender.FormStatus != null)
                    {
                        Radeo.Utilities.Utility.ActionSender.FormStatus.RemainingInPost = 1d;
                        Radeo.Utilities.Utility.ActionSender.FormStatus.UserStatus = "Updating links...";
                        Radeo.Utilities.Utility.ActionSender.FormStatus.SubTargetStart = -1d;
                        Radeo.Utilities.Utility.ActionSender.FormStatus.SubTargetEnd = -1d;
                        Radeo.Utilities.Utility.ActionSender.FormStatus.Update(false);
                    }

                    int q = 0;

                    if (foreignLinkNodes != null)
                    {
                        foreach (IDataSourceNode data2 in foreignLinkNodes)
                        {
                            try
                            {
                                data2.GetChanges(true);
                                object o = data2.GetChildData(request.ForeignField);
                                if (o != null)
                                {
                                    // Only the display part of the link changes. The path part is
                                    // taken from the existing value, so the link still points at
                                    // the same record.
                                    data2.InternalSet(request.ForeignField, Schema.MakeForeignLinkField(newTitle, Schema.GetForeignLinkFieldPath(o.ToString())));

                                    //Perform the updateON THE SAME database and source
                                    UpdateDetails updateConfig = new UpdateDetails();
                                    updateConfig.FireEvents = false;
                                    // Each update opens a new session on the same database, with
                                    // FireEvents false and no ignored warnings.
                                    database.StartSession().UpdateAction.ExecuteUpdate(data2.Path, data2.GetChanges(true), new string[0], false, updateConfig);
                                }

                                if (foreignLinkNodes.Count > 50 && Radeo.Utilities.Utility.ActionSender.FormStatus != null)
                                {
                                    // The percentage is q / (Count − 1) × 100, rounded. Example:
                                    // with 101 records the first gives 0, the 51st gives 50 and
                                    // the last gives 100. q advances only when the record's try
                                    // block completes, so records that throw do not move progress.
                                    Radeo.Utilities.Utility.ActionSender.FormStatus.RemainingInPost = (int)Math.Round((1.0 * q / (foreignLinkNodes.Count - 1)) * 100, 0);
                                    Radeo.Utilities.Utility.ActionSender.FormStatus.UserStatus = "Updating links...";
                                    Radeo.Utilities.Utility.ActionSender.FormStatus.Update(false);
                                }
                                q++;
                            }
                            catch (Exception e)
                            {
                                // Each record's failure is traced and swallowed, so one bad record
                                // does not stop the rest of the links from updating.
                                host.DebugTrace("DbAdapter", "Error updating foreign link value: " + e.ToString());
                            }
                        }
                    }
                }
            }
            finally
            {
                Radeo.Utilities.Utility.ActionSender.PermissioningEnabled = fPermEnabled;
            }
        }

        /// <summary>
        /// Cascade deletes to child elements
        /// </summary>
        /// <param name="data">The original snapshot obtained from the path</param>
        /// <param name="path"></param>
        /// <param name="ctype"></param>
        /// <param name="ignoreWarnings"></param>
        /// <param name="delCallback">Callback to call to perform the actual deletion</param>
        /// <param name="root">Set to true for initial all. Used to distinguish between cascading deletions and the initial delete request</param>
        /// <param name="deleteBecauseOfMove">True if delete called to remove the original record during a Move Request</param>
        public void CascadeDelete(IDataSourceSequence sourceData, string path, CPathExpression pathExpr, Schema.ComplexType ctype, string[] ignoreWarnings, DeleteHandler delHand , bool deleteBecauseOfMove, bool noEvents)
        {
            // The public entry point. It marks the call as root and lets the delete handler run at
            // every level of the cascade.
            CascadeDelete(sourceData, path, pathExpr, ctype, ignoreWarnings, delHand, true, false, deleteBecauseOfMove, noEvents);
        }
        /// <summary>
        /// For each record at this level the order is: pre-delete events, recursion into child
        /// collections, then one delete-handler call for the whole level, then post-delete events.
        /// A parent's pre-delete event therefore fires before its children's, while its delete and
        /// post events come after theirs. Any exception is rethrown with its stack trace kept.
        /// </summary>
        public void CascadeDelete(IDataSource sourceData, string path, CPathExpression pathExpr, Schema.ComplexType ctype, string[] ignoreWarnings, DeleteHandler delHand, bool root, bool delHandOnRootOnly, bool deleteBecauseOfMove, bool noEvents)
        {
            try
            {
                FieldReference[] reqFields = new FieldReference[] { new FieldReference(ctype.PrimaryKey.Field1) };

                List<FieldReference> reqList = new List<FieldReference>();
                reqList.Add(new FieldReference(ctype.PrimaryKey.Field1));

                //Build list of non primitive fields if child deletes are to be done.
                bool childDeletes = false;
                // Without given data, a Count aggregate is requested for every non-primitive
                // field. Each loaded row then says how many children it has, and the child loop
                // below recurses only where that count is above zero.
                if (sourceData == null)
                {
                    foreach (Schema.ElementField field in ctype.GetNonPrimitiveFields())
                    {
                        FieldReference fr = new FieldReference(field.Name);
                        fr.AggregateType = AggregateType.Count;
                        reqList.Add(fr);
                        childDeletes = true;
                    }
                }

                IDataSourceSequence idList = null;
                IDataSource oldData = null;

                // Shortcut: when the path already names one ID and no child counts are needed, no
                // query runs. A one-field node built from that ID stands for the record. Example:
                // a type without child collections at a path with an ID predicate.
                if (pathExpr.GetLastPathItem().GetIDPredicate() != null && childDeletes == false)
                {
                    //Happy path
                    oldData = new XmlInfoSet();
                    ((XmlInfoSet)oldData)["ID"] = pathExpr.GetLastPathItem().GetIDPredicate();
                }
                else
                {
                    // Otherwise the given data is used, or a snapshot query loads the key plus
                    // child counts. The result may be a single node or a sequence.
                    oldData = sourceData == null ? host.RunSnapshotQuery(source.StartSession(), pathExpr, reqList.ToArray() /* only load primitive fields... */) : sourceData;
                    idList = oldData as IDataSourceSequence;
                }

                //The path does point to an individual node:
                if (oldData is IDataSourceNode)
                {
                    XmlSequence xs = new XmlSequence();
                    xs.Add((IDataSourceNode)oldData);
                    idList = xs;
                }

                // Delete permission for the whole path is checked once here.
                // PerformDeleteAndRaiseEvents checks again for the call that actually deletes.
                if (checkPermissions)
                {
                    bool fTree = false;
                    AccessFlags access = host.GetSecurityManager().GetPermissions(source, ref pathExpr, ctype, out fTree, false);

                    if (!access.Delete)
                    {
                        host.DebugTrace("Security", "Access to " + ctype.Name + " at " + pathExpr.ToString());
                        throw new ApplicationException("Access Denied: You do not have permission to delete the specified entries.");
                    }

                    if (!access.WorkflowExclusion)
                    {
                        host.VerifyWorkflowExclusion(ctype, pathExpr, null);
                    }
                }

                // Pre-delete events run per record, on a copy of the path whose ID predicate is
                // set to that record's ID. A failing event throws, so nothing at this level or
                // below has been deleted yet.
                if (!noEvents)
                {
                    foreach (IDataSourceNode idListItem in idList)
                    {
                        CPathExpression path2 = pathExpr.Clone();
                        path2.GetLastPathItem().GetPredicate().Replace("ID", idListItem.GetChildData("ID"));

                        try
                        {
                            PerformDeleteAndRaiseEvents(path2.ToString(), path2, idListItem, ignoreWarnings, delHand, ctype, true, false, false, deleteBecauseOfMove, null);
                        }
                        catch (Exception e)
                        {
                            Radeo.Utilities.Utility.PreserveStackTrace(e);
                            throw e;
                        }
                    }
                }

                // Progress is set only by the root call at ScriptLevel 1, and only when a
                // sub-target range is set. Example: SubTargetStart 20, SubTargetEnd 60 and 8
                // records give 5 per record. The bar starts at 20 and reaches 60 after the last
                // record.
                double perEntry = 0.0;
                if (root)
                {
                    if (Radeo.Utilities.Utility.ActionSender.ScriptLevel == 1)
                    {
                        if (Radeo.Utilities.Utility.ActionSender.FormStatus != null && Radeo.Utilities.Utility.ActionSender.FormStatus.SubTargetStart > 0)
                        {
                            perEntry = 1.0 * (Radeo.Utilities.Utility.ActionSender.FormStatus.SubTargetEnd - Radeo.Utilities.Utility.ActionSender.FormStatus.SubTargetStart) / idList.Count;
                        }
                        if (Radeo.Utilities.Utility.ActionSender.FormStatus != null && perEntry != 0)
                        {
                            Radeo.Utilities.Utility.ActionSender.FormStatus.RemainingInPost = Radeo.Utilities.Utility.ActionSender.FormStatus.SubTargetStart;
                            Radeo.Utilities.Utility.ActionSender.FormStatus.Update(false);
                        }
                    }
                }

                foreach (IDataSourceNode idListItem in idList)
                {
                    if (root && Radeo.Utilities.Utility.ActionSender.ScriptLevel == 1 && perEntry != 0 && Radeo.Utilities.Utility.ActionSender.FormStatus != null)
                    {
                        Radeo.Utilities.Utility.ActionSender.FormStatus.RemainingInPost += perEntry;
                        Radeo.Utilities.Utility.ActionSender.FormStatus.UserStatus = Radeo.Utilities.Utility.ActionSender.FormStatus.UserStatus;
                        Radeo.Utilities.Utility.ActionSender.FormStatus.Update(false);
                    }

                    CPathExpression path2 = pathExpr.Clone();
                    path2.GetLastPathItem().GetPredicate().Replace("ID", idListItem.GetChildData("ID"));

                    foreach (Schema.ElementField field in ctype.GetNonPrimitiveFields())
                    {
                        // A child collection is descended into only when its loaded count is an
                        // int above zero. The child path is this record's path plus the field
                        // name, and the child type comes from the field. Child calls pass root
                        // false, so they do not touch progress.
                        if (idListItem.GetChildData(field.Name) is int && (int)idListItem.GetChildData(field.Name) > 0)
                        {
                            //Get the value...
                            IDataSource value = null;

                            if (source != null)
                                value = idListItem.GetChildData(field.Name) as IDataSource;

                            CPathExpression path3 = path2.Clone();
                            path3.AddPath(field.Name);
                            CascadeDelete(value, path3.ToString(), path3, ctype.OwnerSchema.FindElement(field.ComplexType), ignoreWarnings, delHand, false, delHandOnRootOnly, deleteBecauseOfMove, noEvents);
                        }
                    }

                }

                //Now delete the parent - after deleting all the child elements!
                if (delHand != null)
                {
                    // With delHandOnRootOnly only the root call deletes; otherwise every level
                    // does. The handler runs once per level with the unnarrowed path and the whole
                    // id list, after all children have been handled.
                    if ((delHandOnRootOnly && root) || !delHandOnRootOnly)
                    {
                        try
                        {
                            PerformDeleteAndRaiseEvents(pathExpr.ToString(), pathExpr, null, ignoreWarnings, delHand, ctype, false, true, false, deleteBecauseOfMove, idList);
                        }
                        catch (Exception e)
                        {
                            Radeo.Utilities.Utility.PreserveStackTrace(e);
                            throw e;
                        }
                    }
                }

                // Post-delete events run per record after the delete. Each one also sends a Delete
                // change to the host when fireUpdates is on.
                if (!noEvents)
                {
                    foreach (IDataSourceNode idListItem in idList)
                    {
                        CPathExpression path2 = pathExpr.Clone();
                        path2.GetLastPathItem().GetPredicate().Replace("ID", idListItem.GetChildData("ID"));

                        try
                        {
                            PerformDeleteAndRaiseEvents(path2.ToString(), path2, idListItem, ignoreWarnings, delHand, ctype, false, false, true, deleteBecauseOfMove, null);
                        }
                        catch (Exception e)
                        {
                            Radeo.Utilities.Utility.PreserveStackTrace(e);
                            throw e;
                        }
                    }
                }
            }
            catch (Exception err)
            {
                Radeo.Utilities.Utility.PreserveStackTrace(err);
                throw err;
            }
        }



        /// <summary>
        /// The three flags select which stage runs, and callers here turn on one at a time. Events
        /// are skipped when the path starts with ActionSender.DeletingPath. That is a plain string
        /// prefix test, so records under a path already being deleted do not raise their own
        /// events.
        /// </summary>
        private void PerformDeleteAndRaiseEvents(string path, CPathExpression pathExpr, IDataSourceNode data, string[] ignoreWarnings, DeleteHandler delHand, Schema.ComplexType ctype, bool preEvent, bool doDelete, bool postEvent, bool deleteBecauseOfMove, IDataSourceSequence idList)
        {
            if (doDelete && checkPermissions)
            {
                bool fTree = false;
                AccessFlags access = host.GetSecurityManager().GetPermissions(source,ref pathExpr, ctype, out fTree, false);

                if (!access.Delete)
                {
                    host.DebugTrace("Security", "Access to " + ctype.Name + " at " + pathExpr.ToString());
                    throw new ApplicationException("Access Denied: You do not have permission to delete the specified entries.");
                }

                if (!access.WorkflowExclusion)
                {
                    host.VerifyWorkflowExclusion(ctype, pathExpr, null);
                }
            }






            IDataSource data2 = null;
            ActionReturn ret = null;

            if (preEvent)
            {
				if (Radeo.Utilities.Utility.ActionSender.DeletingPath == null || (Radeo.Utilities.Utility.ActionSender.DeletingPath != null &&  !path.StartsWith(Radeo.Utilities.Utility.ActionSender.DeletingPath)))
				{
					ret = RaiseEvent(ignoreWarnings, ctype.DeleteEvent, ctype.Name, pathExpr, data, ref data2);
					if (ret != null && !ret.Successful)
						throw ret;
				}
            }

            if (doDelete)
            {
                try
                {
                    // Any exception from the handler is turned into an ActionReturn with an
                    // "Unable to Delete" warning that keeps the original exception, and that
                    // ActionReturn is thrown. Callers therefore see an ActionReturn instead of the
                    // handler's own exception type.
                    delHand(pathExpr.ToString(true), ctype, deleteBecauseOfMove, idList);
                }
                catch (Exception e)
                {
                     ActionReturn duplicateReturn = new ActionReturn();
                    duplicateReturn.AddWarning("Unable to Delete", "Delete failed: " + e.Message, e);
                    throw duplicateReturn;
                }
            }

            // The post-delete event runs before the change set is built. A failing event throws,
            // so no Delete change reaches the host for that record. The change carries the old
            // record and no new data.
            if (postEvent)
            {
				if (Radeo.Utilities.Utility.ActionSender.DeletingPath == null || (Radeo.Utilities.Utility.ActionSender.DeletingPath != null && !path.StartsWith(Radeo.Utilities.Utility.ActionSender.DeletingPath)))
				{
					ret = RaiseEvent(ignoreWarnings, ctype.PostDeleteEvent, ctype.Name, pathExpr, data, ref data2);
					if (ret != null && !ret.Successful)
						throw ret;
				}

				//Generate the change sistene. Pass the full path for the change entry, as well as the full path
				//so event handlers have access to the full path and that doesn't require fixing
				//in the adapter layer for inserts and updates. We can't pass the path as-is from the client because
				//it may contain surrogate IDs (=indexes in the JSON array) or send lookups for the ID field.
				ChangeSet changes = new ChangeSet();
				changes.AddChange(ChangeType.Delete, path, pathExpr, data, null);

				if (fireUpdates)
					host.ProcessUpdates(source, changes);
			}
        }


        /// <summary>
        /// Processes event logic and raises events
        /// </summary>
        /// <param name="ignoreWarnings"></param>
        /// <param name="eventToFire"></param>
        /// <param name="ctype"></param>
        /// <param name="path"></param>
        /// <param name="oldData"></param>
        /// <param name="newData"></param>
        /// <returns></returns>
        public ActionReturn RaiseEvent(string[] ignoreWarnings, BusinessEventImpl eventToFire, string ctype, CPathExpression path, IDataSourceNode oldData, ref IDataSource newData)
        {
            // Null means "carry on": events are disabled, or the host has no handler for this
            // event. Otherwise the event input is built from the path text, the old data and the
            // new data cast to a node. When the host reports cancel, the returned result is marked
            // unsuccessful.
            if (!this.fireEvents)
                return null;

            IDataSourceNode eventDataNode = null;
            ActionReturn ret = null;

            if (host.IsEventHandled(eventToFire))
            {
                bool cancel;
                IDataSource eventInput = eventToFire.GenerateInput(path == null ? null : path.ToString(true), oldData, newData as IDataSourceNode);
                eventInput.Path = path == null ? null : path.ToString(true);
                ret = host.FireEvent(eventToFire, path, eventInput, out cancel, ignoreWarnings);
                eventDataNode = ret.Data as IDataSourceNode;

                if (cancel)
                {
                    ret.Successful = false;
                    return ret;
                }
            }

            return ret;
        }


        /// <summary>
        /// Walks the fields in sorted order and reports primitive, non-calculated, non-optional
        /// fields with no value, putting the field title in place of "$". A specific warning is
        /// added while warnCount is 0 to 3, so at most four fields are named. Example: with six
        /// missing fields, fields one to four are reported, the fifth adds the summary warning and
        /// returns, and the sixth is never looked at. Null means nothing is missing.
        /// </summary>
        private ActionReturn CheckMandatoryFields(IDataSourceNode node, Schema.ComplexType ctype)
        {
			//We're only reporting the first few errors found because this is displayed
			//in a dialog box and the user must go back to the form and correct the zxception.
			//It's not a big deal if the are more than 3 errors in a new entry (for now).

            int warnCount = 0;
			ActionReturn validationResult = new ActionReturn();

            foreach (Schema.ElementField element in ctype.GetSortedFields())
            {
                if (element.IsTypePrimitive && !element.IsCalculated && !element.Optional && (node.GetChildData(element.Name) == null))
                {
                    if (warnCount > 3)
                    {
						validationResult.AddWarning(Radeo.Utilities.Utility.ToString(XmlFileDb.Constants.ErrorFieldMissing3),
							Radeo.Utilities.Utility.ToString(XmlFileDb.Constants.ErrorFieldMissing4), null);
						return validationResult;
                    }
                    validationResult.AddWarning(Radeo.Utilities.Utility.ToString(XmlFileDb.Constants.ErrorFieldMissing1).Replace("$",element.GetTitle()),
						Radeo.Utilities.Utility.ToString(XmlFileDb.Constants.ErrorFieldMissing2).Replace("$",element.GetTitle()), null);
                    warnCount++;
                }
            }

            if (warnCount == 0)
                return null;


            return validationResult;
        }
        /// <summary>
        /// Inserts run the mandatory-field check first, and its failure returns before the validate
        /// event is raised. The validate event runs only if the host handles it. A successful event
        /// result whose UnTypedData is a data source replaces the caller's node.
        /// </summary>
        public ActionReturn ValidateNode(IDataSourceNode oldData, ref IDataSourceNode node, CPathExpression path, string[] ignoredWarnings, bool updateInsert)
        {
            //No event handler was defined... Perform base adapter validation:
            //- No NULL values in mandatory fields
            //- Field lengths are observed

            Schema.ComplexType ctype = node.Schema.FindElement(node.SchemaElementName);

            if (ctype == null)
                return null; //Nothing to do - this error will be caught ultimately by the database adapter.

            if (!updateInsert)
            {
                //Verify mandatory fields for inserts
                ActionReturn result = CheckMandatoryFields(node, ctype);
                if (result != null)
                    return result;
            }

            if (!host.IsEventHandled(ctype.ValidateEvent))
                return null;

            IDataSource newData = node;
            ActionReturn edResult = RaiseEvent(ignoredWarnings, ctype.ValidateEvent, node.SchemaElementName, path, null, ref newData);

            if (edResult != null && !edResult.Successful)
                return edResult;

            if (edResult != null && edResult.UnTypedData is IDataSource)
                node = edResult.UnTypedData as IDataSourceNode;

            return null;
        }


        /// <summary>
        /// The BLOB file is opened for reading with ReadWrite sharing only to prove it can be
        /// opened. The stream is closed in finally, and the returned FileData refers to the file by
        /// name. With getFileSnapshot, the file is first copied to a host temp file and that copy
        /// is returned. filename is the display name used in messages and on the FileData, not the
        /// path on disk.
        /// </summary>
        private FileData RequestFile(Schema schema, CPathExpression path, string fieldName, string contentType, string filename, bool getFileSnapshot)
        {
            string fileName = this.GetFolderForBlobPath(schema, path, null, fieldName);
            FileStream str = null;
            bool snapshotMayBeCreated = false;
            try
            {
                str = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Internal error: The file " + filename + " could not be opened (" + ex.Message + ")");
            }
            try
            {
                string fileNameToUse = fileName;
                if (getFileSnapshot)
                {
                    try
                    {
                        string tempFileName = host.GetTempFileName();
                        File.Copy(fileNameToUse, tempFileName);
                        fileNameToUse = tempFileName;
                    }
                    catch (Exception ex)
                    {
                        throw new ApplicationException("Internal error: The file " + filename + " could not be copied (" + ex.Message + ")");
                    }
                }
                return new FileData(fileNameToUse, false)
                {
                    ContentType = contentType,
                    FileName = filename
                };
            }
            finally
            {
                if (str != null)
                    str.Close();
            }
        }

        public void ProcessFileRequests(IDataSource data, QuerySource.QueryRequestDetails request)
        {
            //Build a complete list of wanted fields
            List<FieldReference> wantedFields = request.Fields == null ? new List<FieldReference>() : new List<FieldReference>(request.Fields);

            if (wantedFields.Count == 0)
            {
                if (!request.DownloadFileData)
                    return;

                if (data.SchemaElementName == null)
                    throw new ApplicationException("Unable to retrieve file data: the record is missing schema information");

                Schema.ComplexType ctype = data.Schema.FindElement(data.SchemaElementName);
                //Get all fields to be downloaded

                wantedFields.Add(new FieldReference("ID"));
                foreach (Schema.ElementField f in ctype.Fields.Values)
                {
                    FieldReference fr = new FieldReference(f.Name);
                    if (f.SpecialField == Schema.ElementField.SpecialFieldOptions.BLOBData)
                    {
                        fr.DownloadBLOBData = FieldReference.BlobAction.AsFileData;
                        wantedFields.Add(fr);
                    }
                    else if (f.IsTypePrimitive)
                        wantedFields.Add(fr);
                }
            }

            // A single node or a sequence is gathered into one list. Null data leaves it empty, so
            // the loops below do nothing.
            XmlSequence nodes = new XmlSequence(false);
            if (data is IDataSourceNode)
                nodes.Add(data);
            else if (data != null)
                nodes.AddRange(data as IDataSourceSequence);

            bool found = false;
            //Find ID field if selected!
            foreach (FieldReference fr in wantedFields)
            {
                if (fr.FieldName == "ID")
                    found = true;

                //We only care about BLOB file requests!!
                if (fr.DownloadBLOBData != FieldReference.BlobAction.AsFileData)
                    continue;

                foreach (IDataSourceNode node in nodes)
                {
                    //Check for supported field type!

                    object obj = node.GetChildData(fr.FieldName);
                    if (obj is FileData)
                        continue;

                    if (obj == null)
                        continue;

                    string contentType = null, filename = null;
                    if (!string.IsNullOrEmpty(obj.ToString()))
                    {
                        ParseFileData(obj.ToString(), out contentType, out filename);

                        //Get path for file
                        CPathExpression path = request.Path.Clone();
                        Schema.ComplexType ct = path.GetCType(data.Schema);
                        // When the request path gives no primary-key value, its predicates are
                        // replaced with the current node's key. Each node in a sequence result
                        // then reads from its own folder. The path is cloned per node, so this
                        // change does not carry over to the next node.
                        if (path.GetLastPathItem().GetPredicate().GetValue(ct.PrimaryKey.Field1) == null)
                        {
                            path.GetLastPathItem().ClearPredicates();
                            path.GetLastPathItem().GetPredicate().AddPredicate(ct.PrimaryKey.Field1, node.GetChildData(ct.PrimaryKey.Field1));
                        }

                        node.InternalSet(fr.FieldName, RequestFile(node.Schema, path, fr.FieldName, contentType,filename,request.DownloadFileAsSnapshot));
                    }
                    else
                    {
                        node.InternalSet(fr.FieldName, null);
                    }
                }
            }
        }
        
        /// <summary>
        /// Returns content type and file name from text stored in the
        /// database... in the format filename@!@content_type_with_underscores
        /// eg report.doc@!@text_html will yield
        /// report.doc and text/html
        /// </summary>
        public void ParseFileData(string data, out string contentType, out string filename)
        {
            // Exactly two parts are required. A value with no separator, or with two separators,
            // gives null for both outputs. Every "_" in the type part becomes "/".
            // GetTextValueForFileStream writes the form this method reads.
            string[] parts = data.Split(new string[] { "@!@" }, StringSplitOptions.None);
            if (parts.Length == 2)
            {
                filename = data.Split(new string[] { "@!@" }, StringSplitOptions.None)[0];
                contentType = data.Split(new string[] { "@!@" }, StringSplitOptions.None)[1].Replace("_", "/");
            }
            else
            {
                filename = null;
                contentType = null;
            }
        }



        /// <summary>
        /// Get the folder for BLOBs on the server for the given node
        /// </summary>
        /// <param name="schema"></param>
        /// <param name="path"></param>
        /// <param name="node"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public string GetFolderForBlobPath(Schema schema, CPathExpression path, IDataSourceNode node, string fieldName)
        {
            // Example: folder "…/Task/9/" and field "Attachment" give "…/Task/9/Attachment.dat".
            // The folder call also creates the directory.
            return Path.Combine(this.GetFolderForBlobPath(schema, path, node), fieldName) + ".dat";
        }
		/// <summary>
		/// Where do we have for files?
		/// This must point at:
		/// a) Root of the database object in our array where we store these
		/// b) At the root of the service being found
		/// c) Contain folders for the types, wneat the instances are and field 
		/// </summary>
		public string DocumentRootFolder = null;

        /// <summary>
        /// Walks the path from schema.Root, and each item's name must be a field of the current
        /// type, or null is returned. The folder is the last type's name and then a key. Only the
        /// last item's key is used, so records of one type share a folder tree whatever their
        /// parents. The key comes from the last predicate or, when that is missing, from the node.
        /// Without either an exception is thrown. The result is combined with DocumentRootFolder,
        /// checked to lie inside it and created.
        /// </summary>
        public string GetFolderForBlobPath(Schema schema, CPathExpression path, IDataSourceNode node)
        {
            string documentFolder = DocumentRootFolder;

            StringBuilder relPath = new StringBuilder();
            Schema.ComplexType curType = schema.Root;
            string dataKey = null;
            int i = 0;
            foreach (CPathItem pathItem in path.Path)
            {
                i++;
                Schema.ElementField fld = curType.FindField(pathItem.Name);
                if (fld == null)
                    return null;

                curType = schema.FindElement(fld.ComplexType);
                string keyName = curType.PrimaryKey.Field1;

                object val = pathItem.Predicate == null ? null : pathItem.Predicate.GetValue(keyName);
                if (val != null && i == path.Path.Length)
                    dataKey = val.ToString();
            }
            // For an empty path the loop does not run, and the root type's name is used.
            relPath.Append(curType.Name + Path.DirectorySeparatorChar);

            if (dataKey != null)
                relPath.Append(dataKey + Path.DirectorySeparatorChar);

            // The node's key is used only when the last path item has no predicate items. A path
            // that carries a key always takes precedence over the node.
            if (node != null && (path.GetLastPathItem().GetPredicate() == null || path.GetLastPathItem().GetPredicate().Items == null))
            {
                string keyCol = node.Schema.FindElement(node.SchemaElementName).PrimaryKey.Field1;
                relPath.Append(node.GetChildData(keyCol).ToString() + Path.DirectorySeparatorChar);
            }
            else
            {
                if (dataKey == null)
                    throw new ApplicationException("The path did not contain an ID predicate. The file management functionality requires ID predicates for database operations.");
            }

            if (documentFolder == null)
                throw new ApplicationException("The DocumentRootFolder is not configured. Internal error.");

            try
            {
                string baseFolder = documentFolder;
                documentFolder = Path.Combine(documentFolder, relPath.ToString());
                // Rejects a combined folder that resolves outside DocumentRootFolder, for example
                // when a type name or key contains "..". Because this sits inside the try, that
                // rejection surfaces as the "Invalid paths" exception below.
                if (!IsWithinFolder(baseFolder, documentFolder))
                    throw new ApplicationException("The document path is outside the document root folder.");
            }
            catch (Exception)
            {
                throw new ApplicationException("Invalid paths when creating document path: " + documentFolder + " -- " + relPath.ToString());
            }

            try
            {
                Directory.CreateDirectory(documentFolder);
            }
            catch (Exception er)
            {
                throw new ApplicationException("Unable to create the document upload folder '" + documentFolder + "': " + er.Message, er);
            }

            return documentFolder;
        }

        /// <summary>
        /// Both paths are made absolute, and an empty string counts as the current directory. The
        /// base gets exactly one trailing separator, so "C:\docs2\x" is not treated as inside
        /// "C:\docs". The comparison ignores case. A folder equal to the base itself fails, because
        /// it lacks the trailing separator.
        /// </summary>
        private static bool IsWithinFolder(string baseFolder, string folder)
        {
            string fullBase = Path.GetFullPath(baseFolder.Length == 0 ? "." : baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullFolder = Path.GetFullPath(folder.Length == 0 ? "." : folder);
            return fullFolder.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes out the file to the ASP.NET solution disk
        /// </summary>
        /// <param name="path"></param>
        /// <param name="field"></param>
        /// <param name="file"></param>
        public void ProcessFileOperation(CPathExpression path, IDataSourceNode node, Schema.ElementField field, ICelFileStream file, FileOperation op)
        {
            // A null file means nothing to write, except for Delete. The folder is resolved, and
            // created, even for a delete. A path that does not match the schema gives null and
            // makes this a no-op.
            if (op != FileOperation.Delete && file == null)
                return;

            Schema schema = field.Parent.OwnerSchema;
            string documentFolder = GetFolderForBlobPath(schema, path, node);

            if (documentFolder == null)
                return;

            long total = 0;

            string fileName = field.Name + ".dat";
            // Deletes the field's .dat file. File.Delete raises no error when the file does not
            // exist.
            if (op == FileOperation.Delete)
            {
                File.Delete(Path.Combine(documentFolder, fileName));
                return;
            }

            // Insert and Update both create or overwrite the file. When the incoming stream is
            // null an empty file is left. Otherwise the incoming stream is disposed once its bytes
            // are copied.
            FileStream fs = null;
            fs = File.Create(Path.Combine(documentFolder, fileName));
            if (file.FileStream != null)
            {
				try
				{
					Radeo.Utilities.Utility.CopyStream(file.FileStream,fs,null,file.FileStream.Length);
				}
				finally
				{
					file.FileStream.Dispose();
					fs.Close();
				}
            }
			fs.Close();
        }

        public string GetTextValueForFileStream(ICelFileStream fs)
        {
            string val = Path.GetFileName(fs.SuggestedName) + "@!@" + fs.ContentType.Replace("/", "_");
            return val;
        }


        /// <summary>
        /// Runs the file operation for every BLOB field of the type. With a null node the stream is
        /// null, so only Delete does anything. The file is written before the stream value is
        /// swapped for its encoded text, because the swap drops the record's reference to the
        /// stream.
        /// </summary>
        public void CheckForFileData(CPathExpression path, IDataSourceNode node, Schema.ComplexType ctype, FileOperation op, bool replaceValue)
        {
            foreach (Schema.ElementField field in ctype.Fields.Values)
            {
                if (field.SpecialField == Schema.ElementField.SpecialFieldOptions.BLOBData) //BLOBDATA
                {
                    //Get the value

                    ICelFileStream fs = node == null ? null : node.GetChildData(field.Name) as ICelFileStream;
                    ProcessFileOperation(path, node, field, fs, op);
                    if (fs != null && replaceValue)
                        node.InternalSet(field.Name, GetTextValueForFileStream(fs)); //Replace the value with a type & filename mix
                }
            }
        }

        public class DuplicateKeyException : ApplicationException
        {
            public DuplicateKeyException(string message)
                : base(message)
            {
            }

            public DuplicateKeyException(string message, Exception inner)
                : base(message, inner)
            {
            }
        }

        private enum CascadeDeleteType
        {
            PreEvent,
            PostEvent,
            DeleteNodes
        }

        /// <summary>
        /// Merges, uses no context path and raises no events. The overload closes the reader when
        /// done.
        /// </summary>
        public void LoadTransactionFile(IQuerySourceSession sess, List<string> errors, string tempFile)
        {
            StreamReader reader = new StreamReader(tempFile);
            LoadTransactionStream(sess, errors, reader, true, null, false);
        }
        public StringBuilder MarshalTransaction(TransactionOperations op, CPathExpression path, IDataSourceNode node, bool deep, string ctype, string[] ignoreWarnings)
        {
            return MarshalTransaction(op, path, node, deep, ctype, ignoreWarnings, null);
        }

        /// <summary>
        /// Each record holds Op, Path, Deep, CType, an optional IgWarn and Data. Of these,
        /// LoadTransactionStream reads Op, Path, Deep, CType, IgWarn and Data; Date, User and
        /// Machine are written but not read there. A deep record writes the whole node's text. A
        /// shallow one writes each non-null primitive value as an element, turns FileData into a
        /// string and leaves nested data sources out.
        /// </summary>
        public StringBuilder MarshalTransaction(TransactionOperations op, CPathExpression path, IDataSourceNode node, bool deep, string ctype, string[] ignoreWarnings, string overrideUser)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<Txn Date=\"" + DateTime.Now.ToString() + "\" User=\"" + Radeo.Utilities.Utility.ActionSender.UserName + "\">\r\n");
            sb.Append("\t<Machine>" + Environment.MachineName + "</Machine>\r\n");
            sb.Append("\t<Op>" + op.ToString() + "</Op>\r\n");
            sb.Append("\t<Path>" + path.ToString() + "</Path>\r\n");
            sb.Append("\t<Deep>" + deep.ToString() + "</Deep>\r\n");
            sb.Append("\t<CType>" + ctype + "</CType>\r\n");
            if (ignoreWarnings != null && ignoreWarnings.Length > 0)
                sb.Append("\t<IgWarn>" + string.Join(",", ignoreWarnings) + "</IgWarn>\r\n");
            if (node != null)
            {
                // The override user is written into the passed node itself, not into a copy. The
                // caller's node keeps _CreatedBy and _ModifiedBy afterwards.
                if (overrideUser != null)
                {
                    node.InternalSet("_CreatedBy", overrideUser);
                    node.InternalSet("_ModifiedBy", overrideUser);
                }

                if (node is XmlInfoSet)
                    ((XmlInfoSet)node).Name = null;

                if (deep)
                    sb.Append("<Data>\r\n" + node.ToString() + "</Data>\r\n");
                else
                {
                    sb.Append("\t<Data>\r\n");
                    // Each dictionary key becomes an element name and each value is passed through
                    // XmlInfoSet.XmlValue.
                    foreach (DictionaryEntry field in node.GetDictionaryEnumerable())
                        if (field.Value != null && !(field.Value is IDataSource))
                        {
                            if (field.Value is FileData)
                                sb.Append("\t\t<" + field.Key.ToString() + ">" + XmlInfoSet.XmlValue(((FileData)field.Value).ConvertToString()) + "</" + field.Key + ">\r\n");
                            else
                            {
                                sb.Append("\t\t<" + field.Key.ToString() + ">" + XmlInfoSet.XmlValue(field.Value) + "</" + field.Key + ">\r\n");
                            }
                        }
                    sb.Append("\t</Data>\r\n");
                }
            }

            sb.Append("</Txn>\r\n");
            // The boundary line ends the record. The reader splits records only on this line.
            sb.Append(boundary + "\r\n");

            return sb;
        }

        /// <summary>
        /// Does not stop at the first error, does not collect IDs, uses no ID map and closes the
        /// reader when done.
        /// </summary>
        public IDataSourceNode LoadTransactionStream(IQuerySourceSession sess, List<string> errors, StreamReader reader, bool merge, CPathExpression contextPath, bool raiseEvents)
        {
            return LoadTransactionStream(sess, errors, reader, merge, contextPath, false, false, null, true, raiseEvents);
        }

        /// <summary>
        /// Reads lines up to each boundary, parses the block as XML and replays it as an insert,
        /// update or delete. The first record's path becomes origPath. Every later path has each
        /// occurrence of origPath replaced by the context path, which relocates the import. A
        /// two-pass import first calls with justCollectIDs and an empty, non-null map, then again
        /// with that map. The reader is consumed, so the second pass needs a fresh or rewound one.
        /// Returns the first Insert record's data.
        /// </summary>
        public IDataSourceNode LoadTransactionStream(IQuerySourceSession sess, List<string> errors, StreamReader reader, bool merge, CPathExpression contextPath, bool failOnFirstError, bool justCollectIDs, Dictionary<string, string> idReplacements, bool closeStream, bool raiseEvents)
        {
            IDataSourceNode firstNode = null;

            //Nested folder index by path.
            //It does not verify the complete path has been checked, so can result in false positive
            //However, that's not an issue because there's no consequence of this situation:  if it was checked otherwise.
            try
            {
                Dictionary<string, bool> checkedPaths = new Dictionary<string, bool>();
                int txnCount = 0;
                int txnCountChecked = 0;
                bool hasData = true;

                Schema schema;
                string schemaVersion;

                ((ISchemaSource)sess).GetQueryResultSchema(out schema, out schemaVersion);

                // The base stream must support Length. Progress comes from the byte position,
                // which runs ahead of the lines actually read because StreamReader buffers. The
                // value is capped at 99 before it is shown.
                double bytesTotal = reader.BaseStream.Length;

                string origPath = null;

                while (hasData)
                {
                    //First locate a full entry...

                    List<string> transactionLines = new List<string>();
                    string thisLine = null;
                    string fullTxn = "";

                    bool fAfterStart = false;

                    // Blank lines are dropped and the boundary line itself is not kept. A final
                    // record without a trailing boundary is still collected, because the loop also
                    // ends at end of stream.
                    do
                    {
                        thisLine = reader.ReadLine();
                        if (thisLine != null && thisLine.Trim().Length > 0)
                        {
                            if (thisLine != boundary)
                                fullTxn += thisLine + "\r\n";
                            txnCount++;

                            fAfterStart = true;
                        }
                    }
                    while (!reader.EndOfStream && thisLine != boundary);
                    txnCount++;

                    // The block that reaches the end of the stream is still processed in this same
                    // pass. Only the next loop iteration is prevented.
                    if (reader.EndOfStream)
                        hasData = false;

                    double percentDone = reader.BaseStream.Position / bytesTotal * 100;

                    if (Radeo.Utilities.Utility.ActionSender.FormStatus != null)
                    {
                        if (percentDone > 99)
                            percentDone = 99;
                        Radeo.Utilities.Utility.ActionSender.FormStatus.RemainingInPost = percentDone;
                        Radeo.Utilities.Utility.ActionSender.FormStatus.UserStatus = "Importing";
                        Radeo.Utilities.Utility.ActionSender.FormStatus.Update(false);
                    }

                    string path = null;

                    string strContextPath = contextPath == null ? null : contextPath.ToString();
                    string ctype = "";


                    // A block made only of blank lines sets no start flag and is skipped silently.
                    if (fAfterStart)
                    {
                        try
                        {
                            txnCountChecked = txnCount;

                            //otherwise process this and loop back up to get more content, if any...

                            string strRegex = @"xsi:nil.*?>";
                            fullTxn = Regex.Replace(fullTxn, strRegex, "", RegexOptions.Compiled);

                            XmlInfoSet txn = XmlFile.LoadText(fullTxn) as XmlInfoSet;

                            // A record missing Op, Path, Deep or CType fails here. The failure
                            // goes to the catch below, which reports it and moves on unless
                            // failOnFirstError is set.
                            string operation = txn["Op"].ToString();

                            path = txn["Path"].ToString();

                            txn.Remove("_Path");
                            txn.Remove("_Path2");

                            CPathExpression corigPath = null;

                            // origPath is set only once, from the first record that gets this far.
                            // When the first record's path ends in a predicate and the context
                            // path does not, that record's ID is appended to the context path.
                            // This changes the caller's contextPath object.
                            if (origPath == null)
                            {
                                origPath = path;

                                corigPath = CPathExpression.Compile(origPath);
                                if (contextPath != null)
                                {
                                    if (corigPath.GetLastPathItem().HasPredicate() && !contextPath.GetLastPathItem().HasPredicate())
                                    {
                                        contextPath.AppendPredicate("ID", corigPath.GetLastPathItem().GetIDPredicate());

                                        strContextPath = contextPath.ToString();
                                    }
                                }
                            }
                            else
                                corigPath = CPathExpression.Compile(origPath);

                            if (strContextPath != null)
                                path = path.Replace(origPath, strContextPath);

                            // Relocation happens first. Then every path item whose ID is in the
                            // map gets the new ID.
                            if (idReplacements != null)
                                path = ReplaceIDInPath(path, idReplacements);

                            string[] warnings = txn["IgWarn"] == null ? null : txn["IgWarn"].ToString().Split(',');
                            bool deep = bool.Parse(txn["Deep"].ToString());
                            ctype = txn["CType"].ToString();
                            // A prefix such as "ns:" is dropped, so "ns:Task" is looked up as
                            // "Task".
                            if (ctype.Contains(":"))
                                ctype = ctype.Substring(ctype.IndexOf(':') + 1);

                            Schema.ComplexType ct = schema.FindElement(ctype);
                            // An unknown type is only traced. It is not added to errors, so the
                            // caller's error list does not show it.
                            if (ct == null)
                            {
                                host.DebugTrace("Import", "Unable to import record: The type " + ctype + " could not be found");
                                continue;
                            }

                            // Deep comes from the record; Merge and FireEvents come from the
                            // caller, for every record.
                            UpdateDetails ud = new UpdateDetails();
                            ud.IsDeep = deep;
                            ud.Merge = merge;
                            ud.FireEvents = raiseEvents;

                            QuerySource qs = sess.StartSession();

                            // A true result skips the record. This check is skipped in the
                            // ID-collection pass, which writes nothing.
                            if (!justCollectIDs)
                            {
                                if (CheckForTxnLogLocks(sess, schema, checkedPaths, path))
                                    continue;
                            }




                            SaxdaAPI.Utility.TryTransaction(delegate()
                            {
                                ActionReturn ret = null;
                                if (operation == "Insert")
                                {
                                    XmlInfoSet data = txn["Data"] as XmlInfoSet;
                                    if (data == null)
                                        return ret;

                                    // A Data element wrapped in a single "newData" child, then in
                                    // a single "Root" node, is unwrapped down to the record
                                    // itself, in that order.
                                    if (data.Count == 1 && data.GetChildData("newData") != null) //newData node causes JSDAL problems
                                        data = data["newData"] as XmlInfoSet;

                                    if (data.Count == 1 && data.GetChildData("Root") != null && data.GetChildData("Root") is IDataSourceNode)
                                        data = data["Root"] as XmlInfoSet;

                                    data.Name = null;
                                    data.Schema = schema;
                                    data.SchemaElementName = ct.Name;
                                    
                                    data.ApplySchema(ct, false, false, true);

                                    // With an ID map and events on, the first ImportID field found
                                    // is dropped from the record before insert.
                                    if (idReplacements != null && idReplacements.Count > 0)
                                    {
                                        if (raiseEvents)
                                        {
                                            //Check for ImportID column and set IDs to match.
                                            //If not, the import will fail!
                                            foreach (Schema.ElementField field in ct.Fields.Values)
                                            {
                                                if (field.SpecialField == Schema.ElementField.SpecialFieldOptions.ImportID)
                                                {
                                                    data.Remove(field.Name);
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                    // In the collecting pass each record's old ID gets a new GUID,
                                    // but only when a context path is given. In the writing pass
                                    // ReplaceID applies the map to the record's ID and its foreign
                                    // links.
                                    if (justCollectIDs)
                                    {
                                        string oldID = data["ID"].ToString(); //Create an ID Replacement Map
                                        if (!idReplacements.ContainsKey(oldID) && contextPath != null)
                                            idReplacements.Add(oldID, Guid.NewGuid().ToString());
                                    }
                                    else
                                    {
                                        if (idReplacements != null)
                                            ReplaceID(ct, data, idReplacements, origPath, strContextPath);
                                    }

                                    if (!justCollectIDs)
                                    {
                                        CPathExpression pathExpr = CPathExpression.Compile(path);

                                        // The trailing predicate is stripped, so the insert
                                        // targets the collection. The record's own ID field
                                        // decides which record is written.
                                        if (pathExpr.GetLastPathItem().HasPredicate())
                                        {
                                            pathExpr.GetLastPathItem().ClearPredicates();
                                            path = pathExpr.ToString();
                                        }

                                        // The unique-name step applies only to records at the same
                                        // depth as the first record whose path is a prefix of it,
                                        // the top level of the import. Nested children keep their
                                        // names.
                                        if (corigPath.Path.Length == pathExpr.Path.Length && corigPath.ToString().StartsWith(pathExpr.ToString()))
                                        {
                                            GetUniqueKey(qs, path, data, ud);
                                        }

                                        try
                                        {
                                            // Insert failures are traced and rethrown, so the
                                            // per-record catch reports them.
                                            ret = qs.InsertAction.ExecuteInsert(path, data, warnings, false, ud);
                                        }
                                        catch (Exception eInsert)
                                        {
                                            host.DebugTrace("DropInList", "Error in insert of node: " + eInsert.ToString());
                                            throw;
                                        }
                                    }
                                    // Set in the ID-collection pass too, since this does not
                                    // depend on justCollectIDs.
                                    if (firstNode == null)
                                        firstNode = data;
                                }

                                if (operation == "Update")
                                {
                                    XmlInfoSet data = txn["Data"] as XmlInfoSet;

                                    if (data.Count == 1 && data.GetChildData("newData") != null) //newData node causes JSDAL problems
                                        data = data["newData"] as XmlInfoSet;

                                    if (data.Count == 1 && data.GetChildData("Root") != null && data.GetChildData("Root") is IDataSourceNode)
                                        data = data["Root"] as XmlInfoSet;


                                    data.Name = null;
                                    data.Schema = schema;
                                    data.SchemaElementName = ct.Name;
                                    data.ApplySchema(ct);

                                    if (!justCollectIDs)
                                    {
                                        // Foreign-link paths inside the record are moved from
                                        // origPath to the context path before the update. The
                                        // update uses the full relocated path, predicate included.
                                        SaxdaAPI.Utility.ReplaceForeignLinkPathsForMove(data, origPath, strContextPath);

                                        ret = qs.UpdateAction.ExecuteUpdate(path, data, warnings, false, ud);
                                    }
                                }

                                // A delete uses only the type name and path; any Data in the
                                // record is ignored.
                                if (operation == "Delete" && !justCollectIDs)
                                {
                                    ret = qs.DeleteAction.ExecuteDelete(ct.Name, path, warnings, false, ud);
                                }

                                return ret;
                            });
                        }
                        catch (Exception e)
                        {
                            // Without failOnFirstError the message is added to errors and the loop
                            // goes on to the next record. With it, an ApplicationException ends
                            // the import, and the finally block still closes the reader.
                            string msg = "Error committing transaction: " + e.Message + "\r\nFor type: " + ctype + "\r\n";
                            host.DebugTrace("SqlServer", msg + " - " + (path == null ? "?" : path.ToString()) + " - " + e.ToString());
                            if (failOnFirstError)
                            {
                                host.DebugTrace("SqlServer", msg);

                                throw new ApplicationException("Error importing XML: " + e.Message);
                            }

                            errors.Add(msg);
                        }
                    }
                }
            }
            finally
            {
                if (closeStream)
                {
                    reader.Close();
                }
            }

            return firstNode;
        }

        /// <summary>
        /// Every item in the path is checked, not just the last. A mapped item loses all its
        /// predicates and gets only the new ID. Example: a path with IDs a then b and a map a→x
        /// changes only the first item.
        /// </summary>
        private string ReplaceIDInPath(string path, Dictionary<string, string> idReplacements)
        {
            CPathExpression cpath = CPathExpression.Compile(path);
            foreach (CPathItem item in cpath.Path)
            {
                string id = item.GetIDPredicate();
                if (id != null && idReplacements.ContainsKey(id))
                {
                    item.ClearPredicates();
                    item.GetPredicate().AddPredicate("ID", idReplacements[id]);
                }
            }
            return cpath.ToString();
        }

        /// <summary>
        /// The record's own ID is swapped when mapped. With a new path, trailing predicates are
        /// stripped from both paths. Then each non-empty foreign-link value has its IDs mapped, and
        /// if it starts with the old path, that part is replaced by the new one; the display text
        /// is kept. A failure on one field is traced and the other fields go on.
        /// </summary>
        private void ReplaceID(Schema.ComplexType ctype, XmlInfoSet data, Dictionary<string, string> idReplacements, string origPath, string newPath)
        {
            string oldID = data["ID"].ToString();
            if (idReplacements.ContainsKey(oldID))
            {
                data["ID"] = idReplacements[oldID]; //Change the document ID
            }

            if (newPath == null)
                return;

            //Fix paths on forigyn links to use the new IDs
            //Get new cleaned paths of new and old
            CPathExpression a = CPathExpression.Compile(newPath);
            if (a.GetLastPathItem().HasPredicate())
                a.GetLastPathItem().ClearPredicates();

            newPath = a.ToString();

            a = CPathExpression.Compile(origPath);
            if (a.GetLastPathItem().HasPredicate())
                a.GetLastPathItem().ClearPredicates();

            origPath = a.ToString();

            foreach (Schema.ElementField field in ctype.Fields.Values)
            {
                if (data.Contains(field.Name))
                {
                    if (!string.IsNullOrEmpty(field.ForeignLink))
                    {
                        try
                        {
                            string vals = data[field.Name].ToString();
                            if (vals != "")
                            {
                                CPathExpression pathFL = CPathExpression.Compile(Schema.GetForeignLinkFieldPath(vals));
                                string display = Schema.GetForeignLinkFieldDisplay(vals);

                                foreach (CPathItem item in pathFL.Path)
                                {
                                    string id = item.GetIDPredicate();
                                    if (id != null && idReplacements.ContainsKey(id))
                                    {
                                        item.ClearPredicates();
                                        item.GetPredicate().AddPredicate("ID", idReplacements[id]);
                                    }
                                }

                                string strPath = pathFL.ToString();

                                if (strPath.StartsWith(origPath))
                                {
                                    strPath = strPath.Replace(origPath, newPath);
                                }
                                data[field.Name] = Schema.MakeForeignLinkField(display, strPath);

                            }
                        }
                        catch (Exception e)
                        {
                            host.DebugTrace("ReplaceIDs", "Error replacing IDs: " + e.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This method is used to create a new key (name0) when we reimport a folder with the same name as an existing one
        /// (== call this import method multiple times per day). 
        /// </summary>
        /// <param name="qs"></param>
        /// <param name="path"></param>
        /// <param name="data"></param>
        /// <param name="ud"></param>
        private void GetUniqueKey(QuerySource qs, string path, XmlInfoSet data, UpdateDetails ud)
        {
            // For each unique, single-field, non-link string key, the value, then value2, value3
            // and so on are tried. Each candidate is queried through this.source until none is
            // found, and the first free value is written back. Example: with "Reports" and
            // "Reports2" taken, the record becomes "Reports3". A suffix of 1 adds nothing.
            Schema.ComplexType ctype = data.Schema.FindElement(data.SchemaElementName);

            int suffix = 1;

            if (ctype.Keys != null)
                foreach (Schema.ComplexType.KeyFieldConfig keyField in ctype.Keys)
                {
                    if (keyField.Unique && keyField.Field2 == null && ctype.FindField(keyField.Field1).PrimitiveDataType == typeof(string) && string.IsNullOrEmpty(ctype.FindField(keyField.Field1).ForeignLink))
                    {
                        //Get value of candidate column
                        //If it's filled - we must verify it first before simply inserting it as we may get an unexpected error message

                        //Check for duplicates first...
                        IDataSource value2 = null;

                        object newValue = null;
                        do
                        {
                            newValue = data.GetChildData(keyField.Field1);
                            //append a version number to it
                            newValue = newValue.ToString() + (suffix == 1 ? "" : (suffix.ToString() ?? ""));

                            CPathExpression candidatePath = CPathExpression.Compile(path);
                            candidatePath.AppendPredicate(keyField.Field1, newValue);

                            value2 = host.RunSnapshotQueryNode(source.StartSession(), candidatePath, null);
                            suffix++;
                        }
                        while (value2 != null);

                        data.InternalSet(keyField.Field1, newValue); //Update the data to the unique value this iteration has found
                    }
                }
        }



        private bool CheckForTxnLogLocks(IQuerySourceSession sess, Schema schema, Dictionary<string, bool> checkedPaths, string path)
        {
            return false;
        }

        /// <summary>
        /// Only Delete behaves differently in ProcessFileOperation; Insert and Update both write
        /// the file.
        /// </summary>
        public enum FileOperation
        {
            Insert, Update, Delete
        }


        /// <summary>
        /// CascadeDelete calls it with the level's path, the type, the move flag and that level's
        /// non-null id list.
        /// </summary>
        public delegate void DeleteHandler(string path, Schema.ComplexType ctype, bool deleteBecauseOfMove, IDataSourceSequence idList);

        /// <summary>
        /// op.ToString() writes these names into &lt;Op&gt;, and the loader compares them with the
        /// literals "Insert", "Update" and "Delete". Renaming a member breaks reading existing
        /// logs.
        /// </summary>
        public enum TransactionOperations
        {
            Insert, Update, Delete
        }
    }
}
