/*
 * Tells the shared SQL layer which optional SQL features a provider has. Each provider fills one
 * instance in its constructor and hands it out through GetSupportedFeatures.
 */
using System;

namespace XmlDbAdapter
{
    [Serializable]
    public class SqlDbFeatures
    {
        public bool SupportsCaseInSelect;
        public bool RequiresServer;
        public bool SupportsTimeout;
        public bool SupportsArithAbort;
        public bool SupportsBatchedQueries;
        public bool SupportsClusteredIndexes;
        public bool SupportsForeignKeys;
        public bool SupportsSqlVariables;
        public bool SupportsHasRows;
        public bool SupportsDeepQuery;
        public bool SupportsScalarSubQueries;
        public SQLFlavors SQLFlavor;
    }
}
