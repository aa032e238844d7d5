/*
 * Checks that the client executable sits beside the launcher, makes sure .NET Framework 4.8 is
 * registered, and then starts the client. If the runtime is missing, it offers the bundled silent
 * installer, or the download page when no installer is present. Main runs these steps in order and
 * returns a distinct code where it stops: 0 launched, 1 client missing, 2 no runtime and no
 * installer, 3 install declined, 4 installer failed to start, 5 runtime still absent, 6 client
 * failed to start. HasNet48 and ReadRelease read the registry, both before and after installing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IxmeRenBootstrapper
{
    static class Program
    {
        /// <summary>
        /// Registry Release values at or above this count as 4.8, so later framework versions also
        /// pass.
        /// </summary>
        const int MinimumNet48Release = 528040;
        const string ClientFileName = "IxmeRen.Client.exe";
        /// <summary>
        /// Resolved against the launcher's own folder, not the current working directory.
        /// </summary>
        const string RuntimeInstallerRelativePath = @"runtime\NDP48-x86-x64-AllOS-ENU.exe";
        const string RuntimeDownloadUrl = "https://go.microsoft.com/fwlink/?linkid=2088631";

        [STAThread]
        static int Main()
        {
            // Paths come from the executable's location, so a shortcut with another working
            // directory still finds the files.
            string appDirectory = Path.GetDirectoryName(Application.ExecutablePath);
            string clientPath = Path.Combine(appDirectory, ClientFileName);
            if (!File.Exists(clientPath))
            {
                MessageBox.Show("启动器文件不完整，缺少 " + ClientFileName + "。请重新解压完整发布包。",
                    "IxmeRen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }

            if (!HasNet48())
            {
                string installerPath = Path.Combine(appDirectory, RuntimeInstallerRelativePath);
                if (!File.Exists(installerPath))
                {
                    DialogResult openDownload = MessageBox.Show(
                        ".NET Framework 4.8 未安装，程序目录中也没有离线安装包。是否打开微软官方下载地址？",
                        "IxmeRen 运行环境", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (openDownload == DialogResult.Yes)
                    {
                        OpenUrl(RuntimeDownloadUrl);
                    }
                    return 2;
                }

                DialogResult confirm = MessageBox.Show(
                    "首次运行需要安装 .NET Framework 4.8，安装程序已包含在当前目录。是否现在安装？",
                    "IxmeRen 运行环境", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (confirm != DialogResult.Yes)
                {
                    return 3;
                }

                try
                {
                    ProcessStartInfo info = new ProcessStartInfo();
                    info.FileName = installerPath;
                    // Passive mode shows progress without prompts, and norestart leaves any needed
                    // reboot to the user, which is why the second check below can still fail.
                    info.Arguments = "/passive /norestart";
                    info.WorkingDirectory = Path.GetDirectoryName(installerPath);
                    info.UseShellExecute = true;
                    // The runas verb requests elevation and needs UseShellExecute. If the user
                    // declines the elevation prompt, Start throws, which returns 4.
                    info.Verb = "runas";
                    using (Process process = Process.Start(info))
                    {
                        // With shell execute, Start can return null when no new process is
                        // started, so waiting is skipped.
                        if (process != null)
                        {
                            process.WaitForExit();
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("无法启动 .NET Framework 安装程序：\n" + ex.Message,
                        "IxmeRen 运行环境", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 4;
                }

                // The registry is read again because the installer's exit code is never inspected.
                if (!HasNet48())
                {
                    MessageBox.Show(".NET Framework 4.8 尚未安装完成，请重启电脑后再次运行 IxmeRen.exe。",
                        "IxmeRen 运行环境", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 5;
                }
            }

            try
            {
                // The client is started without waiting, and the launcher exits at once with 0.
                Process.Start(new ProcessStartInfo
                {
                    FileName = clientPath,
                    WorkingDirectory = appDirectory,
                    UseShellExecute = true
                });
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法启动 IxmeRen：\n" + ex.Message,
                    "IxmeRen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 6;
            }
        }

        static bool HasNet48()
        {
            // Checks the native key and then the Wow6432Node key, so the test works under either
            // bitness; one key meeting the minimum is enough.
            return ReadRelease(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full")) >= MinimumNet48Release
                || ReadRelease(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\NET Framework Setup\NDP\v4\Full")) >= MinimumNet48Release;
        }

        /// <summary>
        /// Returns 0 for a missing key, a missing Release value, or one that does not parse as an
        /// int, so each of these fails the minimum. Disposes the key it receives.
        /// </summary>
        static int ReadRelease(RegistryKey key)
        {
            if (key == null)
            {
                return 0;
            }
            using (key)
            {
                object value = key.GetValue("Release");
                int release;
                return value != null && int.TryParse(Convert.ToString(value), out release) ? release : 0;
            }
        }

        static void OpenUrl(string value)
        {
            try
            {
                // Shell execute opens the URL in the default handler. Failures are ignored, and
                // Main returns 2 either way.
                Process.Start(new ProcessStartInfo { FileName = value, UseShellExecute = true });
            }
            catch
            {
            }
        }
    }
}
