// Stand-ins for the servers outside this code, in one program:
//   relay --urls U [--key K]   the coach relay, the account service (always refuses) and the live console
//   engine --status-file F     the capture engine's status file
using LocalStandIns;

return args.FirstOrDefault() switch
{
    "relay" => await RelayServer.RunAsync(args[1..]),
    "engine" => await CaptureEngineStandIn.RunAsync(args[1..]),
    _ => Usage()
};

static int Usage()
{
    Console.Error.WriteLine("usage: LocalStandIns relay --urls http://127.0.0.1:8787 [--key K] | engine --status-file F");
    return 2;
}
