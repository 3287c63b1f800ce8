/*
 * Stand-in of the host program: the IQueryEngineHost a component is loaded into. It resolves the
 * configured schemas by name, runs the configured business-event handlers and scripts, keeps the
 * host timers (one-shot; a background thread fires them when due, the `timer` command at once),
 * runs snapshot queries with the QuerySource protocol, and prints traces and change sets while
 * trace is on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using SaxdaAPI;

namespace Host
{
    class QueryEngineHost : IQueryEngineHost, IServiceProvider
    {
        public object GetService(Type serviceType) { return serviceType == typeof(IQueryEngineHost) ? this : null; }

        readonly HostConfig config;
        readonly List<KeyValuePair<DateTime, EventHandler>> timers = new List<KeyValuePair<DateTime, EventHandler>>();
        public volatile bool Trace;

        public QueryEngineHost(HostConfig config)
        {
            this.config = config;
            Thread t = new Thread(() => { for (;;) { Thread.Sleep(100); FireTimers(false); } });
            t.IsBackground = true;
            t.Start();
        }

        public object Resolve(string reference)
        {
            Schema s;
            return reference != null && config.Schemas.TryGetValue(reference, out s) ? s : null;
        }

        public void DebugTrace(string category, string message)
        {
            if (Trace)
                Program.Out("trace: " + category + ": " + message);
        }

        public void ReportError(object sender, string area, string title, string message, string details)
        {
            Program.Out("error: " + title + ": " + message);
        }

        public void ReportError(object sender, string area, string title, string message, bool log, object extra)
        {
            ReportError(sender, area, title, message, null);
        }

        public bool IsEventHandled(BusinessEventImpl ev)
        {
            return ev != null && ev.Name != null && config.Events.ContainsKey(ev.Name);
        }

        /// <summary>Prints the event; a handler with do="cancel" cancels it with its text as the warning.</summary>
        public ActionReturn FireEvent(BusinessEventImpl ev, CPathExpression path, IDataSource input, out bool cancel, string[] ignoreWarnings)
        {
            XmlElement handler = config.Events[ev.Name];
            Program.Out("event: " + ev.Name + (path == null ? "" : " " + path));
            ActionReturn ret = new ActionReturn();
            cancel = handler.GetAttribute("do") == "cancel";
            if (cancel)
                ret.AddWarning(ev.Name, handler.InnerText.Trim());
            return ret;
        }

        public void ProcessUpdates(object sender, ChangeSet changes)
        {
            if (Trace)
                Program.Out("changes: " + changes.Count);
        }

        public void VerifyWorkflowExclusion(Schema.ComplexType ctype, CPathExpression path, IDataSourceNode data)
        {
        }

        public SecurityManager GetSecurityManager()
        {
            return new SecurityManager();
        }

        public AccountManager AccountManager
        {
            get { return new AccountManager { AccountName = Radeo.Utilities.Utility.ActionSender.UserName }; }
        }

        public VersionInfo VersionInfo
        {
            get { return new VersionInfo { AppVersion = config.AppVersion, AppName = config.AppName }; }
        }

        public IWin32Window GetMainWindow()
        {
            return Dialogs.Window;
        }

        public PictureLibrary GetPictureLibrary()
        {
            return new PictureLibrary();
        }

        public void SetUpTimer(int seconds, EventHandler handler)
        {
            lock (timers)
                timers.Add(new KeyValuePair<DateTime, EventHandler>(DateTime.UtcNow.AddSeconds(seconds), handler));
        }

        /// <summary>Fires the timers that are due (all pending ones when all is set); returns how many fired.</summary>
        public int FireTimers(bool all)
        {
            List<KeyValuePair<DateTime, EventHandler>> due;
            lock (timers)
            {
                due = timers.FindAll(t => all || t.Key <= DateTime.UtcNow);
                timers.RemoveAll(due.Contains);
            }
            foreach (KeyValuePair<DateTime, EventHandler> t in due)
            {
                DebugTrace("Host", "timer " + t.Value.Method.Name);
                try
                {
                    t.Value(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    Program.Out("error: timer " + t.Value.Method.Name + ": " + ex.Message);
                }
            }
            return due.Count;
        }

        /// <summary>The file the user has open: set by the open, save and saveas commands.</summary>
        public string UserFilename { get; set; }

        public string GetTempFileName()
        {
            return Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N") + ".tmp");
        }

        public string GetAppPath()
        {
            return config.AppFolder;
        }

        /// <summary>Both forms are the XmlSerializer form of the object's type (true: written as an object, false: plain XML text).</summary>
        public void WriteObjectAsXml(bool useSerializer, string file, object obj)
        {
            using (Stream s = File.Create(file))
                new XmlSerializer(obj.GetType()).Serialize(s, obj);
        }

        public object ReadObjectXml(bool useSerializer, string file, object template)
        {
            using (Stream s = File.OpenRead(file))
                return new XmlSerializer(template.GetType()).Deserialize(s);
        }

        /// <summary>A script registered as &lt;script name="..." fail="message"&gt;output&lt;/script&gt;; others succeed without output.</summary>
        public ActionReturn RunScript(object context, string script, object source, string path, IDataSourceNode node, bool debug, string[] args, ref string output, string entryPoint)
        {
            DebugTrace("Host", "script " + script + " " + path);
            ActionReturn ret = new ActionReturn();
            XmlElement e;
            if (script != null && config.Scripts.TryGetValue(script, out e))
            {
                output = e.InnerText;
                if (e.HasAttribute("fail"))
                    ret.AddWarning(script, e.GetAttribute("fail"));
            }
            return ret;
        }

        /// <summary>The QuerySource protocol: Reset, Navigate per step with its predicate, Realize(path, request).</summary>
        public static object Run(QuerySource session, CPathExpression path, QuerySource.QueryRequestDetails request)
        {
            request = request ?? new QuerySource.QueryRequestDetails();
            request.Path = path;
            Schema schema;
            string rootType;
            if (request.ExpectedType == null && session.Owner is ISchemaSource)
            {
                // The type of the records asked for: the back-linking type, the descendant type, or the type at path.
                ((ISchemaSource)session.Owner).GetQueryResultSchema(out schema, out rootType);
                request.ExpectedType = request.GetBackLinks ? request.ForeignTable : request.GetDescendents ? schema.FindElement(request.GetDescendentsType)
                    : path.GetCType(schema, out _, null, schema.FindElement(rootType));
            }
            session.Reset();
            foreach (CPathItem step in path.Path)
                session.Navigate(step.Name, step.Predicate, request);
            QuerySource.QueryResponse response = session.Realize(path, request);
            return response == null ? null : response.Result;
        }

        /// <summary>The records of a result: a node alone, the items of a sequence, none for null.</summary>
        public static List<object> Rows(object result)
        {
            List<object> rows = new List<object>();
            if (result is IDataSourceSequence)
                foreach (object o in (IDataSourceSequence)result)
                    rows.Add(o);
            else if (result != null)
                rows.Add(result);
            return rows;
        }

        /// <summary>Always a sequence (back-link callers expect one).</summary>
        public IDataSource RunSnapshotQuery(QuerySource session, CPathExpression path, QuerySource.QueryRequestDetails request)
        {
            object result = Run(session, path, request);
            if (!(result is IDataSourceNode))
                return (IDataSource)result;
            XmlSequence seq = new XmlSequence { DoNotTakeOwnership = true };
            seq.Schema = ((IDataSourceNode)result).Schema;
            seq.SchemaElementName = ((IDataSourceNode)result).SchemaElementName;
            seq.Add((IDataSourceNode)result);
            return seq;
        }

        public IDataSource RunSnapshotQuery(QuerySource session, CPathExpression path, FieldReference[] fields)
        {
            return (IDataSource)Run(session, path, new QuerySource.QueryRequestDetails { Fields = fields });
        }

        public void RunSnapshotQuery(QuerySource session, CPathExpression path, object request, out object[] results, bool nodesOnly)
        {
            results = Rows(Run(session, path, request as QuerySource.QueryRequestDetails)).ToArray();
        }

        public IDataSourceNode RunSnapshotQueryNode(QuerySource session, CPathExpression path, params FieldReference[] fields)
        {
            List<object> rows = Rows(Run(session, path, new QuerySource.QueryRequestDetails { Fields = fields == null || fields.Length == 0 ? null : fields }));
            return rows.Count == 0 ? null : (IDataSourceNode)rows[0];
        }
    }
}
