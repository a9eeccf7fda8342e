// Stands in for the ECU hardware: serves one stand-in ECU (see StandInEcu) on a pseudo-terminal and
// links the given port path to it, until stopped.
using System.Runtime.InteropServices;
using EcuStandIn;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: EcuStandIn <port path> [ProR|X3MG1] [--factory]");
    return 2;
}

string link = args[0];
string ecuType = args.Skip(1).FirstOrDefault(a => !a.StartsWith("--")) ?? "X3MG1";
using var ecu = new StandInEcu(ecuType, args.Contains("--factory"));
string slave = ecu.Start();
File.Delete(link);
File.CreateSymbolicLink(link, slave);
Console.WriteLine($"Stand-in {ecuType} ECU (serial {ecu.Serial}) on {link} -> {slave}; Ctrl+C stops it.");

using var stopped = new ManualResetEventSlim();
using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopped.Set(); });
using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stopped.Set(); });
stopped.Wait();
File.Delete(link);
return 0;
