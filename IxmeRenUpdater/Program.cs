/*
 * A command-line updater that copies an update folder over an installed launcher and then starts
 * the new launcher. Arguments arrive as --name value pairs. The source, target and restart paths
 * are made absolute and checked before anything is written. If the copy is refused for lack of
 * access, the updater relaunches itself through runas with the same arguments and exits. The
 * elevated copy then repeats the whole flow. Any exception ends in an error message box and exit
 * code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace IxmeRenUpdater
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms UI such as the message box expects a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                var options = Parse(args);
                string source = Full(Required(options, "source"));
                string target = Full(Required(options, "target"));
                string restart = Full(Required(options, "restart"));
                string cleanup = options.ContainsKey("cleanup") ? Full(options["cleanup"]) : string.Empty;
                // A missing or unparsable wait-pid leaves pid at 0, which WaitForProcess treats as
                // nothing to wait for.
                int.TryParse(options.ContainsKey("wait-pid") ? options["wait-pid"] : "0", out int pid);

                ValidateTargets(source, target, restart);
                // Waiting comes before copying so the old launcher has released its files before
                // they are overwritten.
                WaitForProcess(pid);
                try { CopyOverlay(source, target); }
                catch (UnauthorizedAccessException)
                {
                    // Any value for --elevated counts, so an elevated run that is still denied
                    // rethrows instead of relaunching again.
                    if (!options.ContainsKey("elevated") && !IsAdministrator())
                    {
                        RelaunchElevated(args);
                        return 0;
                    }
                    throw;
                }

                // Cleanup and restart run only after every file copied successfully.
                TryCleanup(cleanup);
                Process.Start(new ProcessStartInfo { FileName = restart, WorkingDirectory = target, UseShellExecute = true });
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "启动器更新失败：\n" + ex.Message + "\n\n旧版本文件仍保留，可重新打开后再试。",
                    "电网大亨启动器更新",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Matched case-insensitively against the first segment of a relative path only.
        /// </summary>
        private static readonly string[] ProtectedTopDirectories = { "Game", "Downloads", "UserData" };

        /// <summary>
        /// Directories are created first, including empty ones, then files are copied with
        /// overwrite. Files already in the target but absent from the source are left in place.
        /// </summary>
        private static void CopyOverlay(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            {
                string rel = Relative(source, directory);
                if (!IsProtected(rel)) Directory.CreateDirectory(Path.Combine(target, rel));
            }
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string rel = Relative(source, file);
                if (IsProtected(rel)) continue;
                string destination = Path.Combine(target, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                IOException last = null;
                // Only IOException, such as a locked file, is retried: up to 8 attempts with a 400
                // ms pause after each failure. UnauthorizedAccessException is not an IOException,
                // so it reaches Main's elevation handler at once.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    try { File.Copy(file, destination, true); last = null; break; }
                    catch (IOException ex) { last = ex; System.Threading.Thread.Sleep(400); }
                }
                if (last != null) throw last;
            }
        }

        private static bool IsProtected(string relative)
        {
            // For example, "Downloads\a.zip" yields "Downloads" and is skipped. A root-level file
            // named "game" would also match.
            string top = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
            return Array.Exists(ProtectedTopDirectories, p => string.Equals(p, top, StringComparison.OrdinalIgnoreCase));
        }

        private static void WaitForProcess(int pid)
        {
            if (pid <= 0) return;
            // The wait is capped at 120000 ms, two minutes. GetProcessById throws
            // ArgumentException when no such process runs, so an already exited process counts as
            // done.
            try { if (!Process.GetProcessById(pid).WaitForExit(120000)) throw new TimeoutException("等待旧启动器退出超时"); }
            catch (ArgumentException) { }
        }

        private static void RelaunchElevated(string[] args)
        {
            // Quote wraps each argument and escapes embedded quotes, so Parse in the new process
            // sees the same values. "true" is appended because Parse ignores a flag with no
            // following value.
            string arguments = string.Join(" ", Array.ConvertAll(args, Quote)) + " --elevated true";
            Process.Start(new ProcessStartInfo
            {
                FileName = Application.ExecutablePath,
                Arguments = arguments,
                Verb = "runas",
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(Application.ExecutablePath)
            });
        }

        private static void TryCleanup(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return;
            // Deletion is limited to paths under
            // LocalApplicationData\GARROLIA\GridTycoonLegacyLauncher\Updates.
            string updates = Full(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GARROLIA", "GridTycoonLegacyLauncher", "Updates"));
            string fullPath = Full(path).TrimEnd(Path.DirectorySeparatorChar);
            // Appending the separator to both sides keeps a sibling such as "Updates2" from
            // passing the prefix test.
            if (!(fullPath + Path.DirectorySeparatorChar).StartsWith(updates + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return;
            // Failures are swallowed because the update itself has already succeeded.
            try { Directory.Delete(path, true); } catch { }
        }

        private static void ValidateTargets(string source, string target, string restart)
        {
            if (!Directory.Exists(source)) throw new DirectoryNotFoundException("更新源目录不存在");
            if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("更新源目录与安装目录不能相同");
            // Full turns "C:\" into "C:", which equals the trimmed root, so a drive root is
            // refused.
            if (string.Equals(Path.GetPathRoot(target).TrimEnd(Path.DirectorySeparatorChar), target.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("拒绝写入磁盘根目录");
            string expectedRestart = Path.Combine(target, "IxmeRen.exe");
            // Restart must be exactly target\IxmeRen.exe, so the helper can only relaunch the
            // file it just installed.
            if (!string.Equals(restart, expectedRestart, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("启动器目标路径不正确");
            // Checking the source for IxmeRen.exe ensures the later restart has a file to launch.
            if (!File.Exists(Path.Combine(source, "IxmeRen.exe"))) throw new FileNotFoundException("更新源缺少 IxmeRen.exe 启动入口");
        }

        private static Dictionary<string, string> Parse(string[] args)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                // Keys lose the leading "--", and a repeated key keeps its last value. Tokens
                // without "--" and a trailing flag with no value are ignored.
                if (args[i].StartsWith("--", StringComparison.Ordinal) && i + 1 < args.Length)
                    values[args[i].Substring(2)] = args[++i];
            }
            return values;
        }

        private static string Required(Dictionary<string, string> values, string name)
        {
            // A whitespace-only value is treated as missing.
            if (!values.TryGetValue(name, out string value) || string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("缺少参数 --" + name);
            return value;
        }

        private static string Relative(string root, string path)
        {
            return path.Substring(root.TrimEnd(Path.DirectorySeparatorChar).Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static string Full(string value) { return Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar); }
        // A run of backslashes before an embedded or the closing quote is doubled, so a path
        // that ends with a backslash does not escape the quote that closes it.
        private static string Quote(string value) { return "\"" + Regex.Replace(Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\"""), @"(\\+)\z", "$1$1") + "\""; }

        private static bool IsAdministrator()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                // Under UAC a non-elevated token reports false even for an administrator account.
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
