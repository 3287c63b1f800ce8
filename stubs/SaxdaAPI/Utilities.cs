/*
 * Stand-in for the host's utility library (namespace Radeo.Utilities): text and stream helpers,
 * the request context (ActionSender) and the ambient transaction (CurrentTransaction) that the
 * host sets for each request, the multi-maps and the platform flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;

namespace Radeo.Utilities
{
    public static class Utility
    {
        /// <summary>A resource enlisted in the current transaction; the host ends it with Prepare and Commit, or Abort.</summary>
        public interface ITxnEnlist
        {
            void Prepare();
            void Commit();
            void Abort();
        }

        /// <summary>The context of the request being served; the host sets it.</summary>
        public static class ActionSender
        {
            public static string UserName = Environment.UserName;
            /// <summary>While false, the host's permission checks are skipped.</summary>
            public static bool PermissioningEnabled = true;
            /// <summary>Nesting depth of the running script; 1 is the top-level script.</summary>
            public static int ScriptLevel;
            /// <summary>The path being deleted by the host, else null.</summary>
            public static string DeletingPath;
            /// <summary>Transactional reads and writes.</summary>
            public static bool ReadLocks;
            public static bool AllowExternalDataSources = true;
            /// <summary>The progress display of the calling form; null without one.</summary>
            public static FormStatus FormStatus;
        }

        /// <summary>The ambient transaction: the host begins it and ends it with Commit or Abort.</summary>
        public static class CurrentTransaction
        {
            static readonly List<ITxnEnlist> enlistments = new List<ITxnEnlist>();

            public static bool Enabled { get; private set; }

            public static void Begin()
            {
                enlistments.Clear();
                Enabled = true;
            }

            public static object GetEnlistment(Type t)
            {
                return enlistments.Find(e => e.GetType() == t);
            }

            public static bool HasEnlistment(Type t)
            {
                return GetEnlistment(t) != null;
            }

            /// <summary>A transaction is active and no enlistment of type t has joined it yet.</summary>
            public static bool ShouldStartTxn(Type t)
            {
                return Enabled && !HasEnlistment(t);
            }

            public static void Enroll(ITxnEnlist e)
            {
                enlistments.Add(e);
            }

            public static void Commit()
            {
                try
                {
                    enlistments.ForEach(e => e.Prepare());
                    enlistments.ForEach(e => e.Commit());
                }
                finally
                {
                    End();
                }
            }

            public static void Abort()
            {
                try
                {
                    enlistments.ForEach(e => e.Abort());
                }
                finally
                {
                    End();
                }
            }

            static void End()
            {
                enlistments.Clear();
                Enabled = false;
            }
        }

        public static readonly DateTime NullDate = DateTime.MinValue;

        /// <summary>Display text of a (localizable) value.</summary>
        public static string ToString(object value)
        {
            return value == null ? null : value.ToString();
        }

        public static object GetFirst(IEnumerable list)
        {
            if (list != null)
                foreach (object o in list)
                    return o;
            return null;
        }

        public static string RemoveDoubleQuotes(string s)
        {
            return s == null ? null : s.Replace("\"", "");
        }

        /// <summary>Keeps the stack trace of e across a rethrow where the runtime supports it.</summary>
        public static void PreserveStackTrace(Exception e)
        {
            MethodInfo m = typeof(Exception).GetMethod("InternalPreserveStackTrace", BindingFlags.Instance | BindingFlags.NonPublic);
            if (m != null)
                m.Invoke(e, null);
        }

        /// <summary>Copies length bytes from source to target.</summary>
        public static void CopyStream(Stream source, Stream target, object progress, long length)
        {
            byte[] buffer = new byte[81920];
            int n;
            while (length > 0 && (n = source.Read(buffer, 0, (int)Math.Min(buffer.Length, length))) > 0)
            {
                target.Write(buffer, 0, n);
                length -= n;
            }
        }
    }

    /// <summary>Progress display of a form running a request.</summary>
    public class FormStatus
    {
        public double RemainingInPost { get; set; }
        public string UserStatus { get; set; }
        public double SubTargetStart { get; set; }
        public double SubTargetEnd { get; set; }

        /// <summary>Shows the current values; the stand-in has no display.</summary>
        public virtual void Update(bool force)
        {
        }
    }

    /// <summary>A map that keeps every value added under a key, in order.</summary>
    public class DupDictionary<TKey, TValue>
    {
        readonly Dictionary<TKey, List<TValue>> lists = new Dictionary<TKey, List<TValue>>();

        public void Add(TKey key, TValue value)
        {
            List<TValue> l;
            if (!lists.TryGetValue(key, out l))
                lists.Add(key, l = new List<TValue>());
            l.Add(value);
        }

        public int Count { get { return lists.Count; } }
        public ICollection<TKey> Keys { get { return lists.Keys; } }

        /// <summary>The live list of values under key, or null.</summary>
        public List<TValue> GetList(TKey key)
        {
            List<TValue> l;
            lists.TryGetValue(key, out l);
            return l;
        }
    }

    /// <summary>The untyped DupDictionary.</summary>
    public class DupHashtable
    {
        readonly OrderedDictionary lists = new OrderedDictionary();

        public void Add(object key, object value)
        {
            ArrayList l = (ArrayList)lists[key];
            if (l == null)
                lists.Add(key, l = new ArrayList());
            l.Add(value);
        }

        public int Count { get { return lists.Count; } }
        public ICollection Keys { get { return lists.Keys; } }
        public ArrayList GetList(object key) { return (ArrayList)lists[key]; }
    }

    public class Platform
    {
        public static Platform Instance { get; } = new Platform();
        /// <summary>True when running without a user interface.</summary>
        public bool RunningInServer { get; set; }
    }
}
