/*
 * The update worker's start: IxvoVikUpdater <data-directory>. On Windows it runs as a service;
 * elsewhere it runs until Ctrl+C or SIGTERM.
 */
using System.Runtime.InteropServices;
using IxvoVikUpdater;

if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: IxvoVikUpdater <data-directory>");
    return 2;
}
if (OperatingSystem.IsWindows())
{
    await WindowsWorkerService.Run(args[0]);
    return 0;
}
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Cancel(); });
await UpdateWorker.Run(args[0], stop.Token);
return 0;
