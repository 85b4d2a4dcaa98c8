// Example: runs each job of the Wellania library; README.md gives the commands.
using Wellania;

try
{
    // The first argument picks the job; with no arguments FirstOrDefault gives null, which falls
    // through to the usage text and exit code 1.
    switch (args.FirstOrDefault())
    {
        case "get":
            Console.WriteLine(await Client().GetEventAsync(args[1]));
            break;
        case "link":
            Console.WriteLine(await Client().UpdateEventAsync(args[1], args[2]));
            break;
        case "verify":
            // The body comes from a file as raw bytes, so the check runs over exactly the bytes
            // stored there.
            Console.WriteLine(WellaniaServer.VerifyWebhook(File.ReadAllBytes(args[1]), args[2], args[3], args[4]) ? "valid" : "invalid");
            break;
        case "unseal":
            Console.WriteLine(WellaniaServer.UnsealResult(args[1], args[2]));
            break;
        default:
            Console.Error.WriteLine("usage: get <requestId> | link <requestId> <linkedId> | verify <bodyFile> <signatureHeader> <timestamp> <webhookSecret> | unseal <sealedBase64> <sealingKeyBase64>");
            return 1;
    }
}
catch (WellaniaException e)
{
    Console.Error.WriteLine($"{e.Status} {e.Code}: {e.Message}");
    return 1;
}
catch (ArgumentException e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
return 0;

// An unset secret key becomes an empty string, and any ArgumentException the constructor raises is
// reported by the handler above with exit code 1.
static WellaniaServer Client() => new(
    Environment.GetEnvironmentVariable("WELLANIA_SECRET_KEY") ?? "",
    Environment.GetEnvironmentVariable("WELLANIA_ENDPOINT") ?? WellaniaServer.DefaultEndpoint);
