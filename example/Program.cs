// Does what the Android host does to start MelsaTix: the app is pointed at the dispatch server (argument), then
// launched as the launcher icon would (MainApplication.OnCreate, SplashScreen, MainActivity, LoadApplication).
// The headless platform prints each page that comes on top; the program ends once the login page is shown.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Android;
using DraviLin.DataStore;
using MelsaTix.ViewPages;
using Xamarin.Forms.Internals;

static class Program
{
    static async Task<int> Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <server address, e.g. https://localhost:5443>");
            return 2;
        }

        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "melsaTix.db3");
        var db = new MelsaTixDatabase(file);
        db.ServerConfigData.PrimaryUrl = args[0];
        await db.Database.UpdateAsync(db.ServerConfigData);
        Console.WriteLine("Server address set to " + args[0] + " in " + file);

        AndroidHost.Launch(typeof(MelsaTix.Droid.MainActivity).Assembly);
        if (!await Until(() => HeadlessPlatform.TopPage is LoginPage, 30))
        {
            Console.Error.WriteLine("the login page did not come on top");
            return 1;
        }
        Console.WriteLine("Started: " + AndroidHost.TopActivity?.GetType().Name + " shows the login page.");
        return 0;
    }

    static async Task<bool> Until(Func<bool> condition, int seconds)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds)
            {
                return false;
            }
            await Task.Delay(50);
        }
        return true;
    }
}
