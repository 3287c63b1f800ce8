/*
 * Stand-in for the host query engine's API (namespace SaxdaAPI): the interfaces a component and
 * the host talk through, the action results, change sets, attributes and small helper classes.
 * Only the members the adapters in src/ and the host stand-in use are here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace SaxdaAPI
{
    #region Host

    /// <summary>
    /// The query engine a component is loaded into. The host stand-in (stubs/Host) implements it.
    /// </summary>
    public interface IQueryEngineHost
    {
        /// <summary>A schema, or for an external data source name an IServiceProvider; null when unknown.</summary>
        object Resolve(string reference);
        void DebugTrace(string category, string message);
        void ReportError(object sender, string area, string title, string message, string details);
        void ReportError(object sender, string area, string title, string message, bool log, object extra);
        /// <summary>False for null.</summary>
        bool IsEventHandled(BusinessEventImpl ev);
        /// <summary>Runs the handler; never returns null.</summary>
        ActionReturn FireEvent(BusinessEventImpl ev, CPathExpression path, IDataSource input, out bool cancel, string[] ignoreWarnings);
        void ProcessUpdates(object sender, ChangeSet changes);
        /// <summary>Throws when a workflow locks the records.</summary>
        void VerifyWorkflowExclusion(Schema.ComplexType ctype, CPathExpression path, IDataSourceNode data);
        SecurityManager GetSecurityManager();
        AccountManager AccountManager { get; }
        VersionInfo VersionInfo { get; }
        IWin32Window GetMainWindow();
        PictureLibrary GetPictureLibrary();
        /// <summary>Calls handler once, after the given number of seconds.</summary>
        void SetUpTimer(int seconds, EventHandler handler);
        string UserFilename { get; }
        /// <summary>A path that does not exist yet.</summary>
        string GetTempFileName();
        string GetAppPath();
        void WriteObjectAsXml(bool useSerializer, string file, object obj);
        object ReadObjectXml(bool useSerializer, string file, object template);
        ActionReturn RunScript(object context, string script, object source, string path, IDataSourceNode node, bool debug, string[] args, ref string output, string entryPoint);
        IDataSource RunSnapshotQuery(QuerySource session, CPathExpression path, QuerySource.QueryRequestDetails request);
        IDataSource RunSnapshotQuery(QuerySource session, CPathExpression path, FieldReference[] fields);
        /// <summary>results gets the matched nodes.</summary>
        void RunSnapshotQuery(QuerySource session, CPathExpression path, object request, out object[] results, bool nodesOnly);
        /// <summary>The node at path, or null when nothing matches.</summary>
        IDataSourceNode RunSnapshotQueryNode(QuerySource session, CPathExpression path, params FieldReference[] fields);
    }

    /// <summary>The host's permission checks. This base grants everything.</summary>
    public class SecurityManager
    {
        public virtual AccessFlags GetPermissions(IQuerySourceSession source, ref CPathExpression path, Schema.ComplexType ctype, out bool noQuery, bool isCreate)
        {
            noQuery = false;
            return new AccessFlags { Create = true, Edit = true, Delete = true, WorkflowExclusion = true };
        }
    }

    public class AccessFlags
    {
        public bool Create { get; set; }
        public bool Edit { get; set; }
        public bool Delete { get; set; }
        /// <summary>When false, the caller asks the host to verify workflow exclusion.</summary>
        public bool WorkflowExclusion { get; set; }
    }

    public class AccountManager
    {
        public string AccountName { get; set; }
    }

    public class VersionInfo
    {
        public string AppVersion { get; set; }
        public string AppName { get; set; }
    }

    /// <summary>The host's image store; only handed on to dialogs.</summary>
    public class PictureLibrary
    {
    }

    #endregion

    #region Components

    public interface ICeliumClient
    {
        /// <summary>Called once after the host has created and configured the component.</summary>
        void OnLoadComplete(IQueryEngineHost host);
    }

    public interface ICeliumCloseNotification
    {
        void Close(bool forceClose);
    }

    public interface IQuerySourceSession
    {
        QuerySource StartSession();
        DatabaseFeatures Features { get; }
        long GetDatabaseSize();
    }

    public interface ISchemaSource
    {
        void GetQueryResultSchema(out Schema schema, out string rootType);
    }

    public interface IFileManager
    {
        string FileClassName { get; }
        string NewFile(bool useDefaultTemplate);
        FileOpenResult OpenMoniker(string moniker);
        FileSaveResult Save(string moniker);
        bool CheckUpgrade(string moniker, string fileVer, string appVer);
    }

    public enum FileOpenResult { NoError, ErrorReadingFile, Failed = ErrorReadingFile }

    public enum FileSaveResult { NoError }

    /// <summary>The host creates, keeps and assigns a per-user settings object of UserSettingsType.</summary>
    public interface ISupportsUserSettings
    {
        Type UserSettingsType { get; }
        object UserSettings { get; set; }
    }

    /// <summary>Called after a member marked [RestartOnChange(tag)] changed.</summary>
    public interface IRestartable
    {
        void RestartOnPropertyChange(object tag);
    }

    public interface ITransactionLog
    {
        event ChangeLogEntryHandler ChangeLogEntry;
    }

    public delegate void ChangeLogEntryHandler(object sender, string entry);

    public interface ICelExternalDataSource
    {
        void InitializeDataSource(IQueryEngineHost host, Schema.ComplexType ctype);
        object Query(CPathExpression path, QuerySource.QueryRequestDetails details);
        ActionReturn Insert(CPathExpression path, IDataSourceNode node, object context);
        ActionReturn Update(CPathExpression path, IDataSourceNode node);
        ActionReturn Delete(CPathExpression path);
    }

    /// <summary>An uploaded file found as a field value.</summary>
    public interface ICelFileStream
    {
        Stream FileStream { get; }
        string SuggestedName { get; }
        string ContentType { get; }
    }

    #endregion

    #region Data

    public interface IProvidesSchema
    {
        Schema Schema { get; set; }
        /// <summary>The node's type name; for a sequence, the item type.</summary>
        string SchemaElementName { get; set; }
    }

    public interface IDataSource : IProvidesSchema
    {
        /// <summary>Null for absent names.</summary>
        object GetChildData(string name);
        IDataSource Parent { get; }
        string Path { get; set; }
        int ChildCount { get; }
    }

    public interface IDataSourceNode : IDataSource
    {
        string Name { get; }
        /// <summary>Sets a child without change tracking or validation.</summary>
        void InternalSet(string name, object value);
        void Unset(string name);
        /// <summary>DictionaryEntry pairs (name, child); the object is also an IDictionary.</summary>
        IEnumerable GetDictionaryEnumerable();
        IDataSource GetChanges(bool reset);
    }

    public interface IDataSourceSequence : IDataSource, IEnumerable
    {
        int Count { get; }
        /// <summary>1-based.</summary>
        IDataSource ItemAt(int position);
    }

    #endregion

    #region Actions

    public interface IAction
    {
        Schema.ComplexType Input { get; }
        bool IsInputSequence { get; }
        string Name { get; }
        string Description { get; }
        string ThrottleByPathField { get; }
        bool Throttle { get; }
        bool ExpectsContextPath { get; }
        Schema.ComplexType ContextPathType { get; }
        ActionReturn Execute(IQuerySourceSession contextSource, string contextPath, IDataSource input, string[] ignoreWarnings, bool validateOnly);
        ActionWarning[] GetPossibleWarnings();
    }

    public interface IDataInsertAction
    {
        ActionReturn ExecuteInsert(string parentPath, IDataSource node, string[] ignoreWarnings, bool validateOnly, UpdateDetails config);
    }

    public interface IDataUpdateAction
    {
        ActionReturn ExecuteUpdate(string nodePath, IDataSource node, string[] ignoreWarnings, bool validateOnly, UpdateDetails config);
    }

    public interface IDataDeleteAction
    {
        ActionReturn ExecuteDelete(string complexType, string path, string[] ignoreWarnings, bool validateOnly, UpdateDetails config);
    }

    public interface IDeepInsertProvider
    {
        void PerformDeepInsert(CPathExpression path, IDataSourceSequence sequence);
    }

    public interface IDeepQueryProvider
    {
        IDataSourceSequence PerformTransfer(Synchronizer.TransferConfig transferConfig);
    }

    /// <summary>An action without metadata whose Execute does nothing; base of simple actions.</summary>
    public class EmptyAction : IAction
    {
        public virtual Schema.ComplexType Input { get { return null; } }
        public virtual bool IsInputSequence { get { return false; } }
        public virtual string Name { get { return GetType().Name; } }
        public virtual string Description { get { return null; } }
        public virtual string ThrottleByPathField { get { return null; } }
        public virtual bool Throttle { get { return false; } }
        public virtual bool ExpectsContextPath { get { return false; } }
        public virtual Schema.ComplexType ContextPathType { get { return null; } }

        public virtual ActionReturn Execute(IQuerySourceSession contextSource, string contextPath, IDataSource input, string[] ignoreWarnings, bool validateOnly)
        {
            return new ActionReturn();
        }

        public virtual ActionWarning[] GetPossibleWarnings()
        {
            return new ActionWarning[0];
        }
    }

    public enum CrudActionTypes { Insert, Update, Delete }

    /// <summary>
    /// The outcome of an action. A new instance is successful; any warning makes it unsuccessful.
    /// It is also thrown to abort an action.
    /// </summary>
    public class ActionReturn : Exception
    {
        public enum MergeResultTypes { Inserted, Updated, WasLocked, CreatedDuplicate, Merged }

        public bool Successful { get; set; } = true;
        /// <summary>The event handler's output record.</summary>
        public object Data { get; set; }
        public object UnTypedData { get; set; }
        public MergeResultTypes MergeResult { get; set; }
        public List<ActionWarning> Warnings { get; } = new List<ActionWarning>();

        public ActionReturn()
        {
        }

        public ActionReturn(Exception e) : base(e.Message, e)
        {
            AddWarning("Error", e.Message, e);
        }

        public void AddWarning(string title, string text)
        {
            AddWarning(title, text, null);
        }

        public void AddWarning(string title, string text, Exception ex)
        {
            Warnings.Add(new ActionWarning { Title = title, Text = text });
            Successful = false;
        }

        public override string Message
        {
            get { return Warnings.Count == 0 ? base.Message : string.Join("; ", Warnings); }
        }
    }

    public class ActionWarning
    {
        public string Title, Text;

        public override string ToString()
        {
            return Title + ": " + Text;
        }
    }

    /// <summary>Options of one insert, update or delete; callers may pass null for the defaults.</summary>
    public class UpdateDetails
    {
        public bool PerformValidation { get; set; } = true;
        public bool FireEvents { get; set; } = true;
        public bool IsDeep { get; set; }
        public bool Merge { get; set; }
        public bool RecreateIDs { get; set; }
        public bool DeletingBecauseOfMove { get; set; }
        public IDataSourceSequence DeleteFilter { get; set; }
        public bool DeleteSingleOnly { get; set; }
    }

    public enum ChangeType { Clear, Images, Change, Insert, Delete, Create, Update }

    /// <summary>Change records a component reports through IQueryEngineHost.ProcessUpdates; the stand-in counts them.</summary>
    public class ChangeSet
    {
        public int Count { get; private set; }

        public void AddChange(ChangeType type, string path, CPathExpression expr, IDataSourceNode oldData, IDataSourceNode newData)
        {
            Count++;
        }
    }

    /// <summary>A business event of a schema type; the host runs the handlers registered under Name.</summary>
    public class BusinessEventImpl
    {
        public string Name { get; set; }

        /// <summary>The handler's input: Path, OldData and NewData.</summary>
        public IDataSource GenerateInput(string path, IDataSourceNode oldData, IDataSourceNode newData)
        {
            XmlInfoSet input = new XmlInfoSet();
            input.Add("Path", path);
            input.Add("OldData", oldData);
            input.Add("NewData", newData);
            return input;
        }
    }

    #endregion

    #region Text search

    public interface ITextSearchable
    {
        void StartSearch(object cookie, string catalogName, ITextSearchResultSink results, FullTextSearchExpression expr, ref object bookmark, int itemsToReturn, bool highPriority);
    }

    public interface ITextSearchResultSink
    {
        void AppendResult(object cookie, TextSearchResult result);
    }

    public class TextSearchResult
    {
        public string Abstract, Title, Path;
        public DateTime CreatedDate;
        public double PercentageMatch;
        public Schema.ComplexType ItemType;
    }

    /// <summary>The words of a search, matched case-insensitively.</summary>
    public class FullTextSearchExpression
    {
        readonly string[] words;

        public FullTextSearchExpression(string text)
        {
            words = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>The percentage of the words that occur in text; 0 for null.</summary>
        public double ContainsWords(string text)
        {
            if (text == null || words.Length == 0)
                return 0;
            int found = 0;
            foreach (string w in words)
                if (CultureInfo.InvariantCulture.CompareInfo.IndexOf(text, w, CompareOptions.IgnoreCase) >= 0)
                    found++;
            return 100.0 * found / words.Length;
        }
    }

    #endregion

    #region Attributes

    /// <summary>The host scans this field's groups for actions.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ContainsActionsAttribute : Attribute
    {
    }

    /// <summary>The editor offers the names found at Path as choices.</summary>
    public class InstanceReferenceAttribute : Attribute
    {
        public InstanceReferenceAttribute(string path) { }
    }

    /// <summary>Multi-line text.</summary>
    public class MemoAttribute : Attribute
    {
    }

    /// <summary>The editor lists host objects of Type; the value resolves through IQueryEngineHost.Resolve.</summary>
    public class ObjectSourceAttribute : Attribute
    {
        public ObjectSourceAttribute(Type type) { }
        public ObjectSourceAttribute(Type type, object filter) { }
    }

    /// <summary>After a change the host calls IRestartable.RestartOnPropertyChange(Rebuild).</summary>
    public class RestartOnChangeAttribute : Attribute
    {
        public bool Rebuild { get; }
        public RestartOnChangeAttribute(bool rebuild) { Rebuild = rebuild; }
    }

    #endregion

    public class DebugSettings
    {
        public static DebugSettings Instance { get; } = new DebugSettings();
        public bool AllowBackgroundProcessing { get; set; } = true;
    }

    public class XmlTranslator
    {
        /// <summary>The value of a host function; the stand-in host has none, so null.</summary>
        public static object ExecuteFunction(IQueryEngineHost host, string name)
        {
            return null;
        }
    }

    public static class Utility
    {
        /// <summary>
        /// Runs body inside the current transaction, or in a new one that is committed when body
        /// returns and aborted when it throws.
        /// </summary>
        public static object TryTransaction(Func<object> body)
        {
            if (Radeo.Utilities.Utility.CurrentTransaction.Enabled)
                return body();
            Radeo.Utilities.Utility.CurrentTransaction.Begin();
            object ret;
            try
            {
                ret = body();
            }
            catch
            {
                Radeo.Utilities.Utility.CurrentTransaction.Abort();
                throw;
            }
            Radeo.Utilities.Utility.CurrentTransaction.Commit();
            return ret;
        }

        /// <summary>Rewrites the node's link values whose path starts with origPath to start with newPath.</summary>
        public static void ReplaceForeignLinkPathsForMove(IDataSourceNode data, string origPath, string newPath)
        {
            Schema.ComplexType ctype = data.Schema.FindElement(data.SchemaElementName);
            foreach (Schema.ElementField field in ctype.Fields.Values)
            {
                string value = string.IsNullOrEmpty(field.ForeignLink) ? null : data.GetChildData(field.ID) as string;
                string path = value == null ? null : Schema.GetForeignLinkFieldPath(value);
                if (path != null && path.StartsWith(origPath))
                    data.InternalSet(field.ID, Schema.MakeForeignLinkField(Schema.GetForeignLinkFieldDisplay(value), newPath + path.Substring(origPath.Length)));
            }
        }

        /// <summary>Converts value to target (text to the field type, numbers between types); null stays null.</summary>
        public static object ChangeType(object value, Type target)
        {
            if (value is CPathLiteralConstant)
                value = ((CPathLiteralConstant)value).Lit;
            if (value == null || target.IsInstanceOfType(value))
                return value;
            if (target.IsEnum)
                return Enum.Parse(target, value.ToString());
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }
}
