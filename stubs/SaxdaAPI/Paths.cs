// Stand-in for the host API's compiled data paths (CPathExpression, CPathItem, CPathPredicate,
// CPathPredicateItem, CPathLiteralConstant, ICeliumPathWrapper) and its predicate evaluator (TestList).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SaxdaAPI
{
    /// <summary>
    /// A compiled data path. Text form: ["/" preds] { "/" name preds }, where preds is any number of
    /// [lhs[/sub] cmp rhs] (all AND-ed, except that equality tests on one field are OR-ed), cmp is one of
    /// = == != &lt;&gt; &lt; &lt;= &gt; &gt;= LIKE NOTLIKE, and rhs is '...' or "..." (a string; a doubled quote
    /// stands for one, \' and \" are kept as written), a /path (a CPathExpression) or a bare token such as
    /// 3 or null (a CPathLiteralConstant). "/" is the root: no steps. Predicates before the first step are Pred.
    /// </summary>
    public class CPathExpression
    {
        public CPathItem[] Path { get; set; } = new CPathItem[0];
        /// <summary>The root-level predicate, used when there is no step.</summary>
        public CPathPredicate Pred { get; set; } = new CPathPredicate();

        /// <summary>Null gives null; "" and "/" give the root path; a syntax error throws.</summary>
        public static CPathExpression Compile(string path)
        {
            if (path == null)
                return null;
            int i = 0;
            CPathExpression e = Parse(path, ref i);
            if (i < path.Length)
                throw Error(path, i);
            return e;
        }

        public static bool IsRoot(string path)
        {
            return path == null || Compile(path).Path.Length == 0;
        }

        static CPathExpression Parse(string s, ref int i)
        {
            CPathExpression e = new CPathExpression();
            List<CPathItem> items = new List<CPathItem>();
            if (i < s.Length && s[i] == '/')
                i++;
            e.Pred = Predicates(s, ref i) ?? new CPathPredicate();
            while (i < s.Length)
            {
                while (i < s.Length && s[i] == '/')
                    i++;
                string name = Name(s, ref i);
                if (name == "")
                    break;
                items.Add(new CPathItem { Name = name, Predicate = Predicates(s, ref i) });
                if (i >= s.Length || s[i] != '/')
                    break;
            }
            e.Path = items.ToArray();
            return e;
        }

        static CPathPredicate Predicates(string s, ref int i)
        {
            CPathPredicate p = null;
            while (i < s.Length && s[i] == '[')
            {
                i++;
                Skip(s, ref i);
                CPathPredicateItem item = new CPathPredicateItem { LHS = Name(s, ref i) };
                if (item.LHS == "")
                    throw Error(s, i);
                if (i < s.Length && s[i] == '/')
                {
                    i++;
                    item.SubRef = new CPathPredicateItem { LHS = Name(s, ref i) };
                }
                Skip(s, ref i);
                string c = Comparator(s, ref i);
                if (c == "NOT")
                {
                    Skip(s, ref i);
                    c += Comparator(s, ref i);
                }
                switch (c)
                {
                    case "=": case "==": item.Comparator = "="; break;
                    case "!=": case "<>": item.Comparator = "!="; break;
                    case "<": case "<=": case ">": case ">=": case "LIKE": case "NOTLIKE": item.Comparator = c; break;
                    default: throw Error(s, i);
                }
                Skip(s, ref i);
                item.RHS = Value(s, ref i);
                Skip(s, ref i);
                if (i >= s.Length || s[i] != ']')
                    throw Error(s, i);
                i++;
                (p = p ?? new CPathPredicate()).AddPredicate(item);
            }
            return p;
        }

        static string Comparator(string s, ref int i)
        {
            int st = i;
            bool word = i < s.Length && char.IsLetter(s[i]);
            while (i < s.Length && (word ? char.IsLetter(s[i]) : "=!<>".IndexOf(s[i]) >= 0))
                i++;
            return s.Substring(st, i - st).ToUpperInvariant();
        }

        static object Value(string s, ref int i)
        {
            if (i >= s.Length)
                throw Error(s, i);
            char q = s[i];
            if (q == '/')
                return Parse(s, ref i);
            int st = i;
            if (q != '\'' && q != '"')
            {
                while (i < s.Length && s[i] != ']' && !char.IsWhiteSpace(s[i]))
                    i++;
                if (i == st)
                    throw Error(s, i);
                return new CPathLiteralConstant(s.Substring(st, i - st));
            }
            StringBuilder sb = new StringBuilder();
            for (i++; ; i++)
            {
                if (i >= s.Length)
                    throw Error(s, st);
                if (s[i] == '\\' && i + 1 < s.Length && s[i + 1] == q)
                    sb.Append(s[i++]);
                else if (s[i] == q && (++i >= s.Length || s[i] != q))
                    return sb.ToString();
                sb.Append(s[i]);
            }
        }

        static string Name(string s, ref int i)
        {
            int st = i;
            while (i < s.Length && "/[]=!<>'\"".IndexOf(s[i]) < 0 && !char.IsWhiteSpace(s[i]))
                i++;
            return s.Substring(st, i - st);
        }

        static void Skip(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i]))
                i++;
        }

        static Exception Error(string s, int i)
        {
            return new ApplicationException("Invalid path '" + s + "' at position " + i);
        }

        /// <summary>A literal as path text: strings quoted, CPathLiteralConstant and CPathExpression bare.</summary>
        internal static string Literal(object v)
        {
            if (v == null)
                return "null";
            if (v is CPathLiteralConstant || v is CPathExpression)
                return v.ToString();
            string s = v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
            char q = s.IndexOf('\'') >= 0 && s.IndexOf('"') < 0 ? '"' : '\'';
            StringBuilder sb = new StringBuilder().Append(q);
            for (int k = 0; k < s.Length; k++)
            {
                sb.Append(s[k]);
                if (s[k] == q && (k == 0 || s[k - 1] != '\\'))
                    sb.Append(q);
            }
            return sb.Append(q).ToString();
        }

        /// <summary>The canonical text, "/" for the root; Compile(ToString()) gives an equal path.</summary>
        public override string ToString()
        {
            return ToString(true);
        }

        /// <summary>true: the full canonical text (as ToString()); false: the steps only, without predicates.</summary>
        public string ToString(bool withPredicates)
        {
            StringBuilder sb = new StringBuilder();
            if (withPredicates && Pred != null && Pred.Items != null)
                sb.Append('/').Append(Pred);
            foreach (CPathItem it in Path)
            {
                sb.Append('/').Append(it.Name);
                if (withPredicates && it.Predicate != null)
                    sb.Append(it.Predicate);
            }
            return sb.Length == 0 ? "/" : sb.ToString();
        }

        public CPathExpression Clone()
        {
            return new CPathExpression { Path = Array.ConvertAll(Path, p => p.Clone()), Pred = Pred == null ? null : Pred.Clone() };
        }

        public void AddPath(string step)
        {
            CPathItem[] p = Path;
            Array.Resize(ref p, p.Length + 1);
            p[p.Length - 1] = new CPathItem { Name = step };
            Path = p;
        }

        /// <summary>Adds [field=value] to the last step, or to Pred on the root path.</summary>
        public void AppendPredicate(string field, object value)
        {
            CPathItem last = GetLastPathItem();
            (last == null ? Pred : last.GetPredicate()).AddPredicate(field, value);
        }

        public void RemoveLastPathItem()
        {
            CPathItem[] p = Path;
            Array.Resize(ref p, Math.Max(0, p.Length - 1));
            Path = p;
        }

        public CPathItem GetLastPathItem()
        {
            return Path.Length == 0 ? null : Path[Path.Length - 1];
        }

        public Schema.ComplexType GetCType(Schema schema)
        {
            Schema.ElementField lastField;
            return GetCType(schema, out lastField, null);
        }

        /// <summary>
        /// Walks the steps from startType (default schema.Root), each step naming a field of the current
        /// type; returns the type reached, or null when a step is not a complex field. Adds each field
        /// walked to walked (may be null); lastField is the last one, null for the root path.
        /// </summary>
        public Schema.ComplexType GetCType(Schema schema, out Schema.ElementField lastField, List<Schema.ElementField> walked, Schema.ComplexType startType = null)
        {
            Schema.ComplexType t = startType ?? schema.Root;
            lastField = null;
            foreach (CPathItem it in Path)
            {
                lastField = t == null ? null : t.FindField(it.Name);
                if (lastField == null || lastField.IsTypePrimitive)
                    return null;
                if (walked != null)
                    walked.Add(lastField);
                t = schema.FindElement(lastField.ComplexType);
            }
            return t;
        }
    }

    /// <summary>One path step: a field name and an optional predicate.</summary>
    public class CPathItem
    {
        public string Name { get; set; }
        /// <summary>May be null; GetPredicate creates it.</summary>
        public CPathPredicate Predicate { get; set; }

        public CPathPredicate GetPredicate()
        {
            return Predicate ?? (Predicate = new CPathPredicate());
        }

        /// <summary>The value of the ID= test as text, or null.</summary>
        public string GetIDPredicate()
        {
            object v = Predicate == null ? null : Predicate.GetValue("ID");
            return v == null ? null : v.ToString();
        }

        public bool HasPredicate()
        {
            return Predicate != null && Predicate.Items != null;
        }

        public void ClearPredicates()
        {
            Predicate = null;
        }

        public void LeaveOnlyNonIDPredicates()
        {
            if (Predicate != null)
                Predicate.LeaveOnlyNonIDPredicates();
        }

        internal CPathItem Clone()
        {
            return new CPathItem { Name = Name, Predicate = Predicate == null ? null : Predicate.Clone() };
        }
    }

    /// <summary>The tests of one bracket list; Items is null when there is none.</summary>
    public class CPathPredicate
    {
        public CPathPredicateItem[] Items { get; set; }

        public TestList CompileToTestList()
        {
            TestList t = new TestList();
            if (Items != null)
                foreach (CPathPredicateItem i in Items)
                    t.Add(i);
            return t;
        }

        public void AddPredicate(string field, object value)
        {
            AddPredicate(new CPathPredicateItem { LHS = field, Comparator = "=", RHS = value });
        }

        public void AddPredicate(CPathPredicateItem item)
        {
            List<CPathPredicateItem> l = new List<CPathPredicateItem>(Items ?? new CPathPredicateItem[0]);
            l.Add(item);
            Items = l.ToArray();
        }

        /// <summary>Adds copies of the other predicate's tests; null adds nothing.</summary>
        public void AddPredicate(CPathPredicate other)
        {
            if (other != null && other.Items != null)
                foreach (CPathPredicateItem i in other.Items)
                    AddPredicate(i.Clone());
        }

        /// <summary>Replaces the equality tests on field by field=value.</summary>
        public void Replace(string field, object value)
        {
            Remove(field);
            AddPredicate(field, value);
        }

        /// <summary>The value of the first equality test on field (a bare literal as its text, null for null), or null.</summary>
        public object GetValue(string field)
        {
            CPathPredicateItem i = Items == null ? null : Array.Find(Items, x => x.IsEquality(field));
            return i == null ? null : CPathLiteralConstant.Plain(i.RHS, false);
        }

        public void LeaveOnlyNonIDPredicates()
        {
            Remove("ID");
        }

        void Remove(string field)
        {
            if (Items != null)
                Items = Array.FindAll(Items, x => !x.IsEquality(field));
            if (Items != null && Items.Length == 0)
                Items = null;
        }

        internal CPathPredicate Clone()
        {
            return new CPathPredicate { Items = Items == null ? null : Array.ConvertAll(Items, x => x.Clone()) };
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            if (Items != null)
                foreach (CPathPredicateItem i in Items)
                    sb.Append('[').Append(i).Append(']');
            return sb.ToString();
        }
    }

    /// <summary>One test: LHS (a field name) Comparator RHS; SubRef names a field of the LHS child records (lhs/sub).</summary>
    public class CPathPredicateItem
    {
        public string LHS { get; internal set; }
        public object RHS { get; set; }
        public string Comparator { get; set; }
        public CPathPredicateItem SubRef { get; internal set; }

        internal bool IsEquality(string field)
        {
            return LHS == field && SubRef == null && Comparator == "=";
        }

        internal CPathPredicateItem Clone()
        {
            return (CPathPredicateItem)MemberwiseClone();
        }

        public override string ToString()
        {
            string c = Comparator.Trim();
            return LHS + (SubRef == null ? "" : "/" + SubRef.LHS) + (char.IsLetter(c[0]) ? " " + c + " " : c) + CPathExpression.Literal(RHS);
        }
    }

    /// <summary>An unquoted literal of a predicate, such as 3 or null.</summary>
    public class CPathLiteralConstant
    {
        public string Lit { get; private set; }

        internal CPathLiteralConstant(string lit)
        {
            Lit = lit;
        }

        public override string ToString()
        {
            return Lit;
        }

        /// <summary>A right-hand side as a plain value: a literal as its text (null for null), a path as its text when asked.</summary>
        internal static object Plain(object rhs, bool pathAsText)
        {
            CPathLiteralConstant c = rhs as CPathLiteralConstant;
            if (c != null)
                return string.Equals(c.Lit, "null", StringComparison.OrdinalIgnoreCase) ? null : c.Lit;
            return pathAsText && rhs is CPathExpression ? rhs.ToString() : rhs;
        }
    }

    /// <summary>Marker for a path value wrapped by the host.</summary>
    public interface ICeliumPathWrapper
    {
    }

    /// <summary>
    /// A compiled predicate. A node passes when every test passes; equality tests on the same field are
    /// alternatives (one of them must pass). An empty list passes every node.
    /// </summary>
    public class TestList
    {
        class Test
        {
            public string Field, Sub, Comparator;
            public object Value;
        }

        readonly List<Test> tests = new List<Test>();

        internal void Add(CPathPredicateItem i)
        {
            tests.Add(new Test { Field = i.LHS, Sub = i.SubRef == null ? null : i.SubRef.LHS, Comparator = i.Comparator.Trim().ToUpperInvariant(), Value = CPathLiteralConstant.Plain(i.RHS, true) });
        }

        /// <summary>The field names tested, as keys (and values).</summary>
        public Hashtable GetUniqueFieldList()
        {
            Hashtable h = new Hashtable();
            foreach (Test t in tests)
                h[t.Field] = t.Field;
            return h;
        }

        /// <summary>The ID value as text when the list is just ID = value, else null.</summary>
        public string SimpleIDOnly
        {
            get
            {
                Test t = tests.Count == 1 ? tests[0] : null;
                return t != null && t.Field == "ID" && t.Sub == null && t.Comparator == "=" && t.Value != null ? t.Value.ToString() : null;
            }
        }

        /// <summary>Converts text values to the primitive types of the tested fields of ctype (LIKE patterns stay text).</summary>
        public void FixTypes(Schema.ComplexType ctype)
        {
            foreach (Test t in tests)
            {
                Schema.ElementField f = ctype == null ? null : ctype.FindField(t.Field);
                if (f != null && t.Sub != null)
                {
                    Schema.ComplexType sub = f.IsTypePrimitive ? null : ctype.OwnerSchema.FindElement(f.ComplexType);
                    f = sub == null ? null : sub.FindField(t.Sub);
                }
                if (f != null && f.IsTypePrimitive && f.PrimitiveDataType != null && t.Value is string && !t.Comparator.EndsWith("LIKE"))
                    t.Value = Coerce((string)t.Value, f.PrimitiveDataType);
            }
        }

        public bool EvaluateStrict(IDataSourceNode node)
        {
            Hashtable alternatives = new Hashtable();
            foreach (Test t in tests)
            {
                bool ok = Evaluate(node.GetChildData(t.Field), t);
                if (t.Comparator != "=")
                {
                    if (!ok)
                        return false;
                }
                else
                    alternatives[t.Field + "/" + t.Sub] = ok || true.Equals(alternatives[t.Field + "/" + t.Sub]);
            }
            foreach (bool ok in alternatives.Values)
                if (!ok)
                    return false;
            return true;
        }

        /// <summary>With a sub field, passes when any child record's sub field passes.</summary>
        static bool Evaluate(object v, Test t)
        {
            if (t.Sub == null)
                return Compare(v, t.Comparator, t.Value);
            if (v is IDataSourceNode)
                return Compare(((IDataSource)v).GetChildData(t.Sub), t.Comparator, t.Value);
            if (v is IDataSourceSequence)
                foreach (IDataSource i in (IDataSourceSequence)v)
                    if (Compare(i.GetChildData(t.Sub), t.Comparator, t.Value))
                        return true;
            return false;
        }

        /// <summary>Null and "" are equal; LIKE takes % or * for any text and _ or ? for one character, ignoring case.</summary>
        static bool Compare(object a, string comparator, object b)
        {
            if (comparator.EndsWith("LIKE"))
            {
                string pattern = Regex.Replace(Regex.Escape(Convert.ToString(b, CultureInfo.InvariantCulture)), @"%|\\\*|_|\\\?", m => m.Value.EndsWith("?") || m.Value == "_" ? "." : ".*");
                bool like = a != null && Regex.IsMatch(Convert.ToString(a, CultureInfo.InvariantCulture), "^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                return comparator == "LIKE" ? like : !like;
            }
            if ("".Equals(a))
                a = null;
            if ("".Equals(b))
                b = null;
            if (a == null || b == null)
                return comparator == "=" ? a == b : comparator == "!=" && a != b;
            if (a.GetType() != b.GetType())
            {
                try
                {
                    b = Coerce(Convert.ToString(b, CultureInfo.InvariantCulture), a.GetType());
                }
                catch (Exception)
                {
                    a = a.ToString();
                    b = b.ToString();
                }
            }
            int c = a is IComparable && !(a is string) ? ((IComparable)a).CompareTo(b) : string.CompareOrdinal(a.ToString(), b.ToString());
            switch (comparator)
            {
                case "=": return c == 0;
                case "!=": return c != 0;
                case "<": return c < 0;
                case "<=": return c <= 0;
                case ">": return c > 0;
                case ">=": return c >= 0;
            }
            throw new ApplicationException("Unsupported comparator " + comparator);
        }

        static object Coerce(string s, Type type)
        {
            if (type == typeof(Guid))
                return new Guid(s);
            if (type.IsEnum)
                return Enum.Parse(type, s, true);
            return Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
        }
    }
}
