using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

// Host.exe processes share one virtual display; Windows Forms start-up fails now and then when many
// start at once, so the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace XmlDbAdapter.Tests
{
    /// <summary>
    /// Runs the host stand-in (stubs/Host/bin/Host.exe) the way the README starts it: a config from
    /// a copy of example/ in a fresh folder, commands on standard input, the printed output back.
    /// </summary>
    public class HostRun
    {
        public static readonly string Root = FindRoot();
        public readonly string Folder;

        public HostRun()
        {
            Folder = Path.Combine(Path.GetTempPath(), "xmldb-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            foreach (string f in Directory.GetFiles(Path.Combine(Root, "example")))
                System.IO.File.Copy(f, Path.Combine(Folder, Path.GetFileName(f)));
        }

        public string File(string name) { return Path.Combine(Folder, name); }

        /// <summary>Runs Host.exe on config (a file in Folder) with the given command lines; returns what it printed on standard output.</summary>
        public string Run(string config, params string[] commands)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "stubs", "Host", "bin", "Host.exe") + "\" \"" + File(config) + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Folder,
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                foreach (string c in commands)
                    p.StandardInput.WriteLine(c);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(120000))
                    p.Kill();
                err.Wait();
                return output;
            }
        }

        /// <summary>The printed records and sequences, in command order.</summary>
        public static XElement[] Results(string output)
        {
            return XElement.Parse("<r>" + string.Concat(output.Split('\n').Where(l => l.StartsWith("<") || l.StartsWith(" "))) + "</r>").Elements().ToArray();
        }

        /// <summary>The given fields of each row, space-separated, rows joined by commas.</summary>
        public static string Col(XElement seq, params string[] fields)
        {
            return string.Join(",", seq.Elements().Select(r => string.Join(" ", fields.Select(f => (string)r.Element(f)))));
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!System.IO.File.Exists(Path.Combine(dir, "XmlDbAdapter.sln")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
