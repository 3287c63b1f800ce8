// Stand-in for the host API's query-session types: QuerySource with its request and response,
// QuerySourceImpl (a query source that raises events), FieldReference, AggregateType, Synchronizer
// (transfer settings) and DatabaseFeatures.
using System;
using System.Collections.Generic;

namespace SaxdaAPI
{
    /// <summary>
    /// A query session. The host calls Reset, then Navigate once per path step, then Realize(path, request);
    /// writes go through InsertAction, UpdateAction and DeleteAction.
    /// </summary>
    public abstract class QuerySource
    {
        public delegate void NavigateHandler(QuerySource source, string childName, CPathPredicate predicate, QueryRequestDetails details);
        public delegate void RealizeHandler(QuerySource source, CPathExpression path, QueryRequestDetails details, out QueryResponse response);
        public delegate void ResetHandler(QuerySource source);
        public delegate IDeepQueryProvider GetDeepQueryProcessorHandler(QuerySource source);
        public delegate string ResolveRecordNumberHandler(QuerySource source, string ctype, int recNum);
        public delegate string SetCounterSeedHandler(QuerySource source, string ctype, int nextRecNum);

        /// <summary>Cursor state kept by the implementation.</summary>
        public object Tag { get; set; }
        public object Tag2 { get; set; }
        /// <summary>The component that started the session.</summary>
        public object Owner { get; set; }
        public IDataInsertAction InsertAction { get; set; }
        public IDataUpdateAction UpdateAction { get; set; }
        public IDataDeleteAction DeleteAction { get; set; }

        public abstract void Reset();
        public abstract void Navigate(string childName, CPathPredicate predicate, QueryRequestDetails requestDetails);
        public abstract QueryResponse Realize(CPathExpression path, QueryRequestDetails request);
        public abstract IDeepQueryProvider GetDeepQueryProcessor();
        public abstract string ResolveRecordNumber(string ctypeName, int recNum);
        public abstract void SetCounterSeed(string ctypeName, int nextRecNum);

        /// <summary>Saves and restores the cursor; none by default.</summary>
        public virtual object Bookmark
        {
            get { return null; }
            set { }
        }

        public virtual object AddInterest()
        {
            return null;
        }

        public virtual void RemoveInterest(object token)
        {
        }

        public virtual IDeepInsertProvider GetDeepInsertProcessor()
        {
            return null;
        }

        /// <summary>What to return. A new instance asks for everything: all rows, fields and flags off.</summary>
        public class QueryRequestDetails
        {
            public enum LockHint { RowLockExclusive, FastFirstRow, NoLock, PageLock, ReadCommitted, ReadUnCommitted, RowLock, Serializable, TableLock }

            /// <summary>Null means all fields.</summary>
            public FieldReference[] Fields { get; set; }
            /// <summary>Null means the type's DefaultSort.</summary>
            public SortColumn[] PreferredSort { get; set; }
            /// <summary>-1 means no limit.</summary>
            public int RowsToReturn { get; set; } = -1;
            /// <summary>Rows to skip, 0-based.</summary>
            public int StartingAtRow { get; set; }
            public bool ChangesOnly { get; set; }
            public bool DownloadFileData { get; set; }
            public bool DownloadFileAsSnapshot { get; set; }
            public bool GetInternalFileID { get; set; }
            public bool IncludeRecIDs { get; set; }
            public bool AllowExternalData { get; set; }
            /// <summary>The path being realized.</summary>
            public CPathExpression Path { get; set; }
            public Schema.ComplexType ExpectedType { get; set; }

            /// <summary>Records of ForeignTable whose ForeignField links to the record at the path (only ForeignRecordID when set).</summary>
            public bool GetBackLinks { get; set; }
            public Schema.ComplexType ForeignTable { get; set; }
            public string ForeignField { get; set; }
            public object ForeignRecordID { get; set; }

            /// <summary>Every record of GetDescendentsType anywhere under the path that passes GetDescendentsPredicate.</summary>
            public bool GetDescendents { get; set; }
            public string GetDescendentsType { get; set; }
            public CPathPredicate GetDescendentsPredicate { get; set; }

