/*
 * Exposes a Windows Forms component that the host loads, connects to a MongoDB server once a host
 * timer fires, finishes or rolls back records left by transactions of an earlier run, and
 * reconciles each type's indexes before sessions serve queries. Each session turns a path
 * expression plus request details into one Mongo filter through PathToQuery; RunQuery then reads a
 * cursor, or ProcessAggregation runs an aggregate pipeline, and DBAction writes records back.
 * Transactional writes stamp records with double-underscore fields, and MongoMVCCTxn later commits
 * or rolls these back phase by phase across every collection it registered. Readers inside a
 * transaction retry while any record they return still carries a lock stamp.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MongoDB.Driver.Builders;
using SaxdaAPI;
using MongoDB.Driver;
using MongoDB.Bson;
using System.Collections;
using System.Threading;
using Radeo.Utilities;

namespace XmlDbAdapter
{
    /// <summary>
    /// Each instance owns one server connection that all its sessions share. The connection stays
    /// null until Startup runs from the host timer, and every collection lookup waits briefly for
    /// it.
    /// </summary>
    public class MongoDBAdapter : System.Windows.Forms.UserControl, IQuerySourceSession, ISchemaSource, ICeliumClient
    {
        /// <summary>
        /// Assigned once by OnLoadComplete and used for schema resolution, tracing, timers and
        /// snapshot queries. Members that touch it fail until the host has loaded the component.
        /// </summary>
        public IQueryEngineHost Host;
        /// <summary>
        /// Empty selects a server on localhost. A value starting with '!' is treated as an address
        /// list without the scheme (see Startup).
        /// </summary>
        public string ConnectionString;
        /// <summary>
        /// When true, collection names, filters, written documents and cursor counts go to the
        /// host's debug trace. The cursor count in RunQuery costs an extra round trip to the
        /// server.
        /// </summary>
        public bool Logging;
        public string DatabaseSchemaRef;
        public string DocumentRootFolder;
        /// <summary>
        /// Null until Startup creates it; GetMongoCollection polls this field.
        /// </summary>
        MongoServer server;

        /// <summary>
        /// Captured when the component is constructed and written into __ServerStart on every
        /// record a transaction touches. Recovery treats any stamp earlier than this value as left
        /// by a previous process run.
        /// </summary>
        public DateTime ServerStartDate = DateTime.Now;

        public MongoDBAdapter()
        {
        }

        /// <summary>
        /// Every call builds a new MongoSession with its own Helper and DBAction objects. The
        /// caller receives the session's QuerySourceImpl, whose navigate, realize and reset events
        /// route back to that session.
        /// </summary>
        public QuerySource StartSession()
        {
            MongoSession session = new MongoSession(this);
            return session.Impl;
        }

        public long GetDatabaseSize()
        {
            // Size is not measured here; callers always get -1.
            return -1;
        }

        public DatabaseFeatures Features
        {
            get
            {
                // Both flags are reported unconditionally: the geospatial flag matches the 2d
                // index SetUpIndexes builds for types with mapping enabled.
                DatabaseFeatures features = new DatabaseFeatures();
                features.GeoSpatialIndexing = true;
                features.LocklessWrites = true;
                return features;
            }
        }

        public void GetQueryResultSchema(out Schema schema, out string rootType)
        {
            // The reference must resolve to a Schema. The root element's name is reported as the
            // result root type.
            schema = Host.Resolve(DatabaseSchemaRef) as Schema;
            rootType = schema.Root.Name;
        }

        /// <summary>
        /// Keeps only characters that char.IsLetterOrDigit accepts, which includes non-ASCII
        /// letters. For example, "My App-2" becomes "MyApp2", and a name made only of punctuation
        /// becomes an empty string.
        /// </summary>
        public static string MakeIdentifier(string name)
        {
            string result = "";

            foreach (char c in name)
            {
                if (char.IsLetterOrDigit(c))
                {
                    result += c.ToString();
                }
            }

            return result;
        }

        /// <summary>
        /// Maps a complex type name to its collection inside a database named after the host
        /// application. The connection must already exist, otherwise the call waits for it and then
        /// throws.
        /// </summary>
        internal MongoCollection<BsonDocument> GetMongoCollection(string typeName)
        {
            if (server == null)
            {
                // Startup runs later on a host timer, so this waits up to four one-second sleeps
                // for it to assign the server. The loop exits early as soon as the field is set.
                for (int i = 0; server == null && i < 4; i++)
                {
                    Thread.Sleep(1000);
                }

                if (server == null)
                {
                    throw new ApplicationException("The MongoDB Adapter is not properly configured. Please see the systemlog for more information.");
                }
            }

            if (Logging)
            {
                Host.DebugTrace("MongoDBAdapter", "Collection: " + MakeIdentifier(Host.VersionInfo.AppName) + "_DBB3 on server: " + server.Settings.Server);
            }

            // For an application named "Sales Desk" and type "Orders", the result is database
            // "SalesDesk_DBB3", collection "Orders". The database name depends only on the
            // application name, so all types of one application share one database.
            MongoDatabase database = server[MakeIdentifier(Host.VersionInfo.AppName) + "_DBB3"];
            MongoCollection<BsonDocument> collection = database.GetCollection<BsonDocument>(typeName);
            return collection;
        }

        /// <summary>
        /// Runs once on the timer set in OnLoadComplete. The order is connect, then recovery, then
        /// index setup, so the indexes are reconciled over records whose earlier transactions have
        /// already been committed or rolled back.
        /// </summary>
        public void Startup(object sender, EventArgs e)
        {
            MongoServerSettings settings = new MongoServerSettings();

            if (!string.IsNullOrEmpty(ConnectionString))
            {
                try
                {
                    if (ConnectionString.StartsWith("!"))
                    {
                        server = MongoServer.Create("mongodb://" + ConnectionString.Substring(1));
                    }
                    else
                    {
                        server = MongoServer.Create(ConnectionString);
                    }
                }
                catch (Exception ex)
                {
                    // The driver's parse or connect error is wrapped so the host reports it as a
                    // configuration problem, with the original kept as the inner exception.
                    throw new ApplicationException("Error in the MongoDB Connection String: " + ex.Message, ex);
                }
            }
            else
            {
                // Without a connection string, the driver's default settings are used against
                // localhost on its default port.
                settings.Server = new MongoServerAddress("localhost");
                server = MongoServer.Create(settings);
            }

            Host.DebugTrace("MongoDB", "Running MongoDB startup checks...");
            StartRecovery();
            SetUpIndexes();
            Host.DebugTrace("MongoDB", "Finished MongoDB startup.");
        }

        /// <summary>
        /// Finds every record that a transaction of an earlier process run left behind, groups them
        /// by transaction and intended outcome, and replays Commit or Abort for each group. It must
        /// run before any new transaction writes, because it relies on ServerStartDate separating
        /// old stamps from new ones.
        /// </summary>
        public void StartRecovery()
        {
            Schema schema;
            string rootType;
            GetQueryResultSchema(out schema, out rootType);

            DupDictionary<string, string> pending = new DupDictionary<string, string>();

            foreach (Schema.ComplexType ctype in schema.ElementDefinitions.Values)
            {
                string collectionName = ctype.Name;

                // $lt against a date matches only documents whose __ServerStart is a date earlier
                // than this run's start. Records that ApplyUnlocks reset to null, or that were
                // never stamped, are therefore not returned.
                foreach (BsonDocument rec in GetMongoCollection(collectionName).Find(Query.LT("__ServerStart", ServerStartDate)))
                {
                    // Records that still carry a transaction owner, or else a lock (the commit
                    // phases clear the owner first), seed recovery; other records form no group.
                    BsonValue txnStamp = rec.GetValue("__Owner", BsonNull.Value).IsBsonNull ? rec.GetValue("__Locked", BsonNull.Value) : rec["__Owner"];
                    string txnOwner = txnStamp.IsBsonNull ? null : txnStamp.AsString;

                    if (txnOwner != null)
                    {
                        // ApplyLocks writes __Operation, so "COMMIT" means the crash came after a
                        // commit had locked its records, and the commit is finished. A missing or
                        // non-string value falls back to ROLLBACK.
                        string operation = rec.Contains("__Operation") && rec["__Operation"] is BsonString ? rec["__Operation"].AsString : "ROLLBACK";
                        // The key joins owner and operation, e.g. "txnA|COMMIT". DupDictionary
                        // keeps one list entry per record, so a collection can appear many times
                        // under one key; Register later drops the repeats.
                        pending.Add(txnOwner + "|" + operation, collectionName);
                    }
                }
            }

            if (pending.Count > 0)
            {
                Host.DebugTrace("MongoDB", "Found " + pending.Keys.Count.ToString() + " transactions to recover...");
                Host.DebugTrace("MongoDB", "Starting transaction recovery");

                // A fresh MongoMVCCTxn is given the old transaction's ID. This makes every phase
                // query match the owner, lock and replaced-by stamps that transaction left behind.
                foreach (string key in pending.Keys)
                {
                    MongoMVCCTxn txn = new MongoMVCCTxn(this);
                    string operation = key.Split('|')[1];
                    txn.ID = key.Split('|')[0];

                    foreach (string collectionName in pending.GetList(key))
                    {
                        // Only registered collections are visited by FindUpdate, so each
                        // collection that held a record of this transaction must be registered
                        // before Commit or Abort.
                        txn.Register(collectionName);
                    }

                    try
                    {
                        if (operation == "COMMIT")
                        {
                            txn.Commit();
                        }
                        else
                        {
                            txn.Abort();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed commit is turned into a rollback attempt. If that attempt fails
                        // as well, the transaction is only traced and remains as it is in the
                        // data.
                        try
                        {
                            Host.DebugTrace("MongoDB", "The transaction " + txn.ID + " could not be committed. Attempt rolling back. " + ex.ToString());
                            txn.Abort();
                        }
                        catch (Exception)
                        {
                            Host.DebugTrace("MongoDB", "The transaction " + txn.ID + " must be manually recovered: " + ex.ToString());
                        }
                    }
                }

                Host.DebugTrace("MongoDB", "Transaction recovery complete.");
            }
        }

        /// <summary>
        /// Builds the wanted index specs from the schema as strings, reads the server's existing
        /// indexes into the same string form, creates what is missing and drops what is no longer
        /// wanted. A spec is an optional "U|" (unique) or "G|" (geo) prefix followed by
        /// "&gt;field|" for ascending or "&lt;field|" for descending entries.
        /// </summary>
        public void SetUpIndexes()
        {
            Schema schema;
            string rootType;
            GetQueryResultSchema(out schema, out rootType);

            // One OLE Automation date number per run. It is shared by every index created in this
            // pass and forms the first part of each index name.
            double stamp = DateTime.Now.ToOADate();

            foreach (Schema.ComplexType ctype in schema.ElementDefinitions.Values)
            {
                Hashtable wanted = new Hashtable();
                MongoCollection<BsonDocument> coll = GetMongoCollection(ctype.Name);
                Hashtable existing = new Hashtable();
                StringBuilder key;
                List<string> fields;

                // Types with mapping get one 2d index over "_loc", the [longitude, latitude] array
                // that NodeToBSON writes.
                if (ctype.Features != null && ctype.Features.SupportsMapping)
                {
                    key = new StringBuilder();
                    key.Append("G|");
                    key.Append(">_loc|");
                    fields = new List<string>();
                    fields.Add("_loc");
                    wanted.Add(key.ToString(), fields.ToArray());
                }

                if (ctype.Keys != null)
                {
                    foreach (Schema.ComplexType.KeyFieldConfig keyConfig in ctype.Keys)
                    {
                        key = new StringBuilder();
                        fields = new List<string>();

                        // Unique keys start with __AffectedBy and __DeletedBy. During a
                        // transactional update, the old version gets __AffectedBy set to the
                        // transaction ID while its clone keeps the old null value, so both can
                        // hold the same key values without a collision.
                        if (keyConfig.Unique)
                        {
                            key.Append("U|");
                            key.Append(">__AffectedBy|>__DeletedBy|");
                        }

                        // Up to five key fields are taken in order and empty slots are skipped. A
                        // unique key on Code gives "U|>__AffectedBy|>__DeletedBy|>Code|", with
                        // only "Code" in the field array.
                        if (!string.IsNullOrEmpty(keyConfig.Field1))
                        {
                            key.Append(">" + keyConfig.Field1 + "|");
                            fields.Add(keyConfig.Field1);
                        }

                        if (!string.IsNullOrEmpty(keyConfig.Field2))
                        {
                            key.Append(">" + keyConfig.Field2 + "|");
                            fields.Add(keyConfig.Field2);
                        }

                        if (!string.IsNullOrEmpty(keyConfig.Field3))
                        {
                            key.Append(">" + keyConfig.Field3 + "|");
                            fields.Add(keyConfig.Field3);
                        }

                        if (!string.IsNullOrEmpty(keyConfig.Field4))
                        {
                            key.Append(">" + keyConfig.Field4 + "|");
                            fields.Add(keyConfig.Field4);
                        }

                        if (!string.IsNullOrEmpty(keyConfig.Field5))
                        {
                            key.Append(">" + keyConfig.Field5 + "|");
                            fields.Add(keyConfig.Field5);
                        }

                        // Hashtable.Add throws when two key configurations produce the same spec
                        // text.
                        wanted.Add(key.ToString(), fields.ToArray());
                    }
                }

                // The default sort gets its own index so that sorted reads can use it. Sort
                // columns [Name ascending, Created descending] give ">Name|<Created|".
                if (ctype.DefaultSort != null)
                {
                    key = new StringBuilder();
                    fields = new List<string>();

                    foreach (SortColumn col in ctype.DefaultSort)
                    {
                        string entry = (col.Direction == SortDirection.Ascending ? ">" : "<") + col.ColumnID;
                        key.Append(entry + "|");
                        fields.Add(entry);
                    }

                    // A plain spec is stored by assignment, so it replaces an identical non-unique
                    // key spec instead of throwing.
                    if (!wanted.Contains("U|" + key.ToString()))
                    {
                        wanted[key.ToString()] = fields.ToArray();
                    }
                }

                /* Every key is indexed both below its full path and below its parent and field */
                Hashtable expanded = new Hashtable();
                int created = 0;

                // Every non-geo spec is expanded into two: one led by _Path and one led by _Parent
                // and _Field. These match the two kinds of location filter that PathToQuery
                // builds. Geo specs are kept as they are.
                foreach (DictionaryEntry de in wanted)
                {
                    string spec = de.Key.ToString();
                    bool unique = false;

                    if (spec.StartsWith("G|"))
                    {
                        expanded[spec] = de.Value;
                    }
                    else
                    {
                        if (spec.StartsWith("U|"))
                        {
                            unique = true;
                            spec = spec.Substring(2);
                        }

                        List<string> pathFields = new List<string>();
                        pathFields.Add("_Path");
                        pathFields.AddRange(de.Value as string[]);
                        // Continuing the Code example, this yields
                        // "U|>_Path|>__AffectedBy|>__DeletedBy|>Code|". The field array is
                        // ["_Path","Code"]; index creation reads only the spec string.
                        expanded[(unique ? "U|" : "") + ">_Path|" + spec] = pathFields.ToArray();

                        List<string> parentFields = new List<string>();
                        parentFields.Add("_Parent");
                        parentFields.Add("_Field");
                        parentFields.AddRange(de.Value as string[]);
                        // For the same key, the second spec is
                        // "U|>_Parent|>_Field|>__AffectedBy|>__DeletedBy|>Code|".
                        expanded[(unique ? "U|" : "") + ">_Parent|>_Field|" + spec] = parentFields.ToArray();
                    }
                }

                wanted = expanded;

                // Existing indexes are rewritten into the spec format so they can be compared with
                // the wanted specs as plain strings.
                foreach (IndexInfo index in coll.GetIndexes())
                {
                    key = new StringBuilder();

                    if (index.IsUnique)
                    {
                        key.Append("U|");
                    }

                    foreach (BsonElement element in index.Key)
                    {
                        // A "2d" element is always rendered as "G|>_loc|", whatever its field
                        // name. Other elements read their direction as an integer, where 1 means
                        // ascending.
                        if (element.Value.BsonType == BsonType.String && element.Value.AsString == "2d")
                        {
                            key.Append("G|>_loc|");
                        }
                        else
                        {
                            key.Append((element.Value.AsInt32 == 1 ? ">" : "<") + element.Name + "|");
                        }
                    }

                    // The built-in _id index yields ">_id|", which the drop step below keeps.
                    existing[key.ToString()] = index;
                }

                foreach (DictionaryEntry de in wanted)
                {
                    if (!existing.Contains(de.Key.ToString()))
                    {
                        created++;

                        try
                        {
                            IndexKeysBuilder keys = new IndexKeysBuilder();
                            string spec = de.Key.ToString();
                            bool unique = spec.StartsWith("U|");
                            bool geo = spec.StartsWith("G|");

                            // The prefix is stripped before the spec is split. Empty parts left by
                            // the trailing '|' are skipped, and each remaining part starts with
                            // its direction character.
                            if (unique | geo)
                            {
                                spec = spec.Substring(2);
                            }

                            foreach (string part in spec.Split('|'))
                            {
                                if (part != "")
                                {
                                    string fieldName = part;
                                    bool ascending = fieldName.StartsWith(">");
                                    fieldName = fieldName.Substring(1);

                                    if (geo)
                                    {
                                        keys = keys.GeoSpatial(fieldName);
                                    }
                                    else
                                    {
                                        keys = ascending ? keys.Ascending(fieldName) : keys.Descending(fieldName);
                                    }
                                }
                            }

                            // With a stamp of 1234.5, the third index created becomes "1234.5.3",
                            // so names stay distinct within one pass.
                            string indexName = stamp.ToString() + "." + created.ToString();
                            // Indexes build in the background. For unique indexes, the
                            // drop-duplicates option tells the server to delete all but one of any
                            // documents whose key values already collide.
                            IndexOptionsBuilder options = IndexOptions.SetUnique(unique).SetBackground(true).SetDropDups(true).SetName(indexName);

                            coll.CreateIndex(keys, options);
                        }
                        catch (Exception ex)
                        {
                            // One failed index is traced, and the remaining indexes for this type
                            // are still created.
                            Host.DebugTrace("MongoDBAdapter", "Unable to create index on " + de.Key.ToString() + " for " + ctype.Name + ": " + ex.ToString());
                        }
                    }
                }

                // Every index that is not the default _id index and is not wanted is dropped. This
                // covers indexes left over from removed schema keys or sorts, and any index
                // created outside this method.
                foreach (DictionaryEntry de in existing)
                {
                    if (de.Key.ToString() != ">_id|" && !wanted.Contains(de.Key.ToString()))
                    {
                        coll.DropIndexByName((de.Value as IndexInfo).Name);
                    }
                }
            }
        }

        /// <summary>
        /// Only the first call has an effect; later calls with any host return at once. Startup is
        /// deferred to the host timer instead of running during load.
        /// </summary>
        public void OnLoadComplete(IQueryEngineHost ws)
        {
            if (Host != null)
            {
                return;
            }

            Host = ws;
            Host.SetUpTimer(1, new EventHandler(Startup));
        }

        /// <summary>
        /// Builds a server object from the driver's default settings and returns those settings as
        /// text.
        /// </summary>
        public static string Verify()
        {
            MongoServer testServer = MongoServer.Create();
            return testServer.Settings.ToString();
        }

        /// <summary>
        /// One transaction enlisted in the host's current transaction. Records written under it
        /// carry its ID in owner, created, modified, replaced, affected or deleted fields. Commit
        /// and Abort then visit every registered collection in fixed phases that either promote
        /// these records or undo them.
        /// </summary>
        public class MongoMVCCTxn : Radeo.Utilities.Utility.ITxnEnlist
        {
            public enum Operation
            {
                Commit,
                Rollback
            }

            /// <summary>
            /// A new GUID per instance. The Continue methods replace it so the same enlistment can
            /// run another transaction.
            /// </summary>
            public string ID = Guid.NewGuid().ToString();
            public DateTime StartDate = DateTime.Now;
            /// <summary>
            /// Collections written under this transaction. Every phase runs only against these, so
            /// a write that does not register its collection is never committed or rolled back.
            /// </summary>
            List<string> TouchedCollections = new List<string>();
            MongoDBAdapter owner;

            public MongoMVCCTxn(MongoDBAdapter owner)
            {
                this.owner = owner;
            }

            /// <summary>
            /// There is no separate prepare step; all work happens in Commit or Abort.
            /// </summary>
            public void Prepare()
            {
            }

            /// <summary>
            /// First phase of both outcomes. It stamps __Locked, this run's start date and the
            /// intended outcome onto every record the transaction owns or has replaced (its
            /// __AffectedBy). The stamped outcome lets recovery finish the same
            /// outcome after a crash, and transactional readers retry while the lock is present.
            /// </summary>
            public void ApplyLocks(Operation op)
            {
                if (op == Operation.Commit)
                {
                    IMongoQuery query1 = Query.Or(new IMongoQuery[] 
			{	Query.EQ("__Owner", ID), 
			    Query.EQ("__AffectedBy", ID)
			});
                    var updateDoc = new BsonDocument();
                    updateDoc.Add("__Locked", ID);
                    updateDoc.Add("__ServerStart", owner.ServerStartDate);
                    updateDoc.Add("__Operation", "COMMIT");

                    FindUpdate(query1,
                              updateDoc);

                }
                else
                {
                    IMongoQuery query1 = Query.Or(new IMongoQuery[] 
			{	Query.EQ("__Owner", ID), 
			    Query.EQ("__AffectedBy", ID)
			});
                    var updateDoc = new BsonDocument();
                    updateDoc.Add("__Locked", ID);
                    updateDoc.Add("__ServerStart", owner.ServerStartDate);
                    updateDoc.Add("__Operation", "ROLLBACK");
                    FindUpdate(query1,
                              updateDoc);
                }
            }

            /// <summary>
            /// Inserted records are identified by being uncommitted, owned by this transaction and
            /// created by it. Commit makes them visible to everyone by setting __Committed and
            /// clearing both transaction marks.
            /// </summary>
            public void ApplyInserts(Operation op)
            {
                if (op == Operation.Commit)
                {
                    IMongoQuery query1 = Query.And(new IMongoQuery[] 
			{
				Query.EQ("__Committed", false),
				Query.EQ("__Owner", ID),
				Query.EQ("__CreatedBy", ID)
			});
                    var updateDoc = new BsonDocument();
                    updateDoc.Add("__Committed", true);
                    updateDoc.Add("__Owner", BsonNull.Value);
                    updateDoc.Add("__CreatedBy", BsonNull.Value);

                    FindUpdate(query1,
                              updateDoc);
                }
                else
                {
                    // On rollback, the same records are removed outright, because no committed
                    // version of them exists.
                    IMongoQuery query1 = Query.And(new IMongoQuery[] 
			{
				Query.EQ("__Committed", false),
				Query.EQ("__Owner", ID),
				Query.EQ("__CreatedBy", ID)
			});
                    FindUpdate(query1,
                              null);
                }
            }

            /// <summary>
            /// An update kept two documents: the original, marked replaced and affected by this
            /// transaction, and an uncommitted clone marked as modified by it. Commit deletes the
            /// originals and promotes the clones. Rollback deletes the clones and clears the marks
            /// on the originals.
            /// </summary>
            public void ApplyUpdates(Operation op)
            {
                if (op == Operation.Commit)
                {

                    // Originals are removed first, so at no point are both versions committed.
                    FindUpdate(
                          Query.And(new IMongoQuery[] 
				{ Query.EQ("__AffectedBy", ID), 
			      Query.NE("__ReplacedBy", BsonNull.Value) }),
                          null);

                    // The clone becomes the only committed version once its modified-by and owner
                    // marks are cleared.
                    var query1 =
                              Query.EQ("__ModifiedBy", ID);
                    var updateDoc = new BsonDocument();
                    updateDoc.Add("__ModifiedBy", BsonNull.Value);
                    updateDoc.Add("__Owner", BsonNull.Value);
                    updateDoc.Add("__Committed", true);

                    FindUpdate(query1,
                              updateDoc);
                }
                else
                {

                    // Clones are found by __ModifiedBy alone and removed.
                    FindUpdate(Query.EQ("__ModifiedBy", ID), null);

                    // The original is found again by its __AffectedBy mark and a non-null
                    // __ReplacedBy, and clearing both marks makes it visible to all readers again.
                    IMongoQuery query1 = Query.And(new IMongoQuery[] 
				{ Query.EQ("__AffectedBy", ID), 
			      Query.NE("__ReplacedBy", BsonNull.Value) });
                    var updateDoc = new BsonDocument();
                    updateDoc.Add("__AffectedBy", BsonNull.Value);
                    updateDoc.Add("__ReplacedBy", BsonNull.Value);

                    FindUpdate(query1,
                              updateDoc);


                }
            }

            /// <summary>
            /// Records pending deletion were only marked with owner and deleted-by. Commit removes
            /// them, and rollback clears the two marks so the record becomes ordinary committed
            /// data again.
            /// </summary>
            public void ApplyDeletes(Operation op)
            {

                if (op == Operation.Commit)
                {
                    IMongoQuery query1 = Query.And(new IMongoQuery[] 
			{	Query.EQ("__Owner", ID), Query.EQ("__DeletedBy", ID) });
                    FindUpdate(query1,
                              null);
                }
                else
                {
                    IMongoQuery query1 = Query.And(new IMongoQuery[] 
			{	Query.EQ("__Owner", ID), Query.EQ("__DeletedBy", ID) });
                    var updateDoc = new BsonDocument();
                    updateDoc.Add("__Owner", BsonNull.Value);
                    updateDoc.Add("__DeletedBy", BsonNull.Value);

                    FindUpdate(query1,
                              updateDoc);
                }




            }

            /// <summary>
            /// Last phase for both outcomes. It clears the lock, start stamp and outcome from every
            /// record this transaction locked. Until it runs, recovery can still identify the
            /// transaction and its outcome.
            /// </summary>
            public void ApplyUnlocks(Operation op)
            {
                IMongoQuery query1 =
                              Query.EQ("__Locked", ID);
                var updateDoc = new BsonDocument();
                updateDoc.Add("__Locked", BsonNull.Value);
                updateDoc.Add("__ServerStart", BsonNull.Value);
                updateDoc.Add("__Operation", BsonNull.Value);

                FindUpdate(query1,
                          updateDoc);
            }

            /// <summary>
            /// Applies one filter to every registered collection. A null document means remove all
            /// matching records; otherwise the document's fields are written with $set to all
            /// matches. The first server error aborts the remaining collections.
            /// </summary>
            void FindUpdate(IMongoQuery queryComplete, BsonDocument bsonDocument)
            {
                MongoUpdateOptions moptions = new MongoUpdateOptions();
                // Multi is required because each phase targets every record of the transaction,
                // not just the first match.
                moptions.Flags = UpdateFlags.Multi;
                moptions.SafeMode = SafeMode.True;

                foreach (string collectionName in TouchedCollections)
                {

                    SafeModeResult sResult = null;
                    MongoCollection<BsonDocument> owningCollection = owner.GetMongoCollection(collectionName);
                    if (bsonDocument == null)
                    {
                        // A remove without flags deletes every matching document, not only the
                        // first.
                        sResult = owningCollection.Remove(queryComplete, SafeMode.True);
                    }
                    else
                    {
                        sResult = owningCollection.Update(queryComplete,
                                        new UpdateDocument{
							    {"$set", bsonDocument}
							}, moptions);
                    }

                    if (sResult != null)
                    {
                        // With acknowledged writes, a server-side error comes back in the result's
                        // message. It is raised here so the calling phase stops.
                        if (sResult.ErrorMessage != null)
                        {
                            throw new ApplicationException(sResult.ErrorMessage);
                        }
                    }
                }
            }

            /// <summary>
            /// The phase order is locks, deletes, inserts, updates, unlocks. Any exception
            /// propagates with the records still locked and stamped with this run's start date, so
            /// the next startup's recovery sees them as older and finishes them.
            /// </summary>
            public void Commit()
            {
                try
                {
                    ApplyLocks(Operation.Commit);
                    ApplyDeletes(Operation.Commit);
                    ApplyInserts(Operation.Commit);
                    ApplyUpdates(Operation.Commit);
                    ApplyUnlocks(Operation.Commit);
                }
                catch
                {
                    throw;
                }

            }

            /// <summary>
            /// A new ID is issued only after a successful commit. The collection list is kept, so
            /// later writes under the new ID still visit the same collections.
            /// </summary>
            public void CommitAndContinue()
            {
                try
                {
                    Commit();
                }
                catch
                {
                    throw;
                }
                ID = Guid.NewGuid().ToString();
            }

            public void AbortAndContinue()
            {
                // Rolls back, then gives the enlistment a fresh ID, keeping the collection list.
                Abort();
                ID = Guid.NewGuid().ToString();
            }

            /// <summary>
            /// Runs the same phases as Commit with rollback semantics. Any exception ends the
            /// remaining phases and is not passed to the caller, so records can stay locked until
            /// recovery at a later startup handles them.
            /// </summary>
            public void Abort()
            {
                try
                {
                    ApplyLocks(Operation.Rollback);
                    ApplyDeletes(Operation.Rollback);
                    ApplyInserts(Operation.Rollback);
                    ApplyUpdates(Operation.Rollback);

                    ApplyUnlocks(Operation.Rollback);
                }
                catch
                {
                    // swallow
                }
            }

            /// <summary>
            /// Adds a collection once, no matter how often the same collection is registered.
            /// </summary>
            internal void Register(string collectionName)
            {
                if (!TouchedCollections.Contains(collectionName))
                {
                    TouchedCollections.Add(collectionName);
                }
            }
        }


        /// <summary>
        /// One query session. It owns a QuerySourceImpl whose realize request is answered by
        /// RunQuery or ProcessAggregation, and whose insert, update and delete actions are DBAction
        /// instances bound to this session.
        /// </summary>
        public class MongoSession
        {
            public QuerySourceImpl Impl;
            MongoDBAdapter Owner;
            public Helper helper;

            public MongoSession(MongoDBAdapter md)
            {
                Owner = md;
                Impl = new QuerySourceImpl();
                Impl.Owner = md;
                Impl.NavigateRequest += new QuerySourceImpl.NavigateHandler(Impl_NavigateRequest);
                Impl.RealizeRequest += new QuerySourceImpl.RealizeHandler(Impl_RealizeRequest);
                Impl.ResetRequest += new QuerySourceImpl.ResetHandler(Impl_ResetRequest);
                Impl.DeleteAction = new DBAction(this, DBAction.ActType.Delete);
                Impl.InsertAction = new DBAction(this, DBAction.ActType.Insert);
                Impl.UpdateAction = new DBAction(this, DBAction.ActType.Update);

                // DocumentRootFolder is copied when the session is created, so later changes on
                // the adapter do not reach existing sessions.
                this.helper = new Helper(md.Host, true, true, true, true, md);
                helper.DocumentRootFolder = Owner.DocumentRootFolder;
            }

            void Impl_ResetRequest(QuerySource source)
            {

            }

            /// <summary>
            /// Flattens a path into numbered fields: /Customers[ID=a]/Orders[ID=b] sets
            /// _path_F0="Customers", _path_K0="a", _path_F1="Orders", _path_K1="b". Any step
            /// without an ID predicate throws.
            /// </summary>
            BsonDocument PathToBSON(CPathExpression path, BsonDocument doc)
            {
                int i = 0;
                CPathItem lastPathItem = null;
                string prefix = "_path_";
                foreach (CPathItem item in path.Path)
                {
                    doc.Set(prefix + "F" + i, BsonValue.Create(item.Name));
                    if (item.GetIDPredicate() != null)
                    {
                        doc.Set(prefix + "K" + i, BsonValue.Create(item.GetIDPredicate()));
                    }
                    else
                    {
                        throw new ApplicationException("The path must contain ID predicates");
                    }

                    lastPathItem = item;
                    i++;
                }
                return doc;
            }

            /// <summary>
            /// Convenience overload that discards the last path field.
            /// </summary>
            IMongoQuery PathToQuery(Schema.ComplexType ctype, string transactionID, CPathExpression path, bool deep, bool onlyGetTxnRec, QuerySource.QueryRequestDetails qrd)
            {
                Schema.ElementField ignore;
                return PathToQuery(ctype, transactionID, path, deep, onlyGetTxnRec, qrd, out ignore);
            }

            /// <summary>
            /// Builds one AND filter from four parts: where the record sits (by _Path prefix when
            /// deep, otherwise by ID or by parent and field), an optional map-area condition, a
            /// transaction-visibility rule, and the predicates on the last path step. It also
            /// returns the schema field reached by the path.
            /// </summary>
            IMongoQuery PathToQuery(Schema.ComplexType ctype, string transactionID, CPathExpression path, bool deep, bool onlyGetTxnRec, QuerySource.QueryRequestDetails qrd, out Schema.ElementField lastPathField)
            {
                List<IMongoQuery> queries = new List<IMongoQuery>();
                DupDictionary<string, IMongoQuery> dupQueries = new DupDictionary<string, IMongoQuery>();
                int queryCount = 0;
                CPathItem lastPathItem = path.GetLastPathItem();

                Schema.ElementField field;
                List<Schema.ElementField> path1 = new List<Schema.ElementField>();
                // The type reached by walking the path must be the expected type. A mismatch is
                // accepted only for descendant searches, where the path may point at an ancestor.
                Schema.ComplexType rtype = path.GetCType(ctype.OwnerSchema, out field, path1);
                if (rtype.Name != ctype.Name)
                {

                    if (qrd == null || !qrd.GetDescendents)
                    {
                        throw new ApplicationException("The expected type and the type at the given path do not match");
                    }
                }

                // The last field walked on the path, or null for the root path. RealizeRequest
                // uses it to tell a single-occurrence child from a list.
                field = path1.Count > 0 ? path1[path1.Count - 1] : null;
                lastPathField = field;


                if (deep)
                {
                    CPathExpression forPath = path.Clone();

                    string strPath = GetStringPath(path);

                    if (strPath == null)
                    {
                        strPath = "";
                    }

                    // Deep searches match by prefix on the stored path text. /Customers[ID=a]
                    // gives "^Customers\|a/", which matches that customer and every record stored
                    // beneath it, such as "Customers|a/Orders|b/"; a step without ID matches any ID.
                    queries.Add(Query.Matches("_Path", new BsonRegularExpression("^" + System.Text.RegularExpressions.Regex.Escape(strPath).Replace(@"\|/", @"\|[^/]*/"))));

                    CPathPredicate pred;

                    if (forPath.GetLastPathItem() != null)
                    {
                        pred = forPath.GetLastPathItem().GetPredicate();
                    }
                    else
                    {
                        pred = forPath.Pred;
                    }

                    // A step's ID is in the prefix already. If the root predicate of a path
                    // without steps carries an ID, the record must have that ID, stored as a Guid.
                    if (forPath.GetLastPathItem() == null && pred.GetValue("ID") != null)
                        queries.Add(Query.EQ("ID", BsonValue.Create(new Guid(pred.GetValue("ID") + ""))));
                }
                else
                {
                    if (path.GetLastPathItem() != null)
                    {
                        if (path.GetLastPathItem().GetIDPredicate() == null)
                        {
                            // A step without an ID means "all children named by this step under
                            // the parent". For a root-level step, the parent filter is skipped
                            // entirely.
                            if (path.Path.Length > 1)
                            {
                                string parentID = path.Path[path.Path.Length - 2].GetIDPredicate();

                                if (parentID != null)
                                {
                                    // The parent's ID narrows the search to children stored under
                                    // it.
                                    queries.Add(Query.EQ("_Parent", BsonValue.Create(new Guid(parentID))));
                                }
                                else
                                {
                                    // Root-level records are stored without _Parent, so a parent
                                    // step with no ID is matched by that field being absent.
                                    queries.Add(Query.NotExists("_Parent"));
                                }
                            }

                            // The step name matches the _Field stored on insert, so
                            // /Customers[ID=a]/Orders selects records with _Parent = a and _Field
                            // = "Orders".
                            queries.Add(Query.EQ("_Field", BsonValue.Create(path.GetLastPathItem().Name)));
                        }
                        else
                        {
                            // An ID on the last step pins the record directly, and parent and
                            // field are then not checked.
                            queries.Add(Query.EQ("ID", BsonValue.Create(new Guid(path.GetLastPathItem().GetIDPredicate().ToString()))));
                        }
                    }
                }

                if (qrd != null)
                {
                    // A search box wins over a point search. Coordinates go longitude first,
                    // matching the order of the _loc array.
                    if (qrd.GeoSpatialSearch)
                    {
                        if (qrd.GeoSpatialBox != null)
                        {
                            queries.Add(Query.WithinRectangle("_loc", qrd.GeoSpatialBox.Long1, qrd.GeoSpatialBox.Lat1, qrd.GeoSpatialBox.Long2, qrd.GeoSpatialBox.Lat2));
                        }
                        else
                        {
                            queries.Add(Query.Near("_loc", qrd.GeoSpatialLongitude, qrd.GeoSpatialLatitude));
                        }
                    }
                }

                if (transactionID != null)
                {
                    if (onlyGetTxnRec)
                    {
                        // Only this transaction's own records (update clones and inserts) are
                        // selected. PerformUpdate uses this so that the $set never reaches the
                        // committed original.
                        IMongoQuery tQuery =
                                        Query.EQ("__Owner", transactionID);
                        queries.Add(tQuery);

                    }
                    else
                    {

                        // For transaction T, a record is visible if T has not marked it deleted or
                        // replaced, and it is either owned by T or committed. T therefore sees its
                        // own inserts and clones instead of the originals, while other readers see
                        // only committed data.
                        IMongoQuery txQuery =
                                        Query.And(new IMongoQuery[]{Query.NE("__DeletedBy", transactionID), 
				                        Query.NE("__ReplacedBy", transactionID),
				                        Query.Or(new IMongoQuery[] {
					            Query.EQ("__Owner", transactionID),
					            Query.EQ("__Committed", true)
					        })
                                            });
                        queries.Add(txQuery);
                    }
                }
                else
                {
                    // Outside a transaction, only committed records are returned.
                    IMongoQuery tQuery =
                                  Query.EQ("__Committed", true);
                    queries.Add(tQuery);
                }

                // Predicates come from the last step, or from the root predicate when the path has
                // no steps.
                CPathPredicateItem[] pitems = null;

                if (lastPathItem != null && lastPathItem.GetPredicate() != null)
                {
                    pitems = lastPathItem.GetPredicate().Items;
                }

                if (lastPathItem == null && path.Pred != null)
                {
                    pitems = path.Pred.Items;
                }

                if (pitems != null)
                {
                    foreach (CPathPredicateItem pred in pitems)
                    {
                        string lhs = pred.LHS;
                        object rhs = pred.RHS;

                        // ID predicates were handled above. Names that are not fields of the
                        // expected type are skipped without error.
                        if (lhs != "ID")
                        {
                            Schema.ElementField queryField = ctype.FindField(lhs);
                            if (queryField != null)
                            {
                                // Link fields store a path text, so a comparison has to go through
                                // the linked record's ID copy that AddLinkFieldObjRefs writes
                                // under the "__ObjID" suffix.
                                if (!string.IsNullOrEmpty(queryField.ForeignLink))
                                {

                                    if (rhs is CPathExpression)
                                    {
                                        rhs = ((CPathExpression)rhs).GetLastPathItem().GetIDPredicate();
                                    }
                                    else if (rhs is string)
                                    {
                                        // A link value given as text may contain escaped quotes;
                                        // these are unescaped before the path is compiled and its
                                        // last ID is taken.
                                        CPathExpression tpath =
                                                        CPathExpression.Compile(rhs.ToString().Replace("\\\"", "\""));
                                        rhs = tpath.GetLastPathItem().GetIDPredicate();

                                    }
                                    else
                                    {
                                        throw new ApplicationException("Invalid value for '" + lhs + "' in path");
                                    }

                                    lhs += "__ObjID";

                                }
                                else
                                {
                                    // normalize the value to the data type of the field to allow for proper comparison
                                    // in conditional operators such as "<", ">", "<=", ">="
                                    rhs = SaxdaAPI.Utility.ChangeType(rhs, queryField.PrimitiveDataType);

                                    // Decimals are stored as doubles by NodeToBSON, so comparison
                                    // values are converted the same way.
                                    if (rhs is decimal)
                                    {
                                        rhs = (double)SaxdaAPI.Utility.ChangeType(rhs, typeof(double));
                                    }
                                }


                                // Equality tests are collected per field instead of being added
                                // straight to the AND list.
                                if (pred.Comparator == "=")
                                {
                                    dupQueries.Add(lhs, Query.EQ(lhs, BsonValue.Create(rhs)));
                                }
                                else if (pred.Comparator == ">=")
                                {
                                    queries.Add(Query.GTE(lhs, BsonValue.Create(rhs)));
                                }
                                else if (pred.Comparator == ">")
                                {
                                    queries.Add(Query.GT(lhs, BsonValue.Create(rhs)));
                                }
                                else if (pred.Comparator == "<")
                                {
                                    queries.Add(Query.LT(lhs, BsonValue.Create(rhs)));
                                }
                                else if (pred.Comparator == "<=")
                                {
                                    queries.Add(Query.LTE(lhs, BsonValue.Create(rhs)));
                                }
                                else if (pred.Comparator == "!=")
                                {
                                    queries.Add(Query.NE(lhs, BsonValue.Create(rhs)));
                                }
                                else if (pred.Comparator.ToUpper().Trim() == "LIKE")
                                {

                                    // LIKE goes through ToRegEx, so "Smi*" matches values
                                    // beginning with "Smi", while a value without a trailing star
                                    // is used as a pattern that can match anywhere.
                                    queries.Add(Query.Matches(lhs,
                                               BsonRegularExpression.Create(ToRegEx(rhs))));
                                }
                                else if (pred.Comparator.ToUpper().Trim() == "NOTLIKE")
                                {
                                    // NOTLIKE wraps the same pattern in $not, so the match is
                                    // inverted.
                                    queries.Add(Query.Not(Query.Matches(lhs,
                                               BsonRegularExpression.Create(ToRegEx(rhs)))));
                                }
                                else
                                {
                                    throw new ApplicationException("Unsupported operator in Mongo: " + pred.Comparator);
                                }

                            }
                        }
                    }
                }

                // Several equality tests on one field become alternatives: Status=A and Status=B
                // give Status=A OR Status=B, which is then ANDed with the rest.
                if (dupQueries.Count > 0)
                {
                    foreach (string key in dupQueries.Keys)
                    {
                        List<IMongoQuery> all = dupQueries.GetList(key);
                        if (all.Count == 1)
                        {
                            queries.Add(all[0]);
                        }
                        else
                        {
                            queries.Add(Query.Or(all.ToArray()));
                        }
                    }
                }

                IMongoQuery q = Query.And(queries.ToArray());
                if (Owner.Logging)
                {
                    Owner.Host.DebugTrace("MongoDB", "Query: " + q.ToJson());
                }
                return q;
            }

            /// <summary>
            /// A trailing '*' turns the value into an anchored prefix with every '*' removed, so
            /// "Sm*th*" becomes "^Smth". Other values are passed on unchanged as a regular
            /// expression, and null becomes an empty pattern, which matches every value.
            /// </summary>
            private string ToRegEx(object rhs)
            {
                if (rhs == null)
                {
                    return "";
                }

                string regEx = rhs.ToString();

                if (regEx.EndsWith("*"))
                {
                    return "^" + regEx.Replace("*", "");
                }
                else
                {
                    return regEx;
                }
            }

            /// <summary>
            /// Writes "Name|ID/" for each step, with the ID left empty when absent.
            /// /Customers[ID=a]/Orders[ID=b] becomes "Customers|a/Orders|b/". This is the text
            /// stored in _Path and used as the prefix for deep searches.
            /// </summary>
            internal string GetStringPath(CPathExpression cpath)
            {
                StringBuilder sb = new StringBuilder();

                foreach (CPathItem cpathItem in cpath.Path)
                {
                    sb.Append(cpathItem.Name);
                    sb.Append("|");
                    sb.Append(cpathItem.GetIDPredicate());
                    sb.Append("/");
                }

                return sb.ToString();

            }

            /// <summary>
            /// Converts one stored document into a node of the given type. Guid values become
            /// strings so that IDs compare as text.
            /// </summary>
            IDataSourceNode NodeFromBsonDoc(Schema.ComplexType ctype, BsonDocument rec)
            {
                XmlInfoSet csn = new XmlInfoSet(ctype.OwnerSchema, ctype.Name);
                IDictionary<string, object> dict = (IDictionary<string, object>)BsonTypeMapper.MapToDotNetValue(rec);

                Hashtable tab = new Hashtable();

                foreach (KeyValuePair<string, object> kvp in dict)
                {
                    if (kvp.Value is Guid)
                    {
                        tab[kvp.Key] = kvp.Value.ToString();
                    }
                    else
                    {
                        tab[kvp.Key] = kvp.Value;
                    }
                }

                csn.SetBulk(tab);

                return csn;

            }

            /// <summary>
            /// Answers a realize event. It reads under the current transaction only if read locks
            /// are on and a MongoMVCCTxn is enlisted, retries while RunQuery reports locked data,
            /// then chooses whether to return a sequence or a single node.
            /// </summary>
            void Impl_RealizeRequest(QuerySource source, CPathExpression path, QuerySource.QueryRequestDetails requestDetails, out QuerySource.QueryResponse response)
            {
                string transactionID = null;

                bool useTransaction = false;

                if (Radeo.Utilities.Utility.ActionSender.ReadLocks && Radeo.Utilities.Utility.CurrentTransaction.Enabled &&
                    Radeo.Utilities.Utility.CurrentTransaction.HasEnlistment(typeof(MongoMVCCTxn)))
                {
                    MongoMVCCTxn currTxn =
                                    (MongoMVCCTxn)Radeo.Utilities.Utility.CurrentTransaction.GetEnlistment(typeof(MongoMVCCTxn));
                    transactionID = currTxn.ID;
                    useTransaction = true;
                }

                XmlSequence result;

                // Ten attempts with 200 ms pauses give about two seconds before a read that keeps
                // meeting locked records gives up.
                int loopWait = 10;
                int recheckWait = 200;

                bool done = false;

                response = null;
                result = null;

                bool singleTableReal = false;
                for (int i = 0; i < loopWait; i++)
                {
                    Schema.ElementField elementField;
                    if (RunQuery(path, requestDetails, transactionID, useTransaction, out response, out result, out elementField))
                    {
                        if (elementField != null)
                        {
                            // A single-occurrence child field yields one record, not a list.
                            if (elementField.MaxOccurs == 1) singleTableReal = true;
                        }

                        done = true;
                        break;
                    }
                    else
                    {
                        Thread.Sleep(recheckWait);
                    }
                }

                if (!done)
                {
                    throw new ApplicationException("Data writes are too active to read consistently. Consider disabling transactions for this list.");
                }

                if (singleTableReal)
                {
                    // The sequence is replaced by its item at position 1 when it has any; an empty
                    // or null result is left as it is.
                    response.Result = result != null && result.Count > 0 ? result.ItemAt(1) : result;
                }
                else
                {
                    response.Result = result;
                }


                // A path that names one record by ID, outside backlink and descendant searches,
                // returns that record itself when exactly one matched.
                if (path.GetLastPathItem() != null && path.GetLastPathItem().GetIDPredicate() != null && !requestDetails.GetBackLinks && !requestDetails.GetDescendents &&
                    result.Count == 1)
                {
                    response.Result = result.ItemAt(1) as IDataSourceNode;
                }

                // File data requested in the details is handled on the final result, whether that
                // is a node or a sequence.
                this.helper.ProcessFileRequests((IDataSource)response.Result, requestDetails);

            }

            /// <summary>
            /// Returns false only when a record locked by a transaction commit or rollback is read,
            /// which asks the caller to retry. Otherwise it fills the output with rows, a count,
            /// aggregated groups, or the result of a backlink search.
            /// </summary>
            bool RunQuery(CPathExpression path, QuerySource.QueryRequestDetails requestDetails, string txnID, bool inTxn, out QuerySource.QueryResponse response, out XmlSequence output, out Schema.ElementField lastField)
            {
                response = new QuerySource.QueryResponse();

                QueryDocument query = new QueryDocument(false);
                Schema.ComplexType ctype = requestDetails.ExpectedType;

                MongoCollection<BsonDocument> coll = Owner.GetMongoCollection(requestDetails.ExpectedType.Name);

                // A backlink search is rewritten as a descendant search from the root over the
                // foreign table. It matches records whose foreign field links to the record named
                // by the path, plus any other predicates on that path's last step.
                if (requestDetails.GetBackLinks)
                {
                    QuerySource.QueryRequestDetails subQRD = new QuerySource.QueryRequestDetails();
                    subQRD.Fields = requestDetails.Fields;



                    CPathExpression backlinkPath = path;
                    path = path.Clone();

                    CPathPredicate pred =
                                    path.GetLastPathItem() == null ? path.Pred : path.GetLastPathItem().GetPredicate();
                    {
                        // With a foreign record ID, the search is narrowed to that one linking
                        // record. Without one, no extra predicate is carried over from the cloned
                        // path.
                        if (requestDetails.ForeignRecordID != null)
                        {
                            pred.AddPredicate("ID", requestDetails.ForeignRecordID);
                        }
                        else
                        {
                            pred = null;
                        }

                    }

                    subQRD.Path = CPathExpression.Compile("/");
                    subQRD.GetDescendents = true;
                    subQRD.ExpectedType = requestDetails.ForeignTable;
                    subQRD.GetDescendentsType = requestDetails.ForeignTable.Name;
                    subQRD.GetDescendentsPredicate = pred;
                    subQRD.PreferredSort = requestDetails.PreferredSort;
                    subQRD.RowsToReturn = requestDetails.RowsToReturn;
                    subQRD.StartingAtRow = requestDetails.StartingAtRow;

                    if (subQRD.GetDescendentsPredicate == null)
                    {
                        subQRD.GetDescendentsPredicate = new CPathPredicate();
                    }

                    // Only the linked record's ID is kept in the link value. The foreign-field
                    // predicate then resolves through the "__ObjID" copy in PathToQuery.
                    CPathExpression ntest = backlinkPath.Clone();
                    string id =
                                    backlinkPath.GetLastPathItem().GetIDPredicate();
                    ntest.GetLastPathItem().ClearPredicates();
                    ntest.GetLastPathItem().GetPredicate().AddPredicate("ID", id);
                    subQRD.GetDescendentsPredicate.AddPredicate(requestDetails.ForeignField, ntest.ToString());

                    CPathExpression rem =
                                    backlinkPath.Clone();
                    // Non-ID predicates on the backlink path are added to the search, so filters
                    // the caller put next to the ID still apply.
                    rem.GetLastPathItem().LeaveOnlyNonIDPredicates();
                    if (rem.GetLastPathItem().GetPredicate().Items != null)
                    {
                        foreach (CPathPredicateItem pppi in
                                        rem.GetLastPathItem().GetPredicate().Items)
                        {
                            subQRD.GetDescendentsPredicate.AddPredicate(pppi);
                        }
                    }

                    return RunQuery(subQRD.Path, subQRD, txnID, inTxn, out response, out output, out lastField);

                }


                bool deep = false;

                if (requestDetails.GetDescendents)
                {
                    // The descendant predicate is merged into a clone, so the caller's path object
                    // is not changed.
                    path = path.Clone();

                    if (path.GetLastPathItem() == null)
                    {
                        path.Pred = requestDetails.GetDescendentsPredicate ?? new CPathPredicate();
                    }
                    else
                    {
                        path.GetLastPathItem().GetPredicate().AddPredicate(requestDetails.GetDescendentsPredicate);
                    }

                    deep = true;
                }

                MongoCursor<BsonDocument> dcur =
                                    coll.Find(PathToQuery(ctype, txnID, path, deep, false, requestDetails, out lastField));

                output = new XmlSequence();
                output.Schema = ctype.OwnerSchema;
                output.SchemaElementName = ctype.Name;

                int numCols = 0;
                // Without an explicit field list, all primitive fields of the type are returned.
                List<FieldReference> fieldList = requestDetails.Fields == null ?
                    null : new List<FieldReference>(requestDetails.Fields);

                if (fieldList == null)
                {
                    fieldList = new List<FieldReference>();
                    foreach (Schema.ElementField field in requestDetails.ExpectedType.Fields.Values)
                    {
                        if (field.IsTypePrimitive)
                        {
                            FieldReference fr = new FieldReference(field.Name);
                            fieldList.Add(fr);
                        }
                    }
                }

                if (deep)
                {
                    // Deep results need the stored path text to rebuild each record's own path
                    // further down.
                    fieldList.Add(new FieldReference("_Path"));
                }

                bool count = false;

                string countName = null;

                List<string> mongoRetFields = new List<string>();
                Hashtable fieldList2 = new Hashtable();
                Hashtable multiFields = new Hashtable();
                List<string> skippedBlobFields = new List<string>();
                bool aggregate = false;
                List<string> groupsFields = new List<string>();
                List<FieldReference> aggrFields = new List<FieldReference>();

                foreach (FieldReference field in fieldList)
                {
                    bool multiField = false;

                    // Repeated field names are handled once.
                    if (!fieldList2.Contains(field.FieldName))
                    {
                        fieldList2.Add(field.FieldName, true);

                        Schema.ElementField qried = ctype.FindField(field.FieldName);
                        // A name the type does not define, such as an aggregate alias, is treated
                        // as an integer primitive so that the checks below still work.
                        if (qried == null)
                        {
                            qried = new Schema.ElementField();
                            qried.ID = field.FieldName;
                            qried.PrimitiveDataType = typeof(int);
                        }

                        if (qried.SpecialField == Schema.ElementField.SpecialFieldOptions.Blob &&
                            !requestDetails.DownloadFileData && field.DownloadBLOBData != FieldReference.BlobAction.Include)
                        {
                            skippedBlobFields.Add(field.FieldName);
                        }

                        if (field.GroupBy)
                        {
                            aggregate = true;
                            groupsFields.Add(field.FieldName);
                        }

                        // A Count aggregate on a primitive field switches to a plain cursor count.
                        // Any other aggregate switches to the aggregation pipeline.
                        if (qried.IsTypePrimitive && field.AggregateType != AggregateType.None)
                        {
                            if (field.AggregateType == AggregateType.Count)
                            {
                                count = true;
                                countName = field.FieldName;
                                aggrFields.Add(field);
                            }
                            else
                            {
                                aggregate = true;
                                aggrFields.Add(field);
                            }
                        }

                        // Count on a non-primitive field means counting that record's children.
                        // This is done by a separate query per row, and the field is left out of
                        // the projection.
                        if (!qried.IsTypePrimitive && field.AggregateType == AggregateType.Count)
                        {
                            multiFields.Add(qried.Name, true);
                            multiField = true;
                        }

                        if (!multiField)
                        {
                            string normFieldName = field.FieldName;

                            mongoRetFields.Add(normFieldName);
                        }

                        numCols++;
                    }
                }

                // Grouping or value aggregates leave this method and go through the pipeline,
                // which checks locks on its own.
                if (aggregate)
                {
                    return ProcessAggregation(txnID, response, ctype, coll, output, groupsFields, aggrFields, requestDetails, path, deep);
                }



                // Inside a transaction, the lock field is projected so that the row loop below can
                // detect records a committing transaction still holds.
                if (inTxn)
                {
                    mongoRetFields.Add("__ReplacedBy");
                    mongoRetFields.Add("__Locked");
                }

                // Child counts look their rows up by ID.
                if (multiFields.Count > 0 && !mongoRetFields.Contains("ID"))
                {
                    mongoRetFields.Add("ID");
                }

                dcur.SetFields(mongoRetFields.ToArray());

                if (count)
                {
                    XmlInfoSet csn2 = new XmlInfoSet(ctype.OwnerSchema, ctype.Name);

                    try
                    {
                        // The count uses the whole filter. Paging and sorting are not applied, and
                        // lock fields are not inspected.
                        csn2[countName] = dcur.Count();
                    }
                    catch (Exception de)
                    {
                        throw new ApplicationException("Unable to count in query: " + de.Message, de);
                    }

                    output.Add(csn2);

                    response.Result = output;

                    return true;
                }
                else
                {
                    numCols = 0;

                    SortColumn[] sortColumns = ctype.DefaultSort;

                    // A requested sort replaces the type's default sort.
                    if (requestDetails.PreferredSort != null)
                    {
                        sortColumns = requestDetails.PreferredSort;
                    }

                    if (requestDetails != null && requestDetails.GeoSpatialSearch)
                    {
                        // Map-area searches drop any sort, so rows come back in the order the
                        // server gives them.
                        sortColumns = null;
                    }

                    if (sortColumns != null)
                    {

                        SortByBuilder sorts = new SortByBuilder();

                        foreach (SortColumn col in sortColumns)
                        {
                            string field = col.ColumnID;

                            Schema.ElementField ef = ctype.FindField(field);

                            if (ef == null)
                            {
                                throw new ApplicationException("Field for sort key not found");
                            }

                            if (ef.Restrictions != null && ef.Restrictions.Enumeration != null && ef.Restrictions.Enumeration.Length > 0)
                            {
                                // Enumeration fields sort on their "__SI" companion, which holds
                                // the value's enumeration index written by AddLinkFieldObjRefs.
                                // Order then follows the enumeration, not the text.
                                field += DBAction.SortIndexSuffix;
                            }

                            if (col.Direction == SortDirection.Descending)
                            {
                                sorts.Descending(field);
                            }
                            else
                            {
                                sorts.Ascending(field);
                            }

                            numCols++;
                        }

                        dcur.SetSortOrder(sorts);

                    }

                    if (requestDetails.StartingAtRow > 0)
                    {
                        dcur.Skip = (requestDetails.StartingAtRow);
                    }
                    if (requestDetails.RowsToReturn != -1)
                    {
                        // One row beyond the requested count is fetched; -1 means no limit.
                        dcur.Limit = requestDetails.RowsToReturn + 1;
                    }

                    if (Owner.Logging)
                    {
                        Owner.Host.DebugTrace("MongoDBAdapter", "Cursor result: " + dcur.Count());
                    }

                    try
                    {

                        foreach (BsonDocument rec in dcur)
                        {

                            XmlInfoSet csn = new XmlInfoSet(ctype.OwnerSchema, ctype.Name);
                            IDictionary<string, object> dict = (IDictionary<string, object>)BsonTypeMapper.MapToDotNetValue(rec);
                            RemoveMongoFields(dict);
                            Hashtable tab = new Hashtable();

                            foreach (KeyValuePair<string, object> kvp in dict)
                            {
                                if (kvp.Value is Guid)
                                {
                                    tab[kvp.Key] = kvp.Value.ToString();
                                }
                                else
                                {
                                    tab[kvp.Key] = kvp.Value;
                                }

                                // A non-null lock on any row discards everything read so far and
                                // returns false, so the caller waits and queries again.
                                if (kvp.Key.ToString() == "__Locked")
                                {
                                    if (kvp.Value != null)
                                    {
                                        return false;
                                    }
                                }
                            }

                            if (multiFields.Count > 0)
                            {
                                foreach (DictionaryEntry de in multiFields)
                                {
                                    string fieldName = de.Key.ToString();

                                    // For each row and each counted child field, the path is
                                    // pointed at this row's ID and extended by the child name,
                                    // then counted in a fresh snapshot session. A row with ID x
                                    // and child "Orders" gets the count of …[ID=x]/Orders.
                                    CPathExpression cpath = deep ? CPathExpression.Compile("/" + tab["_Path"].ToString().Replace("|", "[ID=").Replace("/", "]/").TrimEnd('/')) : path.Clone();

                                    cpath.GetLastPathItem().GetPredicate().Replace("ID", rec["ID"].AsGuid.ToString());
                                    cpath.AddPath(fieldName);

                                    FieldReference fr = new FieldReference("Count");
                                    fr.AggregateType = AggregateType.Count;

                                    IDataSourceNode node = Owner.Host.RunSnapshotQueryNode(Owner.StartSession(),
                                            cpath, fr);

                                    int count2 = (int)
                                    SaxdaAPI.Utility.ChangeType(node.GetChildData("Count"), typeof(int));

                                    tab[fieldName] = count2;
                                }
                            }

                            csn.SetBulk(tab);

                            output.Add(csn);

                            if (deep)
                            {
                                // The stored "Name|ID/" text is parsed back into a path.
                                // "Customers|a/Orders|b/" gives steps Customers with ID a and
                                // Orders with ID b, and an empty ID gives a step without a
                                // predicate.
                                string pth = tab["_Path"].ToString();

                                CPathExpression cexp = new CPathExpression();

                                List<CPathItem> pathList = new List<CPathItem>();

                                foreach (string track in pth.Split('/'))
                                {
                                    if (track != null && track != "")
                                    {
                                        CPathItem pi = new CPathItem();

                                        pi.Name = track.Split('|')[0];
                                        string ID = track.Split('|')[1];
                                        if (!string.IsNullOrEmpty(ID))
                                        {
                                            pi.GetPredicate().AddPredicate("ID", ID);
                                        }

                                        pathList.Add(pi);
                                    }
                                }

                                cexp.Path = pathList.ToArray();

                                csn.Path = cexp.ToString();
                            }


                        }
                    }
                    catch (Exception e)
                    {
                        if (e is MongoQueryException)
                        {
                            MongoQueryException me = (MongoQueryException)e;
                            int code = me.QueryResult["code"].AsInt32;
                            // The code maps this server error code to the message that the type
                            // has no mapping index; other query errors are rethrown.
                            if (code == 13038)
                            {
                                throw new ApplicationException("Cannot perform geospatial query without mapping feature enabled on this type");
                            }
                            else
                            {
                                throw e;
                            }
                        }

                        if (e is MongoConnectionException)
                        {
                            throw new ApplicationException("Can't connect to the MongoDB Server");
                        }

                        throw new ApplicationException("Unable to query data from MongoDB: " + e.Message, e);
                    }

                    if (!deep)
                    {
                        // For non-deep reads, all rows lie directly under the query path, so their
                        // paths are derived from it in one pass.
                        XmlSequence.SetPaths(path, output);
                    }

                    if (Owner.Logging)
                    {
                        Owner.Host.DebugTrace("MongoDBAdapter", "Actual result: " + (output == null ? "null" : "" + output.Count));
                    }
                }
                return true;
            }

            /// <summary>
            /// The driver's internal _id is never passed to callers; records are identified by
            /// their own ID field.
            /// </summary>
            private void RemoveMongoFields(IDictionary<string, object> lookup)
            {
                lookup.Remove("_id");
            }

            /// <summary>
            /// Builds a $match, $project, $group pipeline and runs it as an aggregate command.
            /// Groups containing any locked record make the method return false so the caller
            /// retries. Paging is applied in memory afterwards.
            /// </summary>
            private bool ProcessAggregation(string txnID, QuerySource.QueryResponse response, Schema.ComplexType ctype, MongoCollection<BsonDocument> coll, XmlSequence output, List<string> groupFields, List<FieldReference> aggrFields, QuerySource.QueryRequestDetails requestDetails, CPathExpression path, bool deep)
            {
                /* Set up group fields */

                /* $match (only committed/transaction-specific data) */
                /* $group (_id containing items to group by, aggregation function - $min, $max, $avg, $first, $last or $sum against column for group aggregations, or $sum:1 for count).
                         if the ID is not among the fields, a new ID is generated for each result record */

                BsonDocument groupExpr = new BsonDocument();

                int index = 0;

                // Group keys become key0, key1… inside the group _id. Each group field is also
                // added as a $max aggregate, which returns the group's shared value, so that the
                // value appears in the output row.
                foreach (string fieldName in groupFields)
                {
                    FieldReference fr;
                    groupExpr.Add("key" + index++, "$" + fieldName);

                    fr = new FieldReference(fieldName);
                    fr.AggregateType = AggregateType.Max;
                    aggrFields.Add(fr);
                }

                BsonDocument groupExpr2 = new BsonDocument();

                BsonDocument projExpr = new BsonDocument();

                bool idGrouped = false;

                // Each aggregate becomes an output field with the same name. For example, Sum on
                // Amount gives {Amount: {$sum: "$Amount"}}, and Count gives {$sum: 1}.
                foreach (FieldReference field in aggrFields)
                {

                    if (field.FieldName == "ID")
                    {
                        idGrouped = true;
                    }

                    string oper = null;
                    string targ = "$" + field.FieldName;

                    if (field.AggregateType == AggregateType.Avg)
                    {
                        oper = "$avg";
                    }
                    else if (field.AggregateType == AggregateType.Count)
                    {
                        oper = "$sum";
                        targ = "1";
                    }
                    else if (field.AggregateType == AggregateType.First)
                    {
                        oper = "$first";
                    }
                    else if (field.AggregateType == AggregateType.Last)
                    {
                        oper = "$last";
                    }
                    else if (field.AggregateType == AggregateType.Max)
                    {
                        oper = "$max";
                    }
                    else if (field.AggregateType == AggregateType.Min)
                    {
                        oper = "$min";
                    }
                    else if (field.AggregateType == AggregateType.Sum)
                    {
                        oper = "$sum";
                    }

                    if (targ == "1")
                    {
                        groupExpr2.Add(field.FieldName, new BsonDocument { { oper, 1 } });
                    }
                    else
                    {
                        groupExpr2.Add(field.FieldName, new BsonDocument { { oper, targ } });
                    }

                    projExpr.Add(field.FieldName, 1);
                }

                // Taking the maximum of __Locked makes a group's value non-null as soon as any of
                // its records is locked.
                groupExpr2.Add("__Locked", new BsonDocument { { "$max", "$__Locked" } });

                groupExpr2.Add("_id", groupExpr);


                projExpr.Add("__Locked", 1);

                // The match stage uses the same location, visibility and predicate filter as a
                // normal read of the prepared path (deep for descendants and back-links).
                IMongoQuery ourQuery = PathToQuery(ctype, txnID, path, deep, false, requestDetails);

                var pipeline = new BsonArray();

                pipeline.Add(new BsonDocument {
                                              { "$match" , ourQuery.ToBsonDocument()}} );

                // The projection keeps only the aggregated fields and the lock field before
                // grouping.
                pipeline.Add(new BsonDocument { { "$project", projExpr } });

                pipeline.Add(new BsonDocument { { "$group", groupExpr2 } });

                CommandDocument cd = new CommandDocument { { "aggregate", coll.Name },
			            { "pipeline", pipeline } 
			          };

                CommandResult cr = coll.Database.RunCommand(cd);

                // The command reply carries the grouped rows in its "result" array.
                BsonArray array = cr.Response["result"].AsBsonArray;

                output.Schema = ctype.OwnerSchema;
                output.SchemaElementName = ctype.Name;

                foreach (BsonDocument rec in array)
                {
                    rec.Remove("_id");

                    if (!idGrouped)
                    {
                        // Without ID among the aggregates, every group row gets a fresh random ID,
                        // so the same group has a different ID on each call.
                        rec.Add("ID", Guid.NewGuid());
                    }

                    if (!(rec["__Locked"] is BsonNull))
                    {
                        response.Result = null;
                        return false;
                    }

                    output.Add(NodeFromBsonDoc(ctype, rec));
                }

                // With 25 groups, StartingAtRow 10 and RowsToReturn 10, rows 0–9 are removed and
                // the remaining 15 are cut to 10. A start at or past the row count leaves no rows.
                if (requestDetails.StartingAtRow > 0)
                {
                    output.RemoveRange(0, Math.Min(requestDetails.StartingAtRow, output.Count));
                }

                if (requestDetails.RowsToReturn > 0)
                {
                    if (output.Count > requestDetails.RowsToReturn)
                    {
                        output.RemoveRange(requestDetails.RowsToReturn, output.Count - requestDetails.RowsToReturn);
                    }
                }

                response.Result = output;
                return true;
            }

            void Impl_NavigateRequest(QuerySource source, string childname, CPathPredicate predicate, QuerySource.QueryRequestDetails requestDetails)
            {
            }

            /// <summary>
            /// Serves as the insert, update or delete action of a session, depending on ActionType.
            /// Under a transaction, writes are stamped so that MongoMVCCTxn can commit or undo
            /// them; without one, they change committed data directly.
            /// </summary>
            public class DBAction
                : IDataDeleteAction, IAction, IDataInsertAction, IDataUpdateAction
            {
                public ActType ActionType;
                public MongoSession Owner;
                Helper helper;

                /// <summary>
                /// Both prefixes are empty, so each "F" constant in TxnFields equals its plain
                /// field name.
                /// </summary>
                public const string txnPrefix = "";
                public const string txnPrefixS = "";

                /// <summary>
                /// Suffix of the field that holds a link field's target ID, written by
                /// AddLinkFieldObjRefs and queried by PathToQuery.
                /// </summary>
                public const string ForeignLinkSuffix = "__ObjID";

                /// <summary>
                /// Suffix of the field that holds an enumeration value's index, used for sorting.
                /// </summary>
                public const string SortIndexSuffix = "__SI";

                public DBAction(MongoSession owner, ActType type)
                {
                    this.helper = new Helper(owner.Owner.Host, true, true, true, true, owner.Owner);
                    helper.DocumentRootFolder = owner.Owner.DocumentRootFolder;
                    Owner = owner;
                    ActionType = type;

                }

                #region IAction Members

                /// <summary>
                /// The generic action members are not served by this class: each throws, except
                /// ExpectsContextPath, which reports false.
                /// </summary>
                Schema.ComplexType IAction.Input
                {
                    get { throw new NotSupportedException(); }
                }

                bool IAction.IsInputSequence
                {
                    get { throw new NotSupportedException(); }
                }

                string IAction.Name
                {
                    get { throw new NotSupportedException(); }
                }

                string IAction.Description
                {
                    get { throw new NotSupportedException(); }
                }

                string IAction.ThrottleByPathField
                {
                    get { throw new NotSupportedException(); }
                }

                bool IAction.Throttle
                {
                    get { throw new NotSupportedException(); }
                }

                bool IAction.ExpectsContextPath
                {
                    get { return false; }
                }

                Schema.ComplexType IAction.ContextPathType
                {
                    get { throw new NotSupportedException(); }
                }

                ActionReturn IAction.Execute(IQuerySourceSession contextSource, string contextPath, IDataSource input, string[] ignoreWarnings, bool validateOnly)
                {
                    throw new NotSupportedException();
                }

                ActionWarning[] IAction.GetPossibleWarnings()
                {
                    throw new NotSupportedException();
                }

                #endregion

                #region IDataInsertAction Members

                /// <summary>
                /// Inserts one node under parentPath. In order: optional pre-insert events,
                /// conversion to BSON, transaction stamps, autonumbers, location fields, link
                /// copies, the write, file handling and post-insert events. An empty node is
                /// accepted without writing anything.
                /// </summary>
                ActionReturn IDataInsertAction.ExecuteInsert(string parentPath, IDataSource node, string[] ignoreWarnings, bool validateOnly, UpdateDetails config)
                {
                    if (node.ChildCount == 0)
                        return new ActionReturn();

                    CPathExpression path = CPathExpression.Compile(parentPath);

                    ActionReturn ret = new ActionReturn();

                    if (config != null)
                    {
                        // A deep insert hands the whole tree to the helper, which calls back into
                        // this action for each record.
                        if (config.IsDeep)
                        {
                            helper.DeepInsert(node.Schema, this, path, node as IDataSourceNode, ignoreWarnings, ref ret, config);
                            return ret;
                        }
                    }

                    bool fireEvents = (config == null) || config.FireEvents;

                    if (fireEvents)
                    {
                        IDataSourceNode nodeTmp = node as IDataSourceNode;
                        // Pre-insert processing may replace the node, so the returned node is used
                        // from here on.
                        ret = helper.PreInsertProcessing(path, ref nodeTmp, ignoreWarnings);
                        node = nodeTmp;
                        if (ret != null)
                        {
                            if (!ret.Successful)
                            {
                                return ret;
                            }
                        }
                    }
                    else
                    {
                        // Without events, defaults are still applied before conversion.
                        XmlInfoSet.SetDefaults(node as IDataSourceNode);
                    }

                    BsonDocument document = NodeToBSON(node as IDataSourceNode, null);

                    DateTime txnStart;
                    string txnID = null;

                    txnID = GetCurrentTxn(out txnStart, node.SchemaElementName);

                    if (txnID != null)
                    {
                        // Under a transaction, the record is written uncommitted and owned by it,
                        // and stays invisible to others until ApplyInserts commits it.
                        AddInsertTransactionFields(txnStart, txnID, document);
                    }
                    else
                    {
                        // Without a transaction the record is committed at once.
                        document.Add(TxnFields.Committed, true);
                        document.Add(TxnFields.Owner, BsonNull.Value);
                    }

                    // The parent path gains the new record's ID, so /Customers[ID=a]/Orders
                    // becomes /Customers[ID=a]/Orders[ID=b]. This extended path feeds _Path, the
                    // external cache, file handling and the post-insert events.
                    path.AppendPredicate("ID", node.GetChildData("ID"));

                    Schema.ComplexType node_ctype = node.Schema.FindElement(node.SchemaElementName);

                    if (!string.IsNullOrEmpty(node_ctype.ExternalDataSource))
                    {
                        SqlQuerySession.SetUpExternalDataSourceCache(Owner.Owner.Host, node_ctype);
                        node_ctype.ExternalDataSourceCache.Insert(path, node as IDataSourceNode, null);
                    }
                    else
                    {

                        MongoCollection<BsonDocument> coll = Owner.Owner.GetMongoCollection(node_ctype.Name);


                        foreach (Schema.ElementField field in node_ctype.Fields.Values)
                        {
                            /* Some fields can be generated automatically by the
                             * Adapter: Check for these fields */
                            if (field.SpecialField == Schema.ElementField.SpecialFieldOptions.AutoPK)
                            {
                                // Autonumbers come from one counter document per type in
                                // "_CounterValues". The upserting increment returns the new value,
                                // so the first record of a type gets 1, the next 2. A type with
                                // two autonumber fields takes two consecutive values for one
                                // record.
                                MongoCollection<BsonDocument> sequences = Owner.Owner.GetMongoCollection("_CounterValues");

                                FindAndModifyResult far =
                                    sequences.FindAndModify(Query.EQ("Type", node_ctype.Name) /* query */,
                            SortBy.Descending("Counter") /* sort by */,
                            MongoDB.Driver.Builders.Update.Inc("Counter", 1), /* update */
                            true, /* return new doc */
                            true /* upsert */);

                                document[field.Name] = far.ModifiedDocument["Counter"].AsInt32;
                            }
                        }

                        try
                        {
                            Guid parent = Guid.Empty;
                            string field = path.Path[path.Path.Length - 1].Name;

                            if (path.Path.Length > 1)
                            {
                                // The parent is the second-to-last step's ID, and that step must
                                // carry an ID. Root-level records get no _Parent, which matches
                                // the "_Parent absent" filter in PathToQuery.
                                parent = new Guid(path.Path[path.Path.Length - 2].GetIDPredicate().ToString());
                            }

                            if (parent != Guid.Empty)
                            {
                                document.Set("_Parent", BsonValue.Create(parent));
                            }

                            document.Set("_Field", BsonValue.Create(field));
                            // _Field and _Path are the values the non-deep and deep filters in
                            // PathToQuery select on.
                            document.Set("_Path", BsonValue.Create(Owner.GetStringPath(path)));

                            // Add references by id for link fields
                            AddLinkFieldObjRefs(node_ctype, document);

                            MongoInsertOptions options = new MongoInsertOptions();
                            options.SafeMode = SafeMode.True;

                            if (Owner.Owner.Logging)
                            {
                                Owner.Owner.Host.DebugTrace("MongoDB", "Inserting: " + document.ToJson());
                            }

                            // An acknowledged insert makes unique-index violations arrive here as
                            // exceptions instead of being lost.
                            SafeModeResult sResult = coll.Insert(document, options);

                            if (sResult != null)
                            {
                                if (sResult.ErrorMessage != null)
                                {
                                    throw new ApplicationException("Error inserting: " + sResult.ErrorMessage);
                                }
                            }


                        }
                        catch (Exception e)
                        {
                            // A duplicate key becomes a dedicated exception, and the failure is
                            // returned as an INSERR warning instead of being thrown.
                            e = ProcessMongoException(e);

                            if (ret == null)
                            {
                                ret = new ActionReturn();
                            }

                            ret.Successful = false;
                            ret.AddWarning("INSERR", e.Message, e);
                            return ret;
                        }

                        helper.CheckForFileData(path, node as IDataSourceNode, node_ctype, Helper.FileOperation.Insert, false);
                    }

                    if (fireEvents)
                    {
                        // After post-insert events, a successful insert returns a new, empty
                        // result.
                        ret = helper.PostInsertProcessing(path, path.ToString(), node as IDataSourceNode, ignoreWarnings);
                        if (ret != null)
                        {
                            if (!ret.Successful)
                            {
                                return ret;
                            }
                        }
                    }
                    else
                    {
                        return new ActionReturn();
                    }

                    return new ActionReturn();

                }

                /// <summary>
                /// Server codes 11000 and 11001 are turned into the helper's duplicate-key
                /// exception with a readable message. Every other exception is returned unchanged.
                /// </summary>
                static Exception ProcessMongoException(Exception ex)
                {
                    if (ex is MongoSafeModeException)
                    {
                        MongoSafeModeException me = (MongoSafeModeException)ex;
                        int code = me.CommandResult.Response["code"].AsInt32;
                        if (code == 11000 || code == 11001)
                        {
                            ex = new Helper.DuplicateKeyException("A record with that value already exists");
                        }
                    }

                    return ex;
                }

                /// <summary>
                /// Names of the bookkeeping fields shared with MongoMVCCTxn and PathToQuery; the
                /// "F" variants add the empty prefix.
                /// </summary>
                public class TxnFields
                {
                    public const string Owner = "__Owner";
                    public const string OwnerF = txnPrefix + "__Owner";
                    public const string Created = "__CreatedBy";
                    public const string CreatedF = txnPrefix + "__CreatedBy";
                    public const string Modified = "__ModifiedBy";
                    public const string ModifiedF = txnPrefix + "__ModifiedBy";
                    public const string Deleted = "__DeletedBy";
                    public const string DeletedF = txnPrefix + "__DeletedBy";
                    public const string Replaced = "__ReplacedBy";
                    public const string ReplacedF = txnPrefix + "__ReplacedBy";
                    public const string Committed = "__Committed";
                    public const string CommittedF = txnPrefix + "__Committed";
                    public const string AffectedBy = "__AffectedBy";
                    public const string AffectedByF = txnPrefix + "__AffectedBy";
                    public const string ServerStart = "__ServerStart";
                    public const string ServerStartF = txnPrefix + "__ServerStart";
                    public const string Locked = "__Locked";
                    public const string LockedF = txnPrefix + "__Locked";
                    public const string Operation = "__Operation";
                    public const string OperationF = txnPrefix + "__Operation";
                }

                /// <summary>
                /// A new record starts uncommitted, owned and created by the transaction, and
                /// stamped with this run's start so that recovery can find it after a crash.
                /// </summary>
                void AddInsertTransactionFields(DateTime startDate, string txnID, BsonDocument bson)
                {
                    bson.Add(TxnFields.ServerStart, Owner.Owner.ServerStartDate);
                    bson.Add(TxnFields.Owner, txnID);
                    bson.Add(TxnFields.Created, txnID);
                    bson.Add(TxnFields.Committed, false);
                }

                /// <summary>
                /// With onClone, the clone becomes the transaction's uncommitted working copy.
                /// Otherwise the committed original is marked replaced and affected by the
                /// transaction, which hides it from that transaction's reads.
                /// </summary>
                void AddUpdateTransactionFields(string txnID, BsonDocument bson, bool onClone, string origID)
                {

                    if (onClone)
                    {
                        bson.Set(TxnFields.ServerStart, Owner.Owner.ServerStartDate);
                        bson.Set(TxnFields.Owner, txnID);
                        bson.Set(TxnFields.Modified, txnID);
                        bson.Set(TxnFields.Committed, false);

                    }
                    else
                    {
                        bson.Set(TxnFields.ServerStart, Owner.Owner.ServerStartDate);
                        bson.Set(TxnFields.Replaced, txnID);
                        bson.Set(TxnFields.AffectedBy, txnID);
                    }
                }

                /// <summary>
                /// A committed record pending deletion keeps its data and gets owner and deleted-by
                /// marks. Readers in the transaction stop seeing it, while others still do until
                /// commit.
                /// </summary>
                void AddDeleteTransactionFields(string txnID, BsonDocument bson)
                {

                    bson.Set(TxnFields.ServerStart, Owner.Owner.ServerStartDate);
                    bson.Set(TxnFields.Owner, txnID);
                    bson.Set(TxnFields.Deleted, txnID);

                }

                /// <summary>
                /// Returns null, meaning no transaction, when read locks are off. Otherwise it
                /// starts and enrolls a new MongoMVCCTxn or joins the enlisted one, and registers
                /// the collection either way so that the commit phases will visit it.
                /// </summary>
                string GetCurrentTxn(out DateTime date, string collectionName)
                {
                    string txnID = null;
                    date = DateTime.MinValue;

                    if (!Radeo.Utilities.Utility.ActionSender.ReadLocks)
                    {
                        return null;
                    }

                    if (Radeo.Utilities.Utility.CurrentTransaction.ShouldStartTxn(typeof(MongoMVCCTxn)))
                    {
                        MongoMVCCTxn newTx = new MongoMVCCTxn(Owner.Owner);
                        newTx.Register(collectionName);
                        Radeo.Utilities.Utility.CurrentTransaction.Enroll(newTx);
                        txnID = newTx.ID;
                        date = newTx.StartDate;
                    }
                    else if (Radeo.Utilities.Utility.CurrentTransaction.Enabled)
                    {
                        MongoMVCCTxn currTx
                                        = (MongoMVCCTxn)Radeo.Utilities.Utility.CurrentTransaction.GetEnlistment(typeof(MongoMVCCTxn));
                        txnID = currTx.ID;
                        date = currTx.StartDate;

                        currTx.Register(collectionName);
                    }

                    return txnID;
                }

                /// <summary>
                /// Converts a node's simple values directly. It then adds file fields as text
                /// without their bytes, decimals as doubles, the ID as a Guid, and for mapped types
                /// a "_loc" pair of [longitude, latitude].
                /// </summary>
                BsonDocument NodeToBSON(IDataSourceNode node, Schema.ComplexType ctype)
                {
                    List<string> keys = new List<string>();

                    if (ctype == null)
                    {
                        ctype = node.Schema.FindElement(node.SchemaElementName);
                    }

                    Hashtable ht = new Hashtable();
                    foreach (DictionaryEntry de in node.GetDictionaryEnumerable())
                    {
                        // Child data sources are not stored in this document. File data and
                        // decimals are left out here and added in converted form below.
                        if (!(de.Value is IDataSource) && !(de.Value is FileData) && !(de.Value is decimal))
                        {
                            keys.Add(de.Key.ToString());
                        }
                    }

                    BsonDocument doc =
                        new BsonDocument(node.GetDictionaryEnumerable() as IDictionary, keys);

                    foreach (DictionaryEntry de in node.GetDictionaryEnumerable())
                    {
                        if (de.Value is FileData)
                        {
                            FileData fd = de.Value as FileData;
                            FileData fd2 = new FileData();
                            fd2.FileName = fd.FileName;
                            fd2.ContentType = fd.ContentType;
                            // Only the file's name and content type go into the text value,
                            // because the copy carries an empty byte array.
                            fd2.Bytes = new byte[0];

                            doc.Set(de.Key.ToString(), Owner.helper.GetTextValueForFileStream(fd2));
                        }

                        if (de.Value is decimal)
                        {
                            /* Decimals are stored as doubles */
                            doc.Set(de.Key.ToString(), (double)SaxdaAPI.Utility.ChangeType(de.Value, typeof(double)));
                        }

                    }

                    object ID = node.GetChildData("ID");
                    if (ID != null)
                    {
                        if (ID is string)
                        {
                            // IDs are stored as Guids, matching the Guid values that PathToQuery
                            // compares against.
                            ID = new Guid(ID.ToString());
                        }

                        doc.Set("ID", BsonValue.Create(ID));
                    }

                    if (ctype.Features != null)
                    {
                        if (ctype.Features.SupportsMapping)
                        {
                            // Both coordinates must be present; otherwise no _loc is written, and
                            // the record does not take part in map-area searches.
                            if (node.GetChildData("_LocLongitude") != null &&
                                node.GetChildData("_LocLatitude") != null)
                            {
                                doc.Add("_loc", BsonArray.Create(new double[] {
				(double)SaxdaAPI.Utility.ChangeType(node.GetChildData("_LocLongitude"), typeof(double)),
				(double)SaxdaAPI.Utility.ChangeType(node.GetChildData("_LocLatitude"), typeof(double))
				}));
                            }
                        }
                    }

                    return doc;
                }

                #endregion

                #region IDataUpdateAction Members

                /// <summary>
                /// Updates the record at path. When events fire, a lazily loaded copy of the stored
                /// record is given to the pre- and post-update handlers next to the new values. An
                /// empty node is accepted without change.
                /// </summary>
                ActionReturn IDataUpdateAction.ExecuteUpdate(string path, IDataSource node, string[] ignoreWarnings, bool validateOnly, UpdateDetails config)
                {
                    if (node.ChildCount == 0)
                        return new ActionReturn();

                    Schema.ComplexType ctype = node.Schema.FindElement(node.SchemaElementName);

                    bool fireEvents = true;
                    if (config != null)
                    {
                        fireEvents = config.FireEvents;
                    }

                    CPathExpression cpath = CPathExpression.Compile(path);

                    IDataSourceNode origNode = fireEvents ? new LazyNode(Owner.Owner.Host, Owner.Owner, cpath, ctype.OwnerSchema, ctype.Name) as IDataSourceNode : null;

                    ActionReturn ret = new ActionReturn();

                    if (fireEvents)
                    {
                        IDataSourceNode preUpdateNode = node as IDataSourceNode;
                        ret = helper.PreUpdateProcessing(cpath, origNode, ref preUpdateNode, ignoreWarnings);
                        node = preUpdateNode;
                        if (ret != null)
                        {
                            if (!ret.Successful)
                            {
                                return ret;
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(ctype.ExternalDataSource))
                    {
                        SqlQuerySession.SetUpExternalDataSourceCache(Owner.Owner.Host, ctype);
                        ctype.ExternalDataSourceCache.Update(cpath, node as IDataSourceNode);
                    }
                    else
                    {
                        ret = this.PerformUpdate(cpath, node);
                        if (ret != null)
                        {
                            if (!ret.Successful)
                            {
                                // A failed write is thrown as the ActionReturn itself, unlike the
                                // returned failures of the event steps.
                                throw ret;
                            }
                        }

                        helper.CheckForFileData(cpath, node as IDataSourceNode, ctype, Helper.FileOperation.Update, false);
                    }

                    if (fireEvents)
                    {
                        ret = helper.PostUpdateProcessing(cpath, path, ctype, origNode, node as IDataSourceNode, ignoreWarnings);
                        if (ret != null)
                        {
                            if (!ret.Successful)
                            {
                                return ret;
                            }
                        }
                    }

                    if (ret == null)
                    {
                        ret = new ActionReturn();
                    }

                    return ret;
                }

                /// <summary>
                /// Writes a node's fields onto the stored record. Under a transaction, the first
                /// update of a committed record creates a working clone and marks the original as
                /// replaced, and the $set then targets only the clone. Without a transaction, the
                /// committed record is changed directly.
                /// </summary>
                ActionReturn PerformUpdate(CPathExpression cpath, IDataSource node)
                {
                    string transactionID = null;

                    Schema.ComplexType ctype = node.Schema.FindElement(node.SchemaElementName);

                    if (ctype == null)
                    {
                        throw new ApplicationException("The type of this record is not valid");
                    }

                    DateTime txnStart;
                    transactionID = GetCurrentTxn(out txnStart, node.SchemaElementName);

                    MongoCollection<BsonDocument> coll = Owner.Owner.GetMongoCollection(node.SchemaElementName);

                    ActionReturn ret = new ActionReturn();

                    if (transactionID != null)
                    {

                        // The record is looked up as the current transaction sees it.
                        IMongoQuery query1 =
                                        Owner.PathToQuery(ctype, transactionID, cpath, false, false, null);

                        MongoCursor<BsonDocument> cur = null;

                        cur = coll.Find(query1);

                        bool sameTx = false;

                        BsonDocument committed = null;

                        foreach (BsonDocument rec in cur)
                        {
                            // A record without an owner is the committed version. One owned by
                            // this transaction means an earlier write in the same transaction
                            // already created its working copy.
                            if (rec["__Owner"].IsBsonNull)
                            {
                                committed = rec;
                            }
                            else if (rec["__Owner"].AsString == transactionID)
                            {
                                sameTx = true;
                            }
                        }

                        // The clone is made only once per record and transaction.
                        if (!sameTx && committed != null)
                        {
                            var oldDocClone
                                            = committed.Clone().AsBsonDocument;
                            // The clone gets its own driver _id, so it is stored as a second
                            // document beside the original.
                            oldDocClone.Set("_id", ObjectId.GenerateNewId());

                            AddUpdateTransactionFields(transactionID, oldDocClone, true, null);
                            AddUpdateTransactionFields(transactionID, committed, false, oldDocClone["_id"].AsObjectId.ToString());

                            var insertOptns = new MongoInsertOptions();
                            insertOptns.SafeMode = SafeMode.True;

                            if (Owner.Owner.Logging)
                            {
                                Owner.Owner.Host.DebugTrace("MongoDB", "Updating: " + committed.ToJson());
                            }

                            // The original is saved with its replaced and affected marks before
                            // the clone is inserted.
                            coll.Save(committed, insertOptns);

                            var insertOptns2 = new MongoInsertOptions();
                            insertOptns2.SafeMode = SafeMode.True;

                            try
                            {
                                if (Owner.Owner.Logging)
                                {
                                    Owner.Owner.Host.DebugTrace("MongoDB", "Inserting: " + oldDocClone.ToJson());
                                }

                                // A unique-index collision on the clone is reported as an UPERR
                                // warning.
                                coll.Insert(oldDocClone, insertOptns2);
                            }
                            catch (Exception ee)
                            {
                                ee = ProcessMongoException(ee);
                                ret = new ActionReturn();
                                ret.Successful = false;
                                ret.AddWarning("UPERR", ee.Message, ee);
                                return ret;
                            }
                        }
                    }

                    BsonDocument document = NodeToBSON(node as IDataSourceNode, ctype);

                    // Add references by id for link fields
                    AddLinkFieldObjRefs(ctype, document);

                    UpdateDocument update = new UpdateDocument { 
					                    { "$set", document }
					                };

                    // In a transaction the filter selects only the records this transaction owns
                    // (its clones and its own inserts), and outside one it selects the committed record.
                    bool performUpdateQueryRecord = transactionID == null ? false : true;

                    IMongoQuery query = Owner.PathToQuery(ctype, transactionID, cpath, false, performUpdateQueryRecord, null);

                    try
                    {
                        MongoUpdateOptions moptions = new MongoUpdateOptions();
                        moptions.SafeMode = SafeMode.True;

                        // No multi flag is set, so at most one matching document is updated.
                        coll.Update(query,
                                update, moptions);
                    }
                    catch (Exception e)
                    {
                        e = ProcessMongoException(e);
                        ret = new ActionReturn();
                        ret.Successful = false;
                        ret.AddWarning("UPERR", e.Message, e);
                        return ret;
                    }

                    ret.Successful = true;

                    return ret;

                }

                /// <summary>
                /// Keeps two kinds of derived fields in step with the document. Each link field
                /// present gets a copy of its target's ID under "__ObjID", and each enumeration
                /// field present gets its enumeration index under "__SI".
                /// </summary>
                static void AddLinkFieldObjRefs(Schema.ComplexType ctype, BsonDocument bson)
                {
                    foreach (Schema.ElementField field in ctype.Fields.Values)
                    {
                        if (bson.Contains(field.Name))
                        {
                            if (!string.IsNullOrEmpty(field.ForeignLink))
                            {
                                try
                                {
                                    // A link value such as a path ending in Customers[ID=a] stores
                                    // "a" in the "__ObjID" field; an empty value writes nothing. A
                                    // value that is not text or does not compile as a path throws
                                    // with the field and type names.
                                    string path = bson[field.Name].AsString;
                                    if (!string.IsNullOrEmpty(path))
                                    {
                                        CPathExpression cpath =
                                                        CPathExpression.Compile(Schema.GetForeignLinkFieldPath(path));
                                        string ID = cpath.GetLastPathItem().GetIDPredicate();
                                        if (ID != null)
                                        {
                                            bson.Set(field.Name + ForeignLinkSuffix,
                                                    ID);
                                        }
                                    }
                                }
                                catch (Exception ee)
                                {
                                    throw new ApplicationException("The path specified in '" + field.Name + "' of type '" + ctype.Name + "' is not a valid link path");
                                }
                            }
                            else if (field.Restrictions != null)
                            {
                                if (field.Restrictions.Enumeration != null && field.Restrictions.Enumeration.Length > 0)
                                {
                                    int index = 0;

                                    try
                                    {
                                        // Values the enumeration lookup cannot place, including
                                        // non-text values, are stored with index -1.
                                        index = field.Restrictions.GetIndexForEnum(bson[field.Name].AsString);
                                    }
                                    catch (Exception e)
                                    {
                                        index = -1;
                                    }

                                    bson.Set(field.Name + SortIndexSuffix,
                                            index);
                                }
                            }
                        }
                    }
                }


                #endregion

                #region IDataDeleteAction Members

                /// <summary>
                /// Deletes through the helper's cascade, which calls PerformDelete for each
                /// affected path. An ActionReturn thrown along the way is returned as the result,
                /// other exceptions are wrapped, and success returns null.
                /// </summary>
                public ActionReturn Delete(CPathExpression path, Schema.ComplexType ctype, IDataSourceNode node, string[] ignoreWarnings, bool deleteBecauseOfMove)
                {
                    string fullPath = path.ToString();

                    Helper.DeleteHandler del = PerformDelete;

                    try
                    {
                        helper.CascadeDelete(null, path.ToString(true), path, ctype, ignoreWarnings, del, true, false, deleteBecauseOfMove, false);
                    }
                    catch (ActionReturn ar)
                    {
                        return ar;
                    }
                    catch (Exception e)
                    {
                        ActionReturn ret = new ActionReturn(e);
                        return ret;
                    }

                    return null;
                }

                ActionReturn IDataDeleteAction.ExecuteDelete(string complexType, string path, string[] ignoreWarnings, bool validateOnly, UpdateDetails config)
                {
                    Schema schema;
                    string returnType;

                    Owner.Owner.GetQueryResultSchema(out schema, out returnType);

                    Schema.ComplexType ctype = schema.FindElement(complexType);
                    XmlInfoSet csn = new XmlInfoSet(ctype.OwnerSchema, ctype.Name);

                    CPathExpression cexp = CPathExpression.Compile(path);

                    // The root path cannot be deleted.
                    if (path == "/")
                    {
                        throw new ApplicationException("Cannot delete root");
                    }

                    csn[ctype.PrimaryKey.Field1] = cexp.GetLastPathItem().GetPredicate().GetValue(ctype.PrimaryKey.Field1);

                    return this.Delete(cexp, ctype, csn, ignoreWarnings, config != null && config.DeletingBecauseOfMove);

                }

                /// <summary>
                /// Deletes one path for the cascade. External types go to their cache. Under a
                /// transaction, committed records are only marked and uncommitted ones are removed
                /// at once. Without a transaction, every match is removed. Stored files are cleaned
                /// up afterwards unless the delete is part of a move.
                /// </summary>
                void PerformDelete(string path, Schema.ComplexType ctype, bool deleteBecauseOfMove, IDataSourceSequence idList)
                {
                    CPathExpression cpath = CPathExpression.Compile(path);

                    ActionReturn ret = null;

                    if (!string.IsNullOrEmpty(ctype.ExternalDataSource))
                    {

                        SqlQuerySession.SetUpExternalDataSourceCache(Owner.Owner.Host,
                                            ctype);

                        ret = ctype.ExternalDataSourceCache.Delete(cpath);

                        if (!ret.Successful)
                        {
                            throw ret;
                        }

                        return;
                    }

                    DateTime txnStart;
                    string transactionID = GetCurrentTxn(out txnStart, ctype.Name);

                    bool performRealDelete = true;

                    // The filter sees records as the current transaction does, so its own inserts
                    // and clones are included and replaced originals are not.
                    IMongoQuery query1 =
                                    Owner.PathToQuery(ctype, transactionID, CPathExpression.Compile(path), false, false, null);

                    MongoCollection<BsonDocument> coll = Owner.Owner.GetMongoCollection(ctype.Name);

                    ret = new ActionReturn();

                    if (transactionID != null)
                    {
                        foreach (BsonDocument rec in coll.Find(query1))
                        {
                            // Committed data is only marked, so it can be restored on rollback and
                            // is removed by ApplyDeletes at commit.
                            if (rec["__Committed"].AsBoolean)
                            {
                                AddDeleteTransactionFields(transactionID, rec);
                                if (Owner.Owner.Logging)
                                {
                                    Owner.Owner.Host.DebugTrace("MongoDB", "Updating for Delete: " + rec.ToJson());
                                }
                                coll.Save(rec, SafeMode.True);
                                performRealDelete = false;
                            }
                            else
                            {
                                // Records that exist only inside this transaction are removed
                                // right away, each through a filter built from its own ID.
                                CPathExpression cpath1 = cpath.Clone();
                                cpath1.GetLastPathItem().ClearPredicates();
                                cpath1.AppendPredicate("ID", rec["ID"].AsGuid.ToString());

                                query1 =
                                                Owner.PathToQuery(ctype, transactionID, cpath1, false, false, null);

                                DeleteRecord(ret, true, query1, coll);
                            }
                        }
                    }
                    else
                    {


                        // Without a transaction, the remove deletes every committed record the
                        // path matches.
                        DeleteRecord(ret, performRealDelete, query1, coll);
                    }



                    ret.Successful = true;

                    if (!deleteBecauseOfMove)
                    {
                        // A path with an ID cleans up that record's files. Otherwise each ID in
                        // the supplied list is appended to the path and cleaned up in turn.
                        if (cpath.GetLastPathItem().GetIDPredicate() != null)
                            helper.CheckForFileData(cpath, null, ctype, Helper.FileOperation.Delete, false);
                        else if (idList != null)
                        {
                            foreach (IDataSourceNode result in idList)
                            {
                                string fillinpred = result.GetChildData("ID").ToString();
                                CPathExpression cpath1 = cpath.Clone();
                                cpath1.AppendPredicate("ID", fillinpred);

                                helper.CheckForFileData(cpath1, null, ctype, Helper.FileOperation.Delete, false);
                            }
                        }
                    }
                }

                /// <summary>
                /// A failed remove is recorded as a REMERR warning, and the ActionReturn is thrown
                /// so that the cascade stops.
                /// </summary>
                void DeleteRecord(ActionReturn ret, bool performRealDelete, IMongoQuery query, MongoCollection<BsonDocument> coll)
                {
                    try
                    {
                        if (performRealDelete)
                        {
                            if (Owner.Owner.Logging)
                            {
                                Owner.Owner.Host.DebugTrace("MongoDB", "Deleting: " + query.ToJson());
                            }

                            coll.Remove(query, SafeMode.True);
                        }
                    }
                    catch (Exception e)
                    {
                        ret.Successful = false;
                        ret.AddWarning("REMERR", "Unable to remove: " + e.Message, e);
                        throw ret;
                    }
                }

                #endregion

                public enum ActType
                {
                    Update,
                    Insert,
                    Delete
                }
            }
        }
    }
}
