// Stands in for the airline's phpVMS site: runs the stand-in server on loopback until the process is killed.
namespace GalsaVan.Stubs.Phpvms;

public static class Program
{
    /// <summary>Port: the first argument, else the port of GALSAVAN_SITE_URL, else 8090.</summary>
    public static void Main(string[] args)
    {
        var site = Environment.GetEnvironmentVariable("GALSAVAN_SITE_URL");
        var port = args.Length > 0 ? int.Parse(args[0])
            : Uri.TryCreate(site, UriKind.Absolute, out var u) ? u.Port : 8090;
        var stub = new PhpvmsStub { Log = Console.WriteLine }.Start(port);
        Console.WriteLine("phpVMS stand-in listening on " + stub.BaseUrl);
        Thread.Sleep(Timeout.Infinite);
    }
}
