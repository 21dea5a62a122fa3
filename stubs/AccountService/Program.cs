// Runs the account service stand-in (AccountServiceStandIn.cs) until stopped: `Draretix.Stubs.AccountService [port]`.
// Point the backend at the printed URL with DRARETIX_ACCOUNT_URL.
using Draretix.Stubs.AccountService;

using var standIn = AccountServiceStandIn.Start(args.Length > 0 ? int.Parse(args[0]) : 0);
Console.WriteLine(standIn.BaseUrl);

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.TrySetResult();
await stopped.Task;
