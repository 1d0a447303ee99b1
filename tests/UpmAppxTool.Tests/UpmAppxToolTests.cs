using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// One class, so that the tests, which share one key and one log, run one at a time
public class UpmAppxToolTests : IDisposable
{
    private const string REG_UWP_APPS = @"Software\Obrotro\UserProfileManager\RegUwpApps";
    private const string MSTEAMS_STORE_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx\AppxAllUserStore\Applications\MSTeams_Test";

    private readonly string logPath = Path.Combine(Path.GetTempPath(), "UpmAppxTool.log");
    private readonly string manifestDir = Path.Combine(Path.GetTempPath(), "UpmAppxToolTests");

    public UpmAppxToolTests()
    {
        // Passing false lets the delete pass quietly when the key is absent, as on a first run.
        Registry.CurrentUser.DeleteSubKeyTree(REG_UWP_APPS, false);
        Directory.CreateDirectory(manifestDir);
        File.Delete(logPath);
    }

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(REG_UWP_APPS, false);
        Registry.LocalMachine.DeleteSubKeyTree(MSTEAMS_STORE_KEY, false);
        Directory.Delete(manifestDir, true);
        File.Delete(logPath);
    }

    private string Manifest(string name, string root)
    {
        string path = Path.Combine(manifestDir, name);
        File.WriteAllText(path, $"<{root} xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\" />");
        return path;
    }

    private string[] Run(params string[] manifestPaths)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REG_UWP_APPS))
        {
            for (int i = 0; i < manifestPaths.Length; i++)
            {
                // Value names are the indexes 0, 1, 2 and so on; with no paths the key is created
                // empty.
                key.SetValue(i.ToString(), manifestPaths[i]);
            }
        }
        Assert.Equal(0, UpmAppxTool.Main(new string[0]));
        return File.ReadAllLines(logPath);
    }

    private static int Count(string[] log, string message)
    {
        // The leading colon matches the message where it follows the colon-ended prefix that the
        // third test's pattern shows.
        return log.Count(line => line.Contains(":" + message));
    }

    [Fact]
    public void RegistersEachListedManifestAndLogsItsOutcome()
    {
        string missing = Path.Combine(manifestDir, "missing.xml");
        // The empty value must not be counted, so two manifests are found: the good one succeeds
        // and the missing one fails with FileNotFoundException's message.
        string[] log = Run(Manifest("good.xml", "Package"), missing, "");

        Assert.Equal(1, Count(log, "Found 2 appx"));
        Assert.Equal(1, Count(log, "Installation succeeded!"));
        Assert.Equal(1, Count(log, "Installation Error: "));
        Assert.Equal(1, Count(log, "Detailed Error Text: Could not find file"));
    }

    [Fact]
    public void RecoversOnlyAFailedMSTeamsPathFromAppxAllUserStore()
    {
        string updated = Manifest("updated.xml", "Package");
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(MSTEAMS_STORE_KEY))
        {
            key.SetValue("Path", updated);
        }
        // Both manifests fail; only the MSTeams one is retried with the store's Path, giving three
        // register lines and one success.
        string[] log = Run(Manifest("MSTeams.xml", "Properties"), Manifest("Other.xml", "Properties"));

        Assert.Equal(1, Count(log, "RegisterPackageByUri " + updated));
        Assert.Equal(3, Count(log, "RegisterPackageByUri "));
        Assert.Equal(1, Count(log, "Installation succeeded!"));
    }

    [Fact]
    public void StartsALogOver10MBAfreshAndAppendsToASmallerOne()
    {
        using (FileStream log = File.Create(logPath))
        {
            // One byte past 10 MB, so the log must restart with Start as its first line.
            log.SetLength(10 * 1024 * 1024 + 1);
        }
        Assert.Matches(new Regex("^[0-9-]+ [0-9:.]+:UpmAppxTool:[0-9]+:Start...$"), Run()[0]);

        File.WriteAllText(logPath, "earlier run\r\n");
        string[] appended = Run();
        Assert.Equal("earlier run", appended[0]);
        Assert.EndsWith(":End", appended.Last());
    }
}
