using System.Text.Json;
using GalsaVan.App;
using GalsaVan.Stubs.Phpvms;

namespace GalsaVan.Tests;

public class DispatchJobTests
{
    [Fact]
    public async Task Probe()
    {
        var srv = new PhpvmsStub().Start(0);
        var home = Path.Combine(Path.GetTempPath(), "gv-app-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Environment.SetEnvironmentVariable("GALSAVAN_SITE_URL", srv.BaseUrl);
        Velopack.VelopackApp.Build().Run();
        await Run(home);
    }

    static async Task Run(string home)
    {
        string? last = null;
        var app = new AppController(s => last = s, (_, _) => { }, () => { });
        Console.WriteLine(AppPaths.Data + " " + AppController.SiteUrl);
        await app.HandleAsync("{\"cmd\":\"ready\"}");
        Console.WriteLine(last);
        await app.HandleAsync("{\"cmd\":\"signin\",\"login\":\"anna@airline.example\",\"password\":\"galsavan1\"}");
        Console.WriteLine(last);
        await app.DisposeAsync();
    }
}
