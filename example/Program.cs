using System;
using System.IO;
using Example;

// dotnet run --project example -- script.txt, or the script on standard input.
var world = new World();
using (TextReader script = args.Length > 0 ? File.OpenText(args[0]) : Console.In)
    world.Run(script);