            /// <summary>Records within GeoSpatialBox, or else near the given point.</summary>
            public bool GeoSpatialSearch { get; set; }
            public GeoSpatialBox GeoSpatialBox { get; set; }
            public double GeoSpatialLongitude { get; set; }
            public double GeoSpatialLatitude { get; set; }

            public LockHint DefaultLock { get; set; } = LockHint.ReadCommitted;
            /// <summary>Per-type lock hints overriding DefaultLock; may be null.</summary>
            public Dictionary<Schema.ComplexType, LockHint> LockHintsByType { get; set; }
        }

        public class QueryResponse
        {
            /// <summary>A node or a sequence.</summary>
            public object Result { get; set; }
        }
    }

    /// <summary>A rectangle of longitudes and latitudes.</summary>
    public class GeoSpatialBox
    {
        public double Long1, Lat1, Long2, Lat2;
    }

    /// <summary>A query source that hands each call to its event handler and returns the handler's answer.</summary>
    public class QuerySourceImpl : QuerySource
    {
        public event NavigateHandler NavigateRequest;
        public event RealizeHandler RealizeRequest;
        public event ResetHandler ResetRequest;
        public event GetDeepQueryProcessorHandler GetDeepQueryProcessorRequest;
        public event ResolveRecordNumberHandler ResolveRecordNumberRequest;
        public event SetCounterSeedHandler SetCounterSeedRequest;

        public override void Reset()
        {
            ResetRequest?.Invoke(this);
        }

        public override void Navigate(string childName, CPathPredicate predicate, QueryRequestDetails requestDetails)
        {
            NavigateRequest?.Invoke(this, childName, predicate, requestDetails);
        }

        public override QueryResponse Realize(CPathExpression path, QueryRequestDetails request)
        {
            QueryResponse response = null;
            RealizeRequest?.Invoke(this, path, request, out response);
            return response;
        }

        /// <summary>Null when no handler or when the handler has no deep query.</summary>
        public override IDeepQueryProvider GetDeepQueryProcessor()
        {
            return GetDeepQueryProcessorRequest?.Invoke(this);
        }

        public override string ResolveRecordNumber(string ctypeName, int recNum)
        {
            return ResolveRecordNumberRequest?.Invoke(this, ctypeName, recNum);
        }

        public override void SetCounterSeed(string ctypeName, int nextRecNum)
        {
            SetCounterSeedRequest?.Invoke(this, ctypeName, nextRecNum);
        }
    }

    /// <summary>A requested field, optionally of another type (CTypeName), aggregated or grouped.</summary>
    public class FieldReference
    {
        public enum BlobAction { None, Stream, AsFileData, Include, ViaPath }

        public FieldReference(string fieldName)
        {
            FieldName = fieldName;
        }

        public FieldReference(string ctypeName, string fieldName)
        {
            CTypeName = ctypeName;
            FieldName = fieldName;
        }

        public string FieldName { get; private set; }
        /// <summary>The owning type; null means the result type.</summary>
        public string CTypeName { get; set; }
        public AggregateType AggregateType { get; set; }
        public bool GroupBy { get; set; }
        public BlobAction DownloadBLOBData { get; set; }
    }

    public enum AggregateType
    {
        None, Count, First, Last, Sum,
        Avg, Average = Avg,
        Min, Minimum = Min,
        Max, Maximum = Max
    }

    public class Synchronizer
    {
        /// <summary>What a deep transfer copies: the branch at SourcePath, filtered per type name.</summary>
        public class TransferConfig
        {
            public CPathExpression SourcePath { get; set; }
            public bool TransferLongListsWithoutFilters { get; set; }
            public bool GetPrimaryKeysOnly { get; set; }
            /// <summary>Keyed by type name; never null.</summary>
            public IDictionary<string, Filter> Filters { get; } = new Dictionary<string, Filter>();
            public bool DownloadFileDataAsSnapshot { get; set; }
            /// <summary>-1 means off.</summary>
            public int StartAtRow { get; set; } = -1;
            public int LimitRows { get; set; } = -1;
        }

        public class Filter
        {
            public CPathPredicate Predicate { get; set; }
        }
    }

    public class DatabaseFeatures
    {
        public bool GeoSpatialIndexing { get; set; }
        public bool LocklessWrites { get; set; }
    }
}
