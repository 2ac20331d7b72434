// Stand-in of the POS front. Usage: FrontHost [data directory]; default: data beside the program.
// It reads the cashier's commands from standard input (see Front.Execute).
using System;
using System.IO;

var dataDir = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "data");
new FrontHost.Front(dataDir, Console.In, Console.Out, Console.Error).Run();
