/*
 * Checks that a service started from a build folder below a directory holding the solution file
 * reads the .env beside that solution file when DICTATION_ENV_FILE is unset. The limit of 77
 * minutes written there must appear in the status route.
 */
using Diktiergeraet.Contracts;

namespace Diktiergeraet.Tests.Service;

public sealed class DotEnvTests
{
    [Fact]
    public async Task ServiceRunFromItsBuildFolderReadsTheEnvBesideTheSolutionFile()
    {
        // Laid out like this repository: the solution file at the root, the service four levels down.
        var root = Directory.CreateTempSubdirectory("dikt-repo-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(root, "Diktiergeraet.slnx"), "<Solution />");
            File.WriteAllText(Path.Combine(root, ".env"), "DICTATION_MAX_DAILY_AUDIO_MINUTES=77\n");
            var output = Path.Combine(root, "Diktiergeraet.Service", "bin", "Debug", "net10.0");
            foreach (var file in Directory.EnumerateFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
            {
                // Each file of the test output, the service dll included, keeps its relative
                // layout so the copy can run from the new folder.
                var target = Path.Combine(output, Path.GetRelativePath(AppContext.BaseDirectory, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target);
            }

            // Null removes DICTATION_ENV_FILE, which RunningService otherwise points at an absent
            // file; the dll path is rooted, so Path.Combine in Launch uses it as given.
            using var service = RunningService.Start(new() { ["DICTATION_ENV_FILE"] = null },
                                                     Path.Combine(output, "Diktiergeraet.Service.dll"));
            var status = ContractJson.TryDeserialize<ServiceStatusResponse>(await service.Http.GetStringAsync("/api/v1/status"))!;
            Assert.Equal(77, status.AudioMinutesDailyLimit);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
