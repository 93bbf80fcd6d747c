using System;
using System.IO;
using Example;

// The example host: type commands, one a line (see README.md). The machines' folders go under
// the folder given as the first argument, else under a new temporary folder.
string root = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "attack-rescue-" + Guid.NewGuid().ToString("N"));
Console.WriteLine("machines' folders: " + root);
var host = new Host(root);
string line;
while ((line = Console.ReadLine()) != null) Console.Write(host.Run(line));
