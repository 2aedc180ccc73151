namespace TorleNix
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net.Http;
    using System.Threading.Tasks;

    using ValbeRo.Launcher.Core;

    /// <summary>
    /// The launcher's start. Its window is not part of this program, so the status lines the window
    /// would show are printed to the console.
    /// </summary>
    internal static class Program
    {
        public static async Task Main()
        {
            // Without launcher.json there is no update URL, and the pass says so.
            var settings = LauncherSettings.Load("launcher.json", string.Empty);
            var installDir = Path.GetFullPath(settings.InstallDir ?? "game");
            using var http = new HttpClient();
            var outcome = await RunSessionAsync(new Launcher(http, settings, installDir), Environment.ProcessPath!, Console.WriteLine);
            Console.WriteLine(StatusText.ForOutcome(outcome));
            if (outcome.Result.Error is not null)
            {
                Console.WriteLine(outcome.Result.Error);
            }

            if (outcome.RestartForSelfUpdate)
            {
                Process.Start(Environment.ProcessPath!);
            }
            else if (outcome.Playable)
            {
                Process.Start(new ProcessStartInfo(outcome.Result.EntryPath!) { WorkingDirectory = installDir });
            }
        }

        /// <summary>
        /// One session: the update pass, each progress headline shown as it comes, then the
        /// self-update the release may call for.
        /// </summary>
        internal static async Task<SessionOutcome> RunSessionAsync(Launcher launcher, string launcherPath, Action<string> show)
        {
            void Report(UpdateProgress progress) => show($"{StatusText.ForProgress(progress)} ({StatusText.Permille(progress)} ‰)");

            var running = typeof(Program).Assembly.GetName().Version!;
            var result = await launcher.UpdateAsync(running, Report);
            if (Launcher.SelfUpdateKindFor(result, running) != SelfUpdateKind.Required)
            {
                return new SessionOutcome(result);
            }

            try
            {
                await launcher.SelfUpdateAsync(result.LauncherUpdate!, launcherPath, Report);
                return new SessionOutcome(result, RestartForSelfUpdate: true);
            }
            catch (Exception ex)
            {
                show(ex.Message);
                return new SessionOutcome(result, LauncherUpdateFailed: true);
            }
        }
    }
}
