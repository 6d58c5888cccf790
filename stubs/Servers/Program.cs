/*
 * Runs the stand-in servers (identity, API, update feed, RTMP origin) until Ctrl+C, with a small
 * operator console on stdin standing in for the staff side of the platform:
 *   gain <pubpoint> <mic|-> <crowd|-> [bed]   send a GainCommand
 *   stop <pubpoint>                           send StopPublisher
 *   whatson <pubpoint> <title...>             change what's on (ReturnWhatsOn)
 *   switch <pubpoint> <start|stop|live|clip>  switch a publishing point as staff
 * Options: --data-dir DIR (else SOLNONIX_STUB_DATA, else a folder under the temp folder), --settings FILE.
 */
using System.Globalization;
using SolnoNix.Stubs.Servers;

var options = new StandInOptions();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    options = args[i] switch
    {
        "--data-dir" => options with { DataDirectory = args[i + 1] },
        "--settings" => options with { SettingsFile = args[i + 1] },
        _ => throw new ArgumentException($"Unknown option {args[i]} (use --data-dir DIR, --settings FILE)."),
    };
}

await using var host = await StandIns.StartAsync(options);
// stdin may be closed (run in the background); the servers keep running until stopped either way.
_ = Task.Run(async () =>
{
    string? line;
    while ((line = Console.ReadLine()) is not null)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        static float? Gain(string s) => s == "-" ? null : float.Parse(s, CultureInfo.InvariantCulture);
        try
        {
            switch (w)
            {
                case ["gain", var pp, var mic, var crowd, .. var bed] when bed.Length <= 1:
                    await host.State.SendGainAsync(pp, Gain(mic), Gain(crowd), bed.FirstOrDefault());
                    break;
                case ["stop", var pp]:
                    await host.State.StopPublisherAsync(pp);
                    break;
                case ["whatson", var pp, .. var title] when title.Length > 0:
                    await host.State.SetWhatsOnAsync(pp, string.Join(' ', title));
                    break;
                case ["switch", var pp, var command]:
                    Console.WriteLine(await host.State.SendCommandAsync(command, pp, "operator console", null, "operator") ?? "ok");
                    break;
                case []:
                    break;
                default:
                    Console.WriteLine("commands: gain <pubpoint> <mic|-> <crowd|-> [bed] | stop <pubpoint> | whatson <pubpoint> <title...> | switch <pubpoint> <command>");
                    break;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            Console.WriteLine(ex.Message);
        }
    }
});

await Task.Delay(Timeout.Infinite, host.Stopping).ContinueWith(_ => { });
