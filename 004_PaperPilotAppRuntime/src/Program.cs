using PaperPilot.App.Runtime;

namespace PaperPilot.App;

public static class Program
{
    public static async Task<int> Main()
    {
        var runtime = new PaperPilotRuntime(PaperPilotRuntime.DefaultDatabasePath());
        await runtime.InitializeAsync(CancellationToken.None);
        Console.WriteLine($"PaperPilot is ready; database {runtime.DatabasePath}.");
        return 0;
    }
}
