/*
 * Finds sh executables on Windows and launches them as a shell whose traffic goes through the
 * proxy. ReadApplications keeps every sh found by PExec.WhereExe whose version output matches and
 * names each one Git Bash. Execute writes a small rc file and a start script under
 * .draretix/global. It then starts sh on that script, adding certificate, proxy and
 * caller-supplied environment variables in that order.
 */
using System.Diagnostics;
using Draretix.Desktop.Launcher.Utils;

namespace Draretix.Desktop.Launcher.Providers
{
    public class WindowsBashApplicationProvider : HookableApplicationProvider
    {
        /// <summary>
        /// The rc file marks the shell with DRARETIXSHELL=1 and makes curl skip certificate
        /// revocation checks. Carriage returns are stripped so bash never sees CRLF line endings
        /// from the source file.
        /// </summary>
        private static readonly string BashRcContent =
            @"
export DRARETIXSHELL=1
alias curl='curl --ssl-no-revoke'
clear
".Replace("\r", "");

        /// <summary>
        /// {0} is filled with the rc file path. The script starts a fresh $SHELL that skips profile
        /// files and reads only that rc file.
        /// </summary>
        private static readonly string InitializationScriptContent = @"
$SHELL --noprofile --rcfile ""{0}""
".Replace("\r", "");

        public override async Task<IReadOnlyCollection<HookableApplication>> ReadApplications()
        {
            var result = new List<HookableApplication>();

            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                var pathCandidates = PExec.WhereExe("sh");

                foreach (var pathCandidate in pathCandidates)
                {
                    // Candidates whose version output does not match are dropped.
                    var version = await PExec.GetExecutableVersion(pathCandidate, "version (.*)");

                    if (version != null)
                    {
                        var application = new HookableApplication("Git Bash", pathCandidate, version, "stable", Id); 
                        result.Add(application);
                    }
                }
            }

            return result;
        }

        public override async Task<HookableApplicationExecutionResult>
            Execute(HookableApplication application, HookableApplicationRunOptions options)
        {
            var shellCertificateDeployer       = new ShellCertificateDeployer(options.Certificate);
            var environmentVariableLoader      = new ShellEnvironmentVariableLoader(shellCertificateDeployer);

            var bashStartScript = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                            ".draretix", "global",
                                                            "initialization-script.sh"));

            var bashRcFile = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                            ".draretix", "global", ".bashrc"));

            // Both files sit in the .draretix/global folder under local app data.
            bashRcFile.Directory!.Create();
            // Both files are rewritten on every launch. The rc file comes first because the script
            // embeds its path.
            await File.WriteAllTextAsync(bashRcFile.FullName, BashRcContent);

            await File.WriteAllTextAsync(
                bashStartScript.FullName,
                string.Format(InitializationScriptContent, bashRcFile.FullName));

            // sh runs the start script as a login, interactive shell from the user's home folder.
            var processStartInfo = new ProcessStartInfo(application.Path)
            {
                Arguments = $"\"{bashStartScript}\" --login -i",
                UseShellExecute = false,
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                WindowStyle = ProcessWindowStyle.Maximized,
            };

            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                processStartInfo.LoadUserProfile = false;
            }

            // Custom variables are applied last, after the certificate and proxy ones.
            ShellEnvironmentVariableHelper.Update(processStartInfo, environmentVariableLoader.AddCertificateVariables());
            ShellEnvironmentVariableHelper.Update(processStartInfo, environmentVariableLoader.AddProxyVariables(
                                                      options.Address.ToString(), options.Port));
            ShellEnvironmentVariableHelper.Update(processStartInfo, options.CustomEnvironmentVariables);

            // The result reports success with no message, whatever Process.Start returns.
            Process.Start(processStartInfo);

            return new HookableApplicationExecutionResult(true, null);
        }
    }
}
