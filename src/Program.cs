/*
 * Replaces an executable while it may be running. It reads the target and new file paths from
 * --name=value arguments, ends the processes that run the target file (unless they are shown to
 * belong to another user), and swaps the file in by way of a .bak copy. It then starts the target
 * again with the given launch arguments and removes an optional staging directory. Main runs these
 * steps in strict order, because the file can only be moved once no process holds it. Any
 * exception from a step reaches Main's catch, which writes it to standard error and returns 1;
 * success returns 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;

namespace AnalyseToolUpdaterConsole
{
    internal class Program
    {
        /// <summary>
        /// Argument errors from ParseArgs land in the same catch as the later steps, so a missing
        /// --target also yields exit code 1, with the exception text on standard error.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                ParseArgs(args, out string targetExe, out string newExe, out int pid, out string launchArgs, out string cleanupDir);

                Log("=== Alleto Updater started ===");
                Log("Target: " + targetExe);
                Log("New:    " + newExe);
                if (!string.IsNullOrEmpty(cleanupDir)) Log("Cleanup: " + cleanupDir);

                // 1) Колись усі інстанси того ж .exe (і поточного процесу теж)
                Log("Killing all running instances...");
                int killed = KillAllInstances(targetExe);
                Log($"Killed {killed} process(es).");

                // 2) Заміна файлу
                Log("Replacing executable...");
                ReplaceExecutable(targetExe, newExe);
                Log("Replacement done.");

                // 3) Запуск нової версії
                Log("Launching new version...");
                // With UseShellExecute false the file is started directly as a process. The launch
                // arguments go through as one string, so any quoting inside --launchArgs must
                // already be in command-line form.
                var psi = new ProcessStartInfo
                {
                    FileName = targetExe,
                    Arguments = launchArgs ?? "",
                    UseShellExecute = false,
                };
                // The returned Process is neither kept nor awaited. If the start throws, Main goes
                // to its catch before cleanup, so the staging directory stays on disk.
                Process.Start(psi);
                Log("Launched.");

                // 4) Прибирання staging (після запуску)
                if (!string.IsNullOrWhiteSpace(cleanupDir))
                {
                    Log("Cleaning up staging directory...");
                    TryDeleteDirectory(cleanupDir);
                    Log("Cleanup done.");
                }

                Log("=== Update completed successfully ===");
                return 0;
            }
            catch (Exception ex)
            {
                Error(ex.ToString());
                return 1;
            }
        }

        // ----------------- core steps -----------------

        private static int KillAllInstances(string targetExePath)
        {
            // Нормалізований шлях
            targetExePath = Path.GetFullPath(targetExePath);
            // Null when no user SID is available. IsSameUser then answers true for every process,
            // so every process running the target is killed.
            string meSid = WindowsIdentity.GetCurrent()?.User?.Value;

            // Вбиваємо все, що працює з того ж exe (у т.ч. себе)
            var procs = Process.GetProcesses()
                .Where(p => IsSameExecutable(p, targetExePath))
                .Where(p => IsSameUser(p, meSid))
                .ToArray();

            int killed = 0;
            foreach (var p in procs)
            {
                try
                {
                    // A process can exit between the scan and this check; Kill on an exited or
                    // inaccessible process throws and is logged as a warning, not counted. Kill
                    // only starts the ending, so the exit is awaited before the file is moved.
                    if (!p.HasExited)
                    {
                        Log($"KILL PID {p.Id} ({p.ProcessName})");
                        p.Kill();
                        p.WaitForExit();
                        killed++;
                    }
                }
                catch (Exception ex)
                {
                    Warn($"Failed to kill PID {SafeId(p)}: {ex.Message}");
                }
            }

            return killed;
        }

        /// <summary>
        /// Looks up the owner SID that WMI reports for the process id and compares it with the
        /// caller's SID, ignoring case. It answers true whenever the owner cannot be learned: no
        /// SID given, no WMI row for the id (for example, the process already ended), or a failing
        /// query. Unknown processes therefore stay in the kill list.
        /// </summary>
        private static bool IsSameUser(Process p, string mySid)
        {
            try
            {
                if (string.IsNullOrEmpty(mySid)) return true;

                using (var searcher = new ManagementObjectSearcher(
                    $"SELECT Handle FROM Win32_Process WHERE Handle = '{p.Id}'"))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject mo in results)
                    {
                        // Win32_Process has no OwnerSid property: the owner comes from GetOwnerSid.
                        var sid = mo.InvokeMethod("GetOwnerSid", null, null)?["Sid"] as string;
                        // Only the first row counts. A null owner SID compares unequal to the
                        // non-empty mySid, so such a process is left running.
                        return string.Equals(sid, mySid, StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch
            {
                // якщо не вдалося дізнатися — краще ПРИБИТИ зайвий процес, ніж пропустити
            }
            return true;
        }

        /// <summary>
        /// Tries three sources for the process's file path in turn. MainModule decides directly
        /// when it is readable; otherwise WMI's ExecutablePath is compared. The ProcessName check
        /// is used only if the WMI query itself throws. A query that runs but finds no matching
        /// path returns false without the name check.
        /// </summary>
        private static bool IsSameExecutable(Process p, string targetPath)
        {
            // 1) Спроба взяти шлях через MainModule (не у всіх випадках доступно)
            try
            {
                // Reading MainModule can throw for processes this one may not inspect; the empty
                // catch then passes on to WMI.
                var module = p.MainModule;
                if (module != null && !string.IsNullOrEmpty(module.FileName))
                    return PathEquals(module.FileName, targetPath);
            }
            catch { /* ігноруємо */ }

            // 2) Спроба через WMI (найсильніша обгортка)
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    $"SELECT ProcessId, ExecutablePath FROM Win32_Process WHERE ProcessId = {p.Id}"))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject mo in results)
                    {
                        var exe = mo["ExecutablePath"] as string;
                        if (!string.IsNullOrEmpty(exe) && PathEquals(exe, targetPath))
                            return true;
                    }
                }
            }
            catch
            {
                // 3) Фолбек: збіг за ім’ям процесу
                try
                {
                    // не ідеально, але краще ніж нічого:
                    return string.Equals(Path.GetFileName(targetPath),
                                         p.ProcessName + ".exe",
                                         StringComparison.OrdinalIgnoreCase);
                }
                catch { }
            }

            return false;
        }

        /// <summary>
        /// Both paths are made full and trailing separators are dropped before a case-insensitive
        /// compare, so C:\App\Tool.exe equals c:\app\.\TOOL.EXE. If GetFullPath throws, the strings
        /// are compared as they stand at that point.
        /// </summary>
        private static bool PathEquals(string a, string b)
        {
            try
            {
                a = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar);
                b = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar);
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static int SafeId(Process p)
        {
            // Reading Id can throw when the Process object no longer refers to a process; -1 is
            // then logged in the warning.
            try { return p.Id; } catch { return -1; }
        }

        /// <summary>
        /// Order matters: the old file is moved to .bak first so the target name is free. If the
        /// new file cannot be placed, the .bak is moved back to the target name and the exception
        /// reaches Main.
        /// </summary>
        private static void ReplaceExecutable(string targetExe, string newExe)
        {
            // Checked again at swap time, not only during argument parsing, so a new file removed
            // in between is reported before the old one is moved.
            if (!File.Exists(newExe))
                throw new FileNotFoundException("New exe is missing.", newExe);

            // Переконаємось, що каталог ок і доступний на запис
            EnsureWritable(Path.GetDirectoryName(targetExe) ?? ".");

            string bak = targetExe + ".bak";
            // A .bak left from an earlier run is deleted first, because File.Move refuses an
            // existing destination. If that delete fails, it is only warned about and the Move
            // below throws.
            TryDeleteFile(bak);

            // старий -> .bak
            if (File.Exists(targetExe))
                File.Move(targetExe, bak);

            // новий -> target
            try { TryMoveOrCopy(newExe, targetExe); }
            catch
            {
                // A partial copy at the target name is removed first, since File.Move cannot
                // overwrite it.
                if (File.Exists(bak)) { TryDeleteFile(targetExe); File.Move(bak, targetExe); }
                throw;
            }

            // Прибираємо .bak
            TryDeleteFile(bak);
        }

        /// <summary>
        /// Moves the file when both paths share a root, because a same-volume move only renames it.
        /// Across roots, or if the move throws, the file is copied with overwrite and the source is
        /// deleted afterwards. For example, D:\staging\new.exe to C:\App\Tool.exe has roots D:\ and
        /// C:\, so it is copied. A failing copy throws to the caller, while a failing delete of the
        /// source only gives a warning.
        /// </summary>
        private static void TryMoveOrCopy(string src, string dst)
        {
            try
            {
                if (string.Equals(Path.GetPathRoot(src),
                                  Path.GetPathRoot(dst), StringComparison.OrdinalIgnoreCase))
                {
                    File.Move(src, dst); // швидко, якщо на одному диску
                    return;
                }
            }
            catch { /* якщо не вийшло — підемо в Copy */ }

            File.Copy(src, dst, overwrite: true);
            TryDeleteFile(src);
        }

        /// <summary>
        /// A missing path does nothing, and a delete error becomes a warning, so the caller carries
        /// on either way.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            if (!File.Exists(path)) return;
            try { File.Delete(path); } catch (Exception ex) { Warn($"Failed to delete file '{path}': {ex.Message}"); }
        }

        /// <summary>
        /// Same rules as TryDeleteFile, applied to a whole tree removed recursively.
        /// </summary>
        private static void TryDeleteDirectory(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return;
            if (!Directory.Exists(dir)) return;
            try { Directory.Delete(dir, recursive: true); } catch (Exception ex) { Warn($"Failed to delete dir '{dir}': {ex.Message}"); }
        }

        /// <summary>
        /// Creates the directory if needed, then proves write access by writing and deleting a
        /// probe file. A failure of that write or delete becomes UnauthorizedAccessException with
        /// the cause attached, raised before the old file is touched.
        /// </summary>
        private static void EnsureWritable(string dir)
        {
            Directory.CreateDirectory(dir);
            string testFile = Path.Combine(dir, ".$update_write_check.tmp");
            try
            {
                File.WriteAllText(testFile, "ok");
                File.Delete(testFile);
            }
            catch (Exception ex)
            {
                throw new UnauthorizedAccessException($"No write permission to: {dir}", ex);
            }
        }

        // ----------------- CLI & logging -----------------

        private static void ParseArgs(string[] args,
            out string targetExe, out string newExe, out int pid, out string launchArgs, out string cleanupDir)
        {
            // Every output starts empty, so an option that never appears is caught by the checks
            // below.
            targetExe = "";
            newExe = "";
            pid = 0;
            launchArgs = "";
            cleanupDir = "";

            // Each argument is one --name=value token. Prefixes match case-insensitively, unknown
            // tokens are ignored, a repeated option keeps its last value, and surrounding quotes
            // are trimmed. For pid, the text after the last '=' is parsed, so --pid=42 gives 42,
            // while a non-number leaves 0.
            foreach (var a in args)
            {
                if (a.StartsWith("--target=", StringComparison.OrdinalIgnoreCase))
                    targetExe = a.Substring("--target=".Length).Trim('"');
                else if (a.StartsWith("--new=", StringComparison.OrdinalIgnoreCase))
                    newExe = a.Substring("--new=".Length).Trim('"');
                else if (a.StartsWith("--processId=", StringComparison.OrdinalIgnoreCase)
                         || a.StartsWith("--pid=", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(a.Split('=').Last(), out pid);
                else if (a.StartsWith("--launchArgs=", StringComparison.OrdinalIgnoreCase))
                    launchArgs = a.Substring("--launchArgs=".Length).Trim('"');
                else if (a.StartsWith("--cleanup=", StringComparison.OrdinalIgnoreCase))
                    cleanupDir = a.Substring("--cleanup=".Length).Trim('"');
            }

            if (string.IsNullOrWhiteSpace(targetExe))
                throw new ArgumentException("Missing --target");
            if (string.IsNullOrWhiteSpace(newExe))
                throw new ArgumentException("Missing --new");

            // Relative paths are resolved against the current directory, so the later comparisons
            // and the launch use full paths.
            targetExe = Path.GetFullPath(targetExe);
            newExe = Path.GetFullPath(newExe);
            if (!File.Exists(newExe))
                throw new FileNotFoundException("New exe not found.", newExe);
        }

        /// <summary>
        /// Flushes after each line so a step's message is written out before that step runs, even
        /// if the process then ends abruptly.
        /// </summary>
        private static void Log(string msg)
        {
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {msg}");
            Console.Out.Flush();
        }

        /// <summary>
        /// Saves and restores the console color so only this line is yellow. Warnings go to
        /// standard output, while Error writes to standard error.
        /// </summary>
        private static void Warn(string msg)
        {
            var old = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] [WARN] {msg}");
            Console.ForegroundColor = old;
            Console.Out.Flush();
        }

        private static void Error(string msg)
        {
            var old = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Red;
            Console.Error.WriteLine($"[{DateTime.Now:HH:mm:ss}] [ERROR] {msg}");
            Console.ForegroundColor = old;
            Console.Error.Flush();
        }
    }
}
