/*
 * Stand-in of the host program: loads one component the way the host does (create it, set its
 * public members, resolve schemas by name, user settings, OnLoadComplete), prints
 * `loaded <class>`, then reads commands from standard input, one per line, and prints each
 * result, until EOF or `quit`. Windows Forms needs an X display: run it under xvfb-run -a.
 *
 *   mono stubs/Host/bin/Host.exe <config.xml>
 *
 * Config (relative file names resolve against the config file's folder):
 *   <host appName="Shop" appVersion="1.0" appFolder="work">      defaults: Host, 1.0, the config's folder
 *     <schema name="shop">shop.schema.xml</schema>               XmlSerializer(typeof(Schema)); Resolve("shop")
 *     <component type="XmlDbAdapter.XmlFileDb">                  each child sets a public field or property:
 *       <DatabaseSchema>shop</DatabaseSchema>                    a Schema member takes a schema name,
 *       <DefaultFile path="true">shop.xml</DefaultFile>          path="true" makes the text a full path,
 *       <SearchCatalogs><c><RootPath>/Customers</RootPath><Title>Customers</Title></c></SearchCatalogs>
 *     </component>                                               arrays/objects take child elements (type="..." for a subclass)
 *     <userSettings><AutoSave>true</AutoSave></userSettings>     fields of a new UserSettingsType, set before OnLoadComplete
 *     <event name="CustomerAdded" do="cancel">No new customers</event>   do="log" only prints the event
 *     <script name="Access" fail="message">output</script>      scripts RunScript knows (others succeed)
 *     <answer dialog="Confirm Delete">yes</answer>               dialog answers (see Dialogs.cs); path="true" for a file
 *   </host>
 *
 * Commands (a value with spaces goes in double quotes; brackets keep a path in one piece; <xml> is
 * the rest of the line; empty lines and lines starting with # are skipped):
 *   query <path> [fields=a,b,Count(Orders),Sum(Qty),Group(Status),Customer.Name] [sort=Name,-Qty]
 *         [rows=n] [start=n] [descendants=Type[pred]] [backlinks=Type.Field] [geo=long1,lat1,long2,lat2] [near=long,lat]
 *   transfer <path> [start=n rows=n]     deep query: IDeepQueryProvider.PerformTransfer (rows from start, both or neither)
 *   insert <parentPath> <xml> | update <path> <xml> | delete <type> <path>
 *   actions | action <name> <contextPath|-> <xml>
 *   begin | commit | abort               explicit transaction; otherwise each write commits (or aborts) alone
 *   new [template] | open <file> | save [<file>] | saveas | close | upgrade <file> <fileVer> <appVer>
 *   search <catalog> <words...> [rows=n] | more
 *   size | features | schema
 *   set <member> <value|xml>             [RestartOnChange] members then restart the component
 *   timer | wait <seconds>               fire all pending host timers now | wait while due timers fire
 *                                        (a background thread fires due timers at any time, as the host does)
 *   show | press <button> | check <checkbox> on|off
 *   answer <caption part|*> <answer>     add a dialog answer (before the configured ones)
 *   trace on|off | help | quit
 * Output: data as XML (a sequence as <Sequence Count="n">...</Sequence>, cut to rows=n with
 * More="true" when the adapter returned more; nothing found as `none`); open/save: `<result> <file>`;
 * actions `ok` or `failed: <title>: <text>; ...`; a thrown exception `error: <message>`;
 * commands without data `ok`. Host callbacks print `event: `, `dialog: `, `changelog: `, `error: `,
 * and with trace on `trace: ` and `changes: ` lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using Utility = Radeo.Utilities.Utility;
using SaxdaAPI;
using AppSharp.XAML;

namespace Host
{
    static class Program
    {
        static HostConfig config;
        static QueryEngineHost host;
        static object comp;
        static bool explicitTxn;
        static string searchCatalog;
        static FullTextSearchExpression searchExpr;
        static object searchBookmark;
        static int searchRows;

        public static void Out(string line)
        {
            lock (Console.Out)
                Console.Out.WriteLine(line);
        }

        public static Type FindType(string name)
        {
            Type t = typeof(XmlDbAdapter.XmlFileDb).Assembly.GetType(name) ?? Type.GetType(name);
            if (t == null)
                throw new ApplicationException("Unknown type " + name);
            return t;
        }

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono Host.exe <config.xml>");
                return 2;
            }
            Application.ThreadException += (s, e) => Out("error: " + e.Exception.Message);
            try
            {
                config = HostConfig.Load(args[0]);
                host = new QueryEngineHost(config);
                Dialogs.Start(config.Answers);
                comp = config.Build(FindType(config.Component.GetAttribute("type")), config.Component);
                if (comp is IXAMLItem)
                    ((IXAMLItem)comp).FinishedSetup(host);
                if (config.UserSettings != null)
                    ((ISupportsUserSettings)comp).UserSettings = config.Build(((ISupportsUserSettings)comp).UserSettingsType, config.UserSettings);
                if (comp is ITransactionLog)
                    ((ITransactionLog)comp).ChangeLogEntry += (sender, entry) => Out("changelog: " + entry);
                ((ICeliumClient)comp).OnLoadComplete(host);
            }
            catch (Exception ex)
            {
                Out("error: " + Message(ex));
                Console.Error.WriteLine(ex);
                return 1;
            }
            Out("loaded " + comp.GetType().FullName);
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "" || line.StartsWith("#"))
                    continue;
                if (line == "quit")
                    break;
                try
                {
                    Run(line);
                }
                catch (Exception ex)
                {
                    Out("error: " + Message(ex));
                    if (host.Trace)
                        Out(ex.ToString());
                }
            }
            return 0;
        }

        static string Message(Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null)
                ex = ex.InnerException;
            return ex.Message;
        }

        /// <summary>Splits a line into at most max words; the last one is the rest of the line.</summary>
        static List<string> Split(string line, int max)
        {
            List<string> words = new List<string>();
            StringBuilder w = new StringBuilder();
            int depth = 0;
            char quote = '\0';
            int i = 0;
            for (; i < line.Length && words.Count < max - 1; i++)
            {
                char c = line[i];
                if (quote != '\0')
                {
                    if (c == quote)
                        quote = '\0';
                    else
                        w.Append(c);
                    continue;
                }
                if (c == '"' && depth == 0)
                    quote = c;
                else if (char.IsWhiteSpace(c) && depth == 0)
                {
                    if (w.Length > 0)
                        words.Add(w.ToString());
                    w.Clear();
                }
                else
                {
                    depth += c == '[' ? 1 : c == ']' ? -1 : 0;
                    w.Append(c);
                }
            }
            w.Append(line.Substring(i));
            if (w.ToString().Trim().Length > 0)
                words.Add(w.ToString().Trim());
            return words;
        }

        static T Comp<T>() where T : class
        {
            T t = comp as T;
            if (t == null)
                throw new ApplicationException(comp.GetType().Name + " is not " + typeof(T).Name);
            return t;
        }

        static Schema ResultSchema(out string rootType)
        {
            Schema schema;
            Comp<ISchemaSource>().GetQueryResultSchema(out schema, out rootType);
            return schema;
        }

        static void Run(string line)
        {
            List<string> words = Split(line, line.StartsWith("insert ") || line.StartsWith("update ") || line.StartsWith("set ") ? 3 : line.StartsWith("action ") ? 4 : int.MaxValue);
            Dictionary<string, string> opt = words.Skip(2).Where(x => Regex.IsMatch(x, @"^\w+=")).ToDictionary(x => x.Substring(0, x.IndexOf('=')), x => x.Substring(x.IndexOf('=') + 1));
            string rootType;
            switch (words[0])
            {
                case "query":
                    QuerySource.QueryRequestDetails request = Request(opt);
                    Print(QueryEngineHost.Run(Comp<IQuerySourceSession>().StartSession(), CPathExpression.Compile(words[1]), request), request.RowsToReturn);
                    break;
                case "transfer":
                    Print(Comp<IQuerySourceSession>().StartSession().GetDeepQueryProcessor()?.PerformTransfer(
                        new Synchronizer.TransferConfig { SourcePath = CPathExpression.Compile(words[1]), TransferLongListsWithoutFilters = true,
                            StartAtRow = opt.ContainsKey("start") ? int.Parse(opt["start"]) : -1, LimitRows = opt.ContainsKey("rows") ? int.Parse(opt["rows"]) : -1 }), -1);
                    break;
                case "insert":
                    IDataSource node = Node(words[1], words[2]);
                    Result(Write(() => Comp<IQuerySourceSession>().StartSession().InsertAction.ExecuteInsert(words[1], node, new string[0], false, null)));
                    break;
                case "update":
                    IDataSource changes = Node(words[1], words[2]);
                    Result(Write(() => Comp<IQuerySourceSession>().StartSession().UpdateAction.ExecuteUpdate(words[1], changes, new string[0], false, null)));
                    break;
                case "delete":
                    Result(Write(() => Comp<IQuerySourceSession>().StartSession().DeleteAction.ExecuteDelete(words[1], words[2], new string[0], false, null)));
                    break;
                case "actions":
                    foreach (IAction act in Actions())
                        Out(act.Name + ": " + act.Description);
                    break;
                case "action":
                    IAction action = Actions().FirstOrDefault(x => x.Name == words[1]);
                    if (action == null)
                        throw new ApplicationException("No action " + words[1]);
                    IDataSource input = (IDataSource)XmlFile.LoadText(words[3], action.Input);
                    Result(Write(() => action.Execute(comp as IQuerySourceSession, words[2] == "-" ? null : words[2], input, new string[0], false)));
                    break;
                case "begin":
                    Utility.CurrentTransaction.Begin();
                    Utility.ActionSender.ReadLocks = explicitTxn = true;
                    Out("ok");
                    break;
                case "commit":
                case "abort":
                    Utility.ActionSender.ReadLocks = explicitTxn = false;
                    if (words[0] == "commit")
                        Utility.CurrentTransaction.Commit();
                    else
                        Utility.CurrentTransaction.Abort();
                    Out("ok");
                    break;
                case "new":
                    host.UserFilename = null;
                    Out(Comp<IFileManager>().NewFile(words.Count > 1));
                    break;
                case "open":
                    FileOpenResult opened = Comp<IFileManager>().OpenMoniker(words[1]);
                    if (opened == FileOpenResult.NoError)
                        host.UserFilename = words[1];
                    Out(opened + " " + words[1]);
                    break;
                case "save":
                    if (words.Count == 1 && host.UserFilename == null)
                        goto case "saveas";
                    host.UserFilename = words.Count > 1 ? words[1] : host.UserFilename;
                    Out(Comp<IFileManager>().Save(host.UserFilename) + " " + host.UserFilename);
                    break;
                case "saveas":
                    // Not in IFileManager: the host reaches the component's own dialog.
                    string file = (string)comp.GetType().GetMethod("ShowSaveAsDialog").Invoke(comp, new object[] { host.UserFilename });
                    if (file == null)
                    {
                        Out("cancelled");
                        break;
                    }
                    host.UserFilename = file;
                    Out(Comp<IFileManager>().Save(file) + " " + file);
                    break;
                case "close":
                    Comp<ICeliumCloseNotification>().Close(false);
                    Out("ok");
                    break;
                case "upgrade":
                    Out(Comp<IFileManager>().CheckUpgrade(words[1], words[2], words[3]) ? "true" : "false");
                    break;
                case "search":
                    searchCatalog = words[1];
                    searchExpr = new FullTextSearchExpression(string.Join(" ", words.Skip(2).Where(x => !x.StartsWith("rows="))));
                    searchRows = opt.ContainsKey("rows") ? int.Parse(opt["rows"]) : 10;
                    searchBookmark = null;
                    goto case "more";
                case "more":
                    Sink sink = new Sink();
                    Comp<ITextSearchable>().StartSearch(null, searchCatalog, sink, searchExpr, ref searchBookmark, searchRows, true);
                    Out("hits: " + sink.Count);
                    break;
                case "size":
                    Out(Comp<IQuerySourceSession>().GetDatabaseSize().ToString());
                    break;
                case "features":
                    DatabaseFeatures f = Comp<IQuerySourceSession>().Features;
                    Out(string.Join(" ", f.GetType().GetProperties().OrderBy(p => p.Name).Select(p => p.Name + "=" + Text(p.GetValue(f, null)))));
                    break;
                case "schema":
                    Schema schema = ResultSchema(out rootType);
                    if (schema == null)
                    {
                        Out("none");
                        break;
                    }
                    Out("root " + rootType);
                    Out("types " + string.Join(" ", schema.ElementDefinitions.Keys.Cast<string>()));
                    break;
                case "set":
                    XmlDocument doc = new XmlDocument();
                    XmlElement value = doc.CreateElement(words[1]);
                    if (words[2].StartsWith("<"))
                        value.InnerXml = words[2];
                    else
                        value.InnerText = words[2];
                    MemberInfo member = config.SetMember(comp, words[1], value);
                    RestartOnChangeAttribute restart = (RestartOnChangeAttribute)Attribute.GetCustomAttribute(member, typeof(RestartOnChangeAttribute));
                    if (restart != null && comp is IRestartable)
                        ((IRestartable)comp).RestartOnPropertyChange(restart.Rebuild);
                    Out("ok");
                    break;
                case "timer":
                    Out("timers: " + host.FireTimers(true));
                    break;
                case "wait":
                    DateTime until = DateTime.UtcNow.AddSeconds(double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture));
                    while (DateTime.UtcNow < until)
                    {
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(50);
                    }
                    Out("ok");
                    break;
                case "show":
                    Dialogs.Show(Comp<Control>());
                    break;
                case "press":
                    Dialogs.Press(Comp<Control>(), words[1]);
                    Out("ok");
                    break;
                case "check":
                    Dialogs.Check(Comp<Control>(), words[1], words[2] == "on");
                    Out("ok");
                    break;
                case "answer":
                    Dialogs.Answers.Insert(0, new KeyValuePair<string, string>(words[1] == "*" ? "" : words[1], words[2]));
                    Out("ok");
                    break;
                case "trace":
                    host.Trace = words[1] == "on";
                    Out("ok");
                    break;
                case "help":
                    Out(Usage);
                    break;
                default:
                    throw new ApplicationException("Unknown command " + words[0] + " (try help)");
            }
        }

        const string Usage =
@"query <path> [fields=a,Count(Orders),Sum(Qty),Group(Status),Customer.Name] [sort=Name,-Qty] [rows=n] [start=n]
      [descendants=Type[pred]] [backlinks=Type.Field] [geo=long1,lat1,long2,lat2] [near=long,lat]
transfer <path> [start=n rows=n]
insert <parentPath> <xml> | update <path> <xml> | delete <type> <path>
actions | action <name> <contextPath|-> <xml>
begin | commit | abort
new [template] | open <file> | save [<file>] | saveas | close | upgrade <file> <fileVer> <appVer>
search <catalog> <words...> [rows=n] | more
size | features | schema
set <member> <value|xml>
timer | wait <seconds>
show | press <button> | check <checkbox> on|off
answer <caption part|*> <answer>
trace on|off | help | quit";

        static QuerySource.QueryRequestDetails Request(Dictionary<string, string> opt)
        {
            QuerySource.QueryRequestDetails r = new QuerySource.QueryRequestDetails();
            string v, rootType;
            if (opt.TryGetValue("fields", out v))
                r.Fields = v.Split(',').Select(Field).ToArray();
            if (opt.TryGetValue("sort", out v))
                r.PreferredSort = v.Split(',').Select(s => new SortColumn(s.TrimStart('-'), true) { Direction = s.StartsWith("-") ? SortDirection.Descending : SortDirection.Ascending }).ToArray();
            if (opt.TryGetValue("rows", out v))
                r.RowsToReturn = int.Parse(v);
            if (opt.TryGetValue("start", out v))
                r.StartingAtRow = int.Parse(v);
            if (opt.TryGetValue("descendants", out v))
            {
                r.GetDescendents = true;
                r.GetDescendentsType = v.Split('[')[0];
                if (v.Contains("["))
                    r.GetDescendentsPredicate = CPathExpression.Compile("/" + v).GetLastPathItem().Predicate;
            }
            if (opt.TryGetValue("backlinks", out v))
            {
                r.GetBackLinks = true;
                r.ForeignTable = ResultSchema(out rootType).FindElement(v.Split('.')[0]);
                r.ForeignField = v.Split('.')[1];
            }
            if (opt.TryGetValue("geo", out v))
            {
                double[] g = Numbers(v);
                r.GeoSpatialSearch = true;
                r.GeoSpatialBox = new GeoSpatialBox { Long1 = g[0], Lat1 = g[1], Long2 = g[2], Lat2 = g[3] };
            }
            if (opt.TryGetValue("near", out v))
            {
                double[] g = Numbers(v);
                r.GeoSpatialSearch = true;
                r.GeoSpatialLongitude = g[0];
                r.GeoSpatialLatitude = g[1];
            }
            return r;
        }

        static double[] Numbers(string v)
        {
            return v.Split(',').Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>Name, Type.Name, Agg(Name) with Agg an AggregateType, or Group(Name).</summary>
        static FieldReference Field(string text)
        {
            Match m = Regex.Match(text, @"^(\w+)\((.*)\)$");
            string name = m.Success ? m.Groups[2].Value : text;
            int dot = name.LastIndexOf('.');
            FieldReference f = dot < 0 ? new FieldReference(name) : new FieldReference(name.Substring(0, dot), name.Substring(dot + 1));
            if (m.Success && m.Groups[1].Value == "Group")
                f.GroupBy = true;
            else if (m.Success)
                f.AggregateType = (AggregateType)Enum.Parse(typeof(AggregateType), m.Groups[1].Value);
            return f;
        }

        /// <summary>A record from XML, typed as the schema type named by its element, else as the type at path.</summary>
        static IDataSource Node(string path, string xml)
        {
            string rootType;
            Schema schema = ResultSchema(out rootType);
            XmlInfoSet untyped = (XmlInfoSet)XmlFile.LoadText(xml);
            if (untyped == null)
                throw new ApplicationException("Not XML: " + xml);
            Schema.ComplexType ctype = schema.FindElement(untyped.Name) ?? CPathExpression.Compile(path).GetCType(schema, out _, null, schema.FindElement(rootType));
            if (ctype == null)
                throw new ApplicationException("No schema type for " + untyped.Name + " at " + path);
            XmlInfoSet node = (XmlInfoSet)XmlFile.LoadText(xml, ctype);
            node.Schema = schema;
            node.SchemaElementName = ctype.Name;
            return node;
        }

        /// <summary>Runs a write inside the host transaction: its own one (committed when successful, else aborted) unless begin opened one.</summary>
        static ActionReturn Write(Func<ActionReturn> body)
        {
            if (explicitTxn)
                return body();
            Utility.CurrentTransaction.Begin();
            Utility.ActionSender.ReadLocks = true;
            try
            {
                ActionReturn r = body();
                if (r == null || r.Successful)
                    Utility.CurrentTransaction.Commit();
                else
                    Utility.CurrentTransaction.Abort();
                return r;
            }
            catch
            {
                Utility.CurrentTransaction.Abort();
                throw;
            }
            finally
            {
                Utility.ActionSender.ReadLocks = false;
            }
        }

        static void Result(ActionReturn r)
        {
            Out(r == null || r.Successful ? "ok" : "failed: " + string.Join("; ", r.Warnings));
        }

        /// <summary>The IAction members found in the component's [ContainsActions] fields (directly, in arrays, or as fields of their items).</summary>
        static List<IAction> Actions()
        {
            List<IAction> list = new List<IAction>();
            foreach (FieldInfo f in comp.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (Attribute.IsDefined(f, typeof(ContainsActionsAttribute)))
                    foreach (object group in f.GetValue(comp) as System.Collections.IEnumerable ?? new[] { f.GetValue(comp) })
                        if (group is IAction)
                            list.Add((IAction)group);
                        else if (group != null)
                            list.AddRange(group.GetType().GetFields().Select(x => x.GetValue(group)).OfType<IAction>());
            return list;
        }

        static string Text(object v)
        {
            return v is bool ? v.ToString().ToLowerInvariant() : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Prints a result; a sequence shows at most rows items (when rows is not -1), with More="true" when it holds more (the adapters' extra row).</summary>
        static void Print(object result, int rows)
        {
            if (result == null)
                Out("none");
            else if (result is IDataSourceSequence)
            {
                int n = ((IDataSourceSequence)result).Count, shown = rows < 0 ? n : Math.Min(n, rows);
                Out("<Sequence Count=\"" + shown + "\"" + (shown < n ? " More=\"true\"" : "") + ">");
                foreach (object o in ((IDataSourceSequence)result).Cast<object>().Take(shown))
                    Print(o, -1);
                Out("</Sequence>");
            }
            else if (result is XmlInfoSet && ((XmlInfoSet)result).Name == null)
            {
                // Unnamed records (copies made by a query) print under their type name.
                XmlInfoSet x = (XmlInfoSet)result;
                x.Name = x.SchemaElementName;
                Out(x.ToString());
                x.Name = null;
            }
            else
                Out(result.ToString());
        }

        class Sink : ITextSearchResultSink
        {
            public int Count;

            public void AppendResult(object cookie, TextSearchResult r)
            {
                Count++;
                Out("hit: " + Text(r.PercentageMatch) + " " + (r.ItemType == null ? "" : r.ItemType.Name) + " " + r.Path + " " + r.Title);
            }
        }
    }
}
