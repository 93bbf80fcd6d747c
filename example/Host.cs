using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Threading;

namespace Example {
    /// <summary>
    /// Runs game machines by typed commands. Each machine has its own load context with its own
    /// Host, Stubs and AttackRescue assemblies; this side never touches a game type.
    /// </summary>
    public sealed class Host {
        private sealed class MachineContext : AssemblyLoadContext {
            private readonly string folder;
            public MachineContext(string folder) { this.folder = folder; }
            protected override Assembly Load(AssemblyName name) {
                // Every other assembly, Harmony included, is shared with the default context.
                return name.Name == "Host" || name.Name == "Stubs" || name.Name == "AttackRescue" ? LoadFromAssemblyPath(Path.Combine(folder, name.Name + ".dll")) : null;
            }
        }
        private sealed class Entry { public string Name, Kind; public Func<string, string> Call; }
        private readonly string root;
        private readonly List<Entry> machines = new List<Entry>();

        /// <param name="root">The folder that holds each machine's own folder.</param>
        public Host(string root) { this.root = root; }

        /// <summary>
        /// Runs one command and returns all that the machines printed meanwhile.
        /// </summary>
        public string Run(string line) {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            double seconds;
            if (w.Length == 0) return "";
            if (w[0] == "new" && w.Length >= 3 && new[] { "server", "dedicated", "client" }.Contains(w[2]) && machines.All(m => m.Name != w[1])) return New(w.Skip(1).ToArray());
            if (w[0] == "wait" && w.Length == 2 && double.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)) return Wait(seconds);
            Entry machine = machines.FirstOrDefault(m => m.Name == w[0]);
            if (machine == null || w.Length < 2) return "cannot understand: " + line + "\n";
            if (w[1] == "stop") machines.Remove(machine);
            return machine.Call(string.Join(" ", w.Skip(1)));
        }

        private string New(string[] words) {
            string folder = Path.GetDirectoryName(typeof(Host).Assembly.Location);
            MethodInfo start = new MachineContext(folder).LoadFromAssemblyPath(Path.Combine(folder, "Host.dll")).GetType("Example.Machine").GetMethod("Start");
            var machine = new Entry { Name = words[0], Kind = words[1], Call = (Func<string, string>)start.Invoke(null, new object[] { root, words }) };
            machines.Add(machine);
            var output = new StringBuilder(machine.Call(""));
            // A client joins the first server; a new server takes in the clients that wait in the menu.
            Entry server = machines.FirstOrDefault(m => m.Kind != "client");
            if (machine.Kind == "client" && server != null) output.Append(machine.Call("join " + server.Call("port")));
            if (machine.Kind != "client") foreach (Entry client in machines.Where(m => m.Kind == "client")) output.Append(client.Call("join " + machine.Call("port")));
            return output.ToString();
        }

        /// <summary>
        /// Runs frames of every machine, one after another, for that much real time.
        /// </summary>
        private string Wait(double seconds) {
            var output = new StringBuilder(); Stopwatch clock = Stopwatch.StartNew();
            do {
                foreach (Entry machine in machines) output.Append(machine.Call("frame"));
                Thread.Sleep(5);
            } while (clock.Elapsed.TotalSeconds < seconds);
            return output.ToString();
        }
    }
}
