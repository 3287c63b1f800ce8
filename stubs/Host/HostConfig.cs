/*
 * Stand-in of the host program: reads the host configuration that names one component, its member
 * values, the schemas to resolve by name, user settings, business-event handlers, scripts and
 * dialog answers (format: see Program.cs), and turns XML values into member values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using SaxdaAPI;

namespace Host
{
    class HostConfig
    {
        public string ConfigFolder, AppFolder, AppName, AppVersion;
        public XmlElement Component, UserSettings;
        public readonly Dictionary<string, Schema> Schemas = new Dictionary<string, Schema>();
        public readonly Dictionary<string, XmlElement> Events = new Dictionary<string, XmlElement>();
        public readonly Dictionary<string, XmlElement> Scripts = new Dictionary<string, XmlElement>();
        /// <summary>Dialog answers in order: part of a dialog's caption or text ("" for any), answer.</summary>
        public readonly List<KeyValuePair<string, string>> Answers = new List<KeyValuePair<string, string>>();

        public static HostConfig Load(string file)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            XmlElement root = doc.DocumentElement;
            HostConfig c = new HostConfig();
            c.ConfigFolder = Path.GetDirectoryName(Path.GetFullPath(file));
            c.AppFolder = c.FullPath(Attr(root, "appFolder") ?? ".");
            c.AppName = Attr(root, "appName") ?? "Host";
            c.AppVersion = Attr(root, "appVersion") ?? "1.0";
            Directory.CreateDirectory(c.AppFolder);
            foreach (XmlElement e in root.SelectNodes("*"))
            {
                string name = e.GetAttribute("name");
                switch (e.LocalName)
                {
                    case "schema":
                        using (Stream s = File.OpenRead(c.FullPath(e.InnerText.Trim())))
                            c.Schemas[name] = (Schema)new XmlSerializer(typeof(Schema)).Deserialize(s);
                        break;
                    case "component": c.Component = e; break;
                    case "userSettings": c.UserSettings = e; break;
                    case "event": c.Events[name] = e; break;
                    case "script": c.Scripts[name] = e; break;
                    case "answer":
                        string answer = e.InnerText.Trim();
                        c.Answers.Add(new KeyValuePair<string, string>(e.GetAttribute("dialog"), e.GetAttribute("path") == "true" ? c.FullPath(answer) : answer));
                        break;
                    default: throw new ApplicationException("Unknown config element " + e.LocalName);
                }
            }
            return c;
        }

        static string Attr(XmlElement e, string name)
        {
            return e.HasAttribute(name) ? e.GetAttribute(name) : null;
        }

        public string FullPath(string path)
        {
            return Path.GetFullPath(Path.Combine(ConfigFolder, path));
        }

        /// <summary>
        /// The value an element describes for a member of type t: a schema name for Schema, child
        /// elements for an array (one per item) or an object (one per member, or type="..." for
        /// another class), else the text converted to t; path="true" resolves the text against the
        /// config folder.
        /// </summary>
        public object Build(Type t, XmlElement e)
        {
            if (e.HasAttribute("type"))
                t = Program.FindType(e.GetAttribute("type"));
            if (t == typeof(Schema))
            {
                Schema s;
                if (!Schemas.TryGetValue(e.InnerText.Trim(), out s))
                    throw new ApplicationException("Unknown schema " + e.InnerText.Trim());
                return s;
            }
            if (t.IsArray)
            {
                XmlNodeList items = e.SelectNodes("*");
                Array a = Array.CreateInstance(t.GetElementType(), items.Count);
                for (int i = 0; i < items.Count; i++)
                    a.SetValue(Build(t.GetElementType(), (XmlElement)items[i]), i);
                return a;
            }
            if (e.SelectSingleNode("*") != null || e.HasAttribute("type"))
            {
                object o = Activator.CreateInstance(t);
                foreach (XmlElement m in e.SelectNodes("*"))
                    SetMember(o, m.LocalName, m);
                return o;
            }
            string text = e.GetAttribute("path") == "true" ? FullPath(e.InnerText.Trim()) : e.InnerText;
            if (t == typeof(string) || t == typeof(object))
                return text;
            if (t.IsEnum)
                return Enum.Parse(t, text.Trim());
            return Convert.ChangeType(text.Trim(), t, CultureInfo.InvariantCulture);
        }

        /// <summary>Sets the public field or property name of o from e; returns the member.</summary>
        public MemberInfo SetMember(object o, string name, XmlElement e)
        {
            FieldInfo f = o.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
            PropertyInfo p = f != null ? null : o.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (f == null && p == null)
                throw new ApplicationException("No public member " + name + " in " + o.GetType().FullName);
            if (f != null)
                f.SetValue(o, Build(f.FieldType, e));
            else
                p.SetValue(o, Build(p.PropertyType, e), null);
            return (MemberInfo)f ?? p;
        }
    }
}
