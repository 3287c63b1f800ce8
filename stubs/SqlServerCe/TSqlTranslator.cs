/*
 * Part of both SQL stand-ins: turns the T-SQL that the SQL adapters send into PostgreSQL, for the stand-ins that run it on a
 * PostgreSQL server. Every identifier, bracketed or bare, becomes a "quoted" name with its case kept, so columns read
 * back spelled as the SQL wrote them. Text types become citext, so comparisons, LIKE, ORDER BY and unique indexes
 * ignore case as in SQL Server, and NULL sorts first as there. bit becomes smallint (literals 1/0 work; the readers
 * turn it back into bool). Index names live per table ("Table.Index"); IDENTITY columns are identity columns whose
 * sequences are set explicitly.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace TSqlToPg
{
    internal class TSqlTranslator
    {
        enum K { Word, Ident, Str, Num, Param, Sym }

        struct Tok
        {
            public K Kind;
            public string Text;
            public Tok(K kind, string text) { Kind = kind; Text = text; }
        }

        /// <summary>Holds what to write just before and after the ')' that closes a parenthesis.</summary>
        class Paren
        {
            public string Before, After;
            public bool Apply;
        }

        /// <summary>Names of the @parameters the translated text uses, without '@', in order of first use.</summary>
        public readonly List<string> Parameters = new List<string>();

        static readonly HashSet<string> Keywords = new HashSet<string>(("SELECT FROM WHERE AND OR NOT IN IS NULL LIKE ESCAPE AS ON INNER LEFT RIGHT FULL OUTER CROSS " +
            "JOIN ORDER BY GROUP HAVING ASC DESC DISTINCT ALL INSERT INTO VALUES UPDATE SET DELETE CREATE TABLE INDEX UNIQUE DROP ALTER COLUMN ADD " +
            "CONSTRAINT PRIMARY KEY FOREIGN REFERENCES DEFAULT UNION INTERSECT EXCEPT CASE WHEN THEN ELSE END EXISTS BETWEEN").Split(' '));
        static readonly HashSet<string> Functions = new HashSet<string>("COUNT MAX MIN SUM AVG COALESCE".Split(' '));
        static readonly Dictionary<string, string> Types = new Dictionary<string, string>
        {
            { "NVARCHAR", "citext" }, { "NTEXT", "citext" }, { "INT", "integer" }, { "BIGINT", "bigint" }, { "BIT", "smallint" }, { "DATETIME", "timestamp" },
            { "UNIQUEIDENTIFIER", "uuid" }, { "IMAGE", "bytea" }, { "FLOAT", "double precision" }, { "DECIMAL", "numeric" } };

        /// <summary>Translates one or more ';'-separated statements; the result may hold several statements.</summary>
        public string Translate(string sql)
        {
            List<Tok> t = Tokenize(sql);
            List<string> res = new List<string>();
            for (int i = 0, start = 0, depth = 0; i <= t.Count; i++)
            {
                if (i == t.Count || (depth == 0 && IsSym(t[i], ";")))
                {
                    string s = i > start ? Statement(t.GetRange(start, i - start)) : "";
                    if (s != "")
                        res.Add(s);
                    start = i + 1;
                }
                else if (IsSym(t[i], "("))
                {
                    depth++;
                }
                else if (IsSym(t[i], ")"))
                {
                    depth--;
                }
            }
            return string.Join(";\n", res);
        }

        /// <summary>A quoted PostgreSQL identifier; names over 63 bytes are shortened with a hash, as the server would cut them.</summary>
        public static string Q(string name)
        {
            if (Encoding.UTF8.GetByteCount(name) > 63)
                name = name.Substring(0, Math.Min(name.Length, 40)) + "_" + Hash(name);
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        public static string Lit(string s)
        {
            return "'" + s.Replace("'", "''") + "'";
        }

        /// <summary>Eight hex digits of the MD5 of s.</summary>
        public static string Hash(string s)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(s)), 0, 4).Replace("-", "").ToLowerInvariant();
        }

        static bool IsSym(Tok t, string s)
        {
            return t.Kind == K.Sym && t.Text == s;
        }

        static List<Tok> Tokenize(string s)
        {
            List<Tok> r = new List<Tok>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                int j = i + 1;
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                if (c == '[' || c == '"' || c == '\'')
                {
                    // [ident] with ]] escaping, "ident" and 'string' with doubled quotes
                    char end = c == '[' ? ']' : c;
                    StringBuilder sb = new StringBuilder();
                    for (; j < s.Length; j++)
                    {
                        if (s[j] == end)
                        {
                            if (j + 1 < s.Length && s[j + 1] == end)
                                j++;
                            else
                                break;
                        }
                        sb.Append(s[j]);
                    }
                    r.Add(new Tok(c == '\'' ? K.Str : K.Ident, sb.ToString()));
                    j++;
                }
                else if (char.IsDigit(c))
                {
                    // a number ends at the first letter, so "=0OR" gives 0 and OR
                    while (j < s.Length && (char.IsDigit(s[j]) || s[j] == '.'))
                        j++;
                    if (j + 1 < s.Length && (s[j] == 'e' || s[j] == 'E') && (char.IsDigit(s[j + 1]) || ((s[j + 1] == '+' || s[j + 1] == '-') && j + 2 < s.Length && char.IsDigit(s[j + 2]))))
                    {
                        j += 2;
                        while (j < s.Length && char.IsDigit(s[j]))
                            j++;
                    }
                    r.Add(new Tok(K.Num, s.Substring(i, j - i)));
                }
                else if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                {
                    while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '_' || s[j] == '@' || s[j] == '#' || s[j] == '$'))
                        j++;
                    string w = s.Substring(i, j - i);
                    r.Add(new Tok(c == '@' && !w.StartsWith("@@") ? K.Param : K.Word, w));
                }
                else
                {
                    if (j < s.Length && Array.IndexOf(new[] { "<=", ">=", "<>", "!=" }, s.Substring(i, 2)) >= 0)
                        j++;
                    r.Add(new Tok(K.Sym, s.Substring(i, j - i)));
                }
                i = j;
            }
            return r;
        }

        static string W(List<Tok> t, int i)
        {
            return i < t.Count && t[i].Kind == K.Word ? t[i].Text.ToUpperInvariant() : null;
        }

        string Statement(List<Tok> t)
        {
            if (W(t, 0) == "SET" && W(t, 1) == "IDENTITY_INSERT")
            {
                // identity columns always take explicit values; switching it off moves the sequence past the rows
                return W(t, 3) == "OFF" ? Resync(t[2].Text) : "";
            }
            if (W(t, 0) == "EXEC" && W(t, 1) == "SP_RENAME")
            {
                // exec sp_rename 'old', 'new': renames the table and its "old.Index" indexes
                string oldName = t[2].Text, newName = t[4].Text;
                return "ALTER TABLE " + Q(oldName) + " RENAME TO " + Q(newName) + ";\nDO $$DECLARE r record; BEGIN FOR r IN SELECT c.relname FROM pg_index x JOIN pg_class c ON c.oid = x.indexrelid WHERE x.indrelid = " +
                    Lit(Q(newName)) + "::regclass AND left(c.relname, " + (oldName.Length + 1) + ") = " + Lit(oldName + ".") + " LOOP EXECUTE format('ALTER INDEX %I RENAME TO %I', r.relname, " +
                    Lit(newName) + " || substr(r.relname, " + (oldName.Length + 1) + ")); END LOOP; END$$";
            }
            if (W(t, 0) == "DROP" && W(t, 1) == "INDEX")
            {
                // DROP INDEX [T].[I]
                return "DROP INDEX " + Q(t[2].Text + "." + t[4].Text);
            }
            if (W(t, 0) == "CREATE")
            {
                // CREATE [UNIQUE] INDEX I ON [T] (...): index names are per table
                int k = W(t, 1) == "UNIQUE" ? 2 : 1;
                if (W(t, k) == "INDEX")
                    t[k + 1] = new Tok(K.Ident, t[k + 3].Text + "." + t[k + 1].Text);
            }
            if (W(t, 0) == "ALTER" && W(t, 1) == "TABLE" && W(t, 3) == "ALTER" && W(t, 4) == "COLUMN")
                return AlterColumn(t, Q(t[2].Text), t[5].Text);
            return Generic(t, (W(t, 0) == "CREATE" || W(t, 0) == "ALTER") && W(t, 1) == "TABLE");
        }

        /// <summary>
        /// ALTER TABLE [T] ALTER COLUMN [c] identity (n, 1) sets the next identity value; any other form carries the column's
        /// type and NULL or NOT NULL, which become one change each (a default stays). As in SQL Server, DEFAULT and IDENTITY are
        /// refused there.
        /// </summary>
        string AlterColumn(List<Tok> t, string table, string col)
        {
            if (W(t, 6) == "IDENTITY")
                return "SELECT setval(pg_get_serial_sequence(" + Lit(table) + ", " + Lit(col) + "), " + t[8].Text + ", false)";
            List<Tok> type = new List<Tok>();
            bool notNull = false;
            for (int i = 6; i < t.Count; i++)
            {
                string w = W(t, i);
                if (w == "IDENTITY" || w == "DEFAULT")
                    throw new InvalidOperationException("Incorrect syntax near the keyword '" + w + "'.");
                if (w == "NOT")
                    notNull = true;
                else if (w != "NULL")
                    type.Add(t[i]);
            }
            string a = "ALTER TABLE " + table + " ALTER COLUMN " + Q(col) + " ", pgType = Generic(type, true);
            return a + "TYPE " + pgType + " USING " + Q(col) + "::" + pgType + ";\n" + a + (notNull ? "SET" : "DROP") + " NOT NULL";
        }

        /// <summary>Sets each identity column of the table to continue after its highest value.</summary>
        static string Resync(string table)
        {
            string t = Lit(Q(table));
            return "DO $$DECLARE r record; BEGIN FOR r IN SELECT attname FROM pg_attribute WHERE attrelid = " + t + "::regclass AND attidentity <> '' LOOP " +
                "EXECUTE format('SELECT setval(pg_get_serial_sequence(%L, %L), greatest(coalesce(max(%I), 0), 0) + 1, false) FROM %s', " + t + ", r.attname, r.attname, " + t + "); END LOOP; END$$";
        }

        /// <summary>
        /// Token-by-token translation: identifiers quoted, TOP (n) moved to LIMIT n, table hints dropped, OUTER APPLY as
        /// LEFT JOIN LATERAL ... ON TRUE, COUNT as int, @@identity as lastval(), and DDL types mapped when ddl is set.
        /// Unnamed expressions in the outer select list are named ColumnN, as SQL Server Compact names them.
        /// </summary>
        string Generic(List<Tok> t, bool ddl)
        {
            List<string> o = new List<string>();
            Stack<Paren> st = new Stack<Paren>();
            st.Push(new Paren());
            string after = null;
            bool apply = false, awaitAlias = false, inSelect = false;
            int itemStart = 0, item = 0;

            bool Next(int i, string s)
            {
                return i + 1 < t.Count && IsSym(t[i + 1], s);
            }
            int SkipParens(int i)
            {
                for (int d = 0; ; i++)
                {
                    if (IsSym(t[i], "("))
                        d++;
                    else if (IsSym(t[i], ")") && --d == 0)
                        return i;
                }
            }
            void EndItem()
            {
                item++;
                bool named = false, plain = o.Count > itemStart;
                for (int k = itemStart, d = 0; k < o.Count; k++)
                {
                    string s = o[k];
                    if (s == "(")
                        d++;
                    else if (s.StartsWith(")"))
                        d--;
                    else if (d == 0 && s == "AS")
                        named = true;
                    if (!(s.StartsWith("\"") || s == "." || s == "*"))
                        plain = false;
                }
                // an expression followed by a bare alias, e.g. count(*) n, is named too
                if (o.Count - itemStart > 1 && o[o.Count - 1].StartsWith("\"") && o[o.Count - 2] != ".")
                    named = true;
                if (!named && !plain && o.Count > itemStart)
                    o.Add("AS \"Column" + item + "\"");
            }

            for (int i = 0; i < t.Count; i++)
            {
                Tok tok = t[i];
                string u = W(t, i);
                if (tok.Kind == K.Sym)
                {
                    if (tok.Text == "(")
                    {
                        st.Push(new Paren { After = after, Apply = apply });
                        after = null;
                        apply = false;
                        o.Add("(");
                    }
                    else if (tok.Text == ")")
                    {
                        Paren p = st.Pop();
                        if (p.Before != null)
                            o.Add(p.Before);
                        o.Add(")" + p.After);
                        awaitAlias = p.Apply;
                    }
                    else
                    {
                        if (tok.Text == "," && inSelect && st.Count == 1)
                        {
                            EndItem();
                            itemStart = o.Count + 1;
                        }
                        o.Add(tok.Text);
                    }
                    continue;
                }
                if (tok.Kind == K.Str)
                {
                    o.Add(Lit(tok.Text));
                    continue;
                }
                if (tok.Kind == K.Num)
                {
                    o.Add(tok.Text);
                    continue;
                }
                if (tok.Kind == K.Param)
                {
                    string n = tok.Text.Substring(1);
                    if (!Parameters.Contains(n))
                        Parameters.Add(n);
                    o.Add(tok.Text);
                    continue;
                }
                if (u != null)
                {
                    if (u == "WITH" && Next(i, "("))
                    {
                        // table hints: with (nolock), with (rowlock,xlock), ...
                        i = SkipParens(i + 1);
                        continue;
                    }
                    if (u == "TOP")
                    {
                        string n;
                        if (Next(i, "("))
                        {
                            n = t[i + 2].Text;
                            i += 3;
                        }
                        else
                        {
                            n = t[++i].Text;
                        }
                        st.Peek().Before = "LIMIT " + n;
                        continue;
                    }
                    if (u == "OUTER" && W(t, i + 1) == "APPLY")
                    {
                        o.Add("LEFT JOIN LATERAL");
                        i++;
                        apply = true;
                        continue;
                    }
                    if (u == "@@IDENTITY")
                    {
                        o.Add("lastval()");
                        continue;
                    }
                    string pgType;
                    if (ddl && Types.TryGetValue(u, out pgType))
                    {
                        o.Add(pgType);
                        if (u != "DECIMAL" && Next(i, "("))
                            i = SkipParens(i + 1);
                        continue;
                    }
                    if (ddl && u == "IDENTITY")
                    {
                        o.Add("GENERATED BY DEFAULT AS IDENTITY");
                        if (Next(i, "("))
                            i = SkipParens(i + 1);
                        continue;
                    }
                    if (Functions.Contains(u) && Next(i, "("))
                    {
                        o.Add(u);
                        if (u == "COUNT")
                            after = "::int";
                        continue;
                    }
                    if (Keywords.Contains(u))
                    {
                        if (u == "FROM" && inSelect && st.Count == 1)
                        {
                            EndItem();
                            inSelect = false;
                        }
                        // SQL Server sorts NULL lowest
                        o.Add(u == "ASC" ? "ASC NULLS FIRST" : u == "DESC" ? "DESC NULLS LAST" : u);
                        if (u == "SELECT" && st.Count == 1)
                        {
                            inSelect = true;
                            itemStart = o.Count;
                            item = 0;
                        }
                        else if (u == "DISTINCT" && inSelect && itemStart == o.Count - 1)
                        {
                            itemStart++;
                        }
                        continue;
                    }
                }
                o.Add(Q(tok.Text));
                if (awaitAlias)
                {
                    o.Add("ON TRUE");
                    awaitAlias = false;
                }
            }
            if (inSelect)
                EndItem();
            if (st.Peek().Before != null)
                o.Add(st.Peek().Before);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < o.Count; i++)
            {
                if (i > 0 && o[i] != "." && o[i - 1] != ".")
                    sb.Append(' ');
                sb.Append(o[i]);
            }
            return sb.ToString();
        }
    }
}
