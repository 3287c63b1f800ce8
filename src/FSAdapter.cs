/*
 * Reports data-source features and a query result schema to a host query engine. The host arrives
 * through OnLoadComplete and is kept in Host. The result schema comes from GetDatabaseSchema: it
 * is the fixed DatabaseSchema when no reference is set, and otherwise the reference is resolved
 * once through the host and cached. Starting a session and asking for the size both throw
 * NotImplementedException.
 */
using System;
using System.Windows.Forms;
using SaxdaAPI;

namespace XmlDbAdapter
{
    public class FSAdapter : UserControl, ICeliumClient, IQuerySourceSession, ISchemaSource
    {
        public IQueryEngineHost Host = null;
        public Schema SchemaRoot = null;

        public string DatabaseSchemaRef = null;
        public Schema DatabaseSchema = new Schema();
        public string DocumentRootFolder = null;
        private Schema cache_schema = null;
        private string cache_addr = null;

        public Schema GetDatabaseSchema(IQueryEngineHost host)
        {
            // Without a host, null is returned even when a fixed DatabaseSchema is set.
            if (host == null)
                return null;
            if (string.IsNullOrEmpty(DatabaseSchemaRef))
                return DatabaseSchema;
            // The filled cache is returned even if DatabaseSchemaRef later changes. A resolve that
            // yields no Schema leaves the cache null, so the next call asks the host again.
            if (cache_schema != null)
                return cache_schema;
            cache_schema = host.Resolve(DatabaseSchemaRef) as Schema;
            return cache_schema;
        }


        #region ICeliumClient

        public FSAdapter()
        {
        }


        DatabaseFeatures IQuerySourceSession.Features { get { return new DatabaseFeatures(); } }

        long IQuerySourceSession.GetDatabaseSize()
        {            
            throw new NotImplementedException();
        }

        void ISchemaSource.GetQueryResultSchema(out Schema schema, out string rootType)
        {
            if (Host == null)
            {
                schema = null; rootType = null;
                return;
            }
            schema= GetDatabaseSchema(Host);
            rootType= schema == null || schema.Root == null ? null : schema.Root.Name;
        }

        void ICeliumClient.OnLoadComplete(IQueryEngineHost ws)
        {
            
            Host = ws;

        }

        QuerySource IQuerySourceSession.StartSession()
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
