/*
 * Each input line is one command, chosen by its first word and its word count. A line that matches
 * no case prints the command list. Quit calls StopRuntime before exiting, while end of input exits
 * without it.
 */
using System.Text;
using Example;

// Stand-in for the native server: loads the host named on the command line, initialises it, then
// runs the commands read from standard input and prints each entry point's return code.
if (args.Length == 0 || args[0] is not ("CitizenFX.Host.Server" or "CitizenFX.Host"))
{
    Console.Error.WriteLine("usage: Example CitizenFX.Host.Server|CitizenFX.Host [--no-sandbox]");
    return 1;
}

NativeServer.Echo = true;
// Sandboxing stays on unless --no-sandbox appears anywhere among the arguments.
var server = new NativeServer(args[0], sandboxing: !args.Contains("--no-sandbox"));
Console.WriteLine($"InitSDK: {server.InitSdk()}");

while (Console.ReadLine() is { } line)
{
    // The split stops at five words, so the rest of a line stays one text: "event r e s hi there"
    // gives words[4] "hi there". Empty entries are dropped, so repeated spaces do not shift
    // positions.
    var words = line.Split(' ', 5, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }
    try
    {
        switch (words[0])
        {
            case "start" when words.Length == 3:
                Console.WriteLine($"start: {server.StartScript(words[1], words[2])}");
                break;
            case "tick" when words.Length == 2:
                Console.WriteLine($"tick: {server.TickScript(words[1])}");
                break;
            case "event" when words.Length >= 4:
                var payload = Encoding.UTF8.GetBytes(words.Length == 5 ? words[4] : "");
                Console.WriteLine($"event: {server.TriggerEventScript(words[1], words[2], words[3], payload)}");
                break;
            case "call" when words.Length >= 3:
                // The text after the ref is joined back with single spaces; with no text, an empty
                // argument buffer is sent.
                var code = server.InvokeFuncRefScript(words[1], uint.Parse(words[2]), Encoding.UTF8.GetBytes(string.Join(' ', words[3..])), out var result);
                Console.WriteLine($"call: {code} {Encoding.UTF8.GetString(result)}");
                break;
            case "release" when words.Length == 3:
                Console.WriteLine($"release: {server.ReleaseFuncRefScript(words[1], uint.Parse(words[2]))}");
                break;
            case "stop" when words.Length == 2:
                Console.WriteLine($"stop: {server.StopScript(words[1])}");
                break;
            case "quit":
                Console.WriteLine($"StopRuntime: {server.StopRuntime()}");
                return 0;
            default:
                Console.WriteLine("commands: start <resource> <folder> | tick <resource> | event <resource> <name> <source> <text>"
                    + " | call <resource> <ref> <text> | release <resource> <ref> | stop <resource> | quit");
                break;
        }
    }
    catch (FormatException)
    {
        // Reached when uint.Parse gets a non-numeric ref. A ref beyond uint's range throws
        // OverflowException, which is not caught here.
        Console.WriteLine("<ref> is a number");
    }
}
return 0;
