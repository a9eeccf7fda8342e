// Stands in for the maker's update and store servers: serves StandInServer on 127.0.0.1 until stopped.
using System.Runtime.InteropServices;
using UpdateServer;

if (args.Length < 2 || !int.TryParse(args[1], out int port))
{
    Console.Error.WriteLine("usage: UpdateServer <folder> <port>");
    return 2;
}

using var server = new StandInServer(args[0], port);
server.Start();
Console.WriteLine($"Stand-in server for {Path.GetFullPath(args[0])} on http://127.0.0.1:{port}/; Ctrl+C stops it.");

using var stopped = new ManualResetEventSlim();
using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopped.Set(); });
using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stopped.Set(); });
stopped.Wait();
return 0;
