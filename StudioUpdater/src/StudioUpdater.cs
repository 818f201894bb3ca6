/*
 * Applies an update plan read from a JSON file. It waits until no other process runs from the
 * installation root, checks every staged file's SHA-256 against the plan, and moves each replaced
 * installed file to a backup folder before moving the staged file into place. It then moves listed
 * files to the backup and installs a copy of the new manifest. Every move is recorded, so any
 * exception undoes them in reverse order. Afterwards it may update the uninstall registry entry,
 * writes an optional result file, and starts the "restart" program whether or not the update
 * succeeded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

/// <summary>Replaces Studio's files according to an update plan, rolling back on failure, and then starts the program named in the plan.</summary>
static class StudioUpdater
{
    /// <summary>
    /// Dropping the trailing backslash lets callers append "\\" uniformly, e.g. "C:\App\" becomes
    /// "C:\App", so the prefix checks against root + "\\" work.
    /// </summary>
    private static string Full(string p) { return Path.GetFullPath(p).TrimEnd('\\'); }
    private static string LongPath(string p) { return p.StartsWith("\\\\?\\") ? p : "\\\\?\\" + p; }
    /// <summary>
    /// Resolves a plan-supplied relative path under root, e.g. root "C:\App" and "bin/a.dll" give
    /// "C:\App\bin\a.dll".
    /// </summary>
    private static string Inside(string root, string relative)
    {
        if (string.IsNullOrEmpty(relative) || Array.IndexOf(relative.Split('/', '\\'), "..") >= 0 ||
            relative.Contains(":") || relative.StartsWith("/") || relative.StartsWith("\\"))
            throw new InvalidOperationException("Unzulässiger Pfad im Updateplan: " + relative);
        string p = Full(Path.Combine(root, relative.Replace('/', '\\')));
        // This second check runs on the resolved path. A relative path of "." resolves to root
        // itself, which lacks the trailing separator and is rejected.
        if (!p.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Pfad außerhalb der Installation: " + relative);
        return p;
    }
    /// <summary>
    /// Returns lowercase hex. Main compares it with an exact string match, so plan hashes must also
    /// be lowercase.
    /// </summary>
    private static string Sha256(string file)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream s = File.OpenRead(LongPath(file)))
        {
            StringBuilder b = new StringBuilder();
            foreach (byte x in sha.ComputeHash(s)) b.Append(x.ToString("x2"));
            return b.ToString();
        }
    }
    private static void Move(string from, string to)
    {
        Directory.CreateDirectory(LongPath(Path.GetDirectoryName(to)));
        // Attempts 0 through 40 allow 41 tries 250 ms apart, about 10 seconds, for files still
        // locked. Other exception types propagate at once. If the target already exists, File.Move
        // throws an IOException, which is retried and finally rethrown.
        for (int attempt = 0; ; attempt++)
        {
            try { File.Move(LongPath(from), LongPath(to)); return; }
            catch (IOException)
            {
                if (attempt >= 40) throw;
                Thread.Sleep(250);
            }
            catch (UnauthorizedAccessException)
            {
                if (attempt >= 40) throw;
                Thread.Sleep(250);
            }
        }
    }
    private static void WaitForInstallation(string root, int waitPid)
    {
        // Waits up to 120 s for the given process. An ArgumentException means it has already
        // exited.
        if (waitPid > 0)
            try { Process.GetProcessById(waitPid).WaitForExit(120000); }
            catch (ArgumentException) { }
        int me = Process.GetCurrentProcess().Id;
        // Polls up to 120 times at 500 ms, about a minute. If processes are still running from
        // root after that, it returns anyway without error.
        for (int i=0;i<120;i++)
        {
            bool busy = false;
            Process[] processes = Process.GetProcesses();
            foreach (Process p in processes)
            {
                if (p.Id==me) continue;
                // Processes whose main module cannot be read are skipped, so they never count as
                // busy.
                try { string file=p.MainModule.FileName; if (file!=null && file.StartsWith(root+"\\",StringComparison.OrdinalIgnoreCase)) { busy=true; break; } } catch {}
            }
            foreach (Process p in processes) p.Dispose();
            if (!busy) return;
            Thread.Sleep(500);
        }
    }
    private static void SetDisplayVersion(string root, string version)
    {
        // Only uninstall entries whose InstallLocation normalizes to the same path as root get the
        // new DisplayVersion.
        using (RegistryKey keys = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true))
        {
            if (keys == null) return;
            foreach (string name in keys.GetSubKeyNames())
            {
                using (RegistryKey key = keys.OpenSubKey(name, true))
                {
                    string location = key == null ? null : key.GetValue("InstallLocation") as string;
                    if (location != null && string.Equals(Full(location), root, StringComparison.OrdinalIgnoreCase))
                        key.SetValue("DisplayVersion", version);
                }
            }
        }
    }
    static int Main(string[] args)
    {
        // Both switches must be set before any System.IO call so that the \\?\ paths built by LongPath
        // are accepted and not truncated at MAX_PATH.
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        if (args.Length!=2 || args[0]!="apply")
        {
            Console.Error.WriteLine("usage: StudioUpdater.exe apply <plan.json>");
            return 1;
        }
        JavaScriptSerializer js = new JavaScriptSerializer();
        // 67108864 is 64 × 1024 × 1024, a 64 MiB limit on the plan's JSON length.
        js.MaxJsonLength = 67108864;
        Dictionary<string,object> plan =
            (Dictionary<string,object>)js.DeserializeObject(File.ReadAllText(args[1],Encoding.UTF8));
        // "result", "version" and "restart" are optional. A missing root, staging, backup,
        // replace, remove or manifest key throws inside the try block, before anything is moved.
        string result = plan.ContainsKey("result") ? (string)plan["result"] : null;
        string version = plan.ContainsKey("version") ? (string)plan["version"] : "";
        string launch  = plan.ContainsKey("restart") ? (string)plan["restart"] : null;
        // Each pair holds a file's original location (Key) and its current location (Value). A
        // null Key marks a newly created file that rollback deletes.
        List<KeyValuePair<string,string>> moved = new List<KeyValuePair<string,string>>();
        bool ready = false;
        string detail = "";
        try
        {
            string root = Full((string)plan["root"]);
            string staging = Full((string)plan["staging"]);
            string backup = Full((string)plan["backup"]);
            WaitForInstallation(root,plan.ContainsKey("waitPid") ? Convert.ToInt32(plan["waitPid"]) : 0);
            // Verify every staged file before the first installed file is touched.
            List<string[]> replacements = new List<string[]>();
            foreach (Dictionary<string,object> entry in (IEnumerable)plan["replace"])
            {
                string rel = (string)entry["path"];
                string from = Inside(staging,rel), to = Inside(root,rel);
                if (!File.Exists(LongPath(from)) || Sha256(from)!=(string)entry["sha256"])
                    throw new InvalidOperationException("Neue Datei fehlt oder ist beschädigt: " + rel);
                replacements.Add(new string[] {from,to,Inside(backup,rel)});
            }
            foreach (string[] r in replacements)
            {
                // An existing installed file goes to the backup first, because Move cannot
                // overwrite the target.
                if (File.Exists(LongPath(r[1]))) { Move(r[1],r[2]); moved.Add(new KeyValuePair<string,string>(r[1],r[2])); }
                Move(r[0],r[1]); moved.Add(new KeyValuePair<string,string>(r[0],r[1]));
            }
            foreach (object o in (IEnumerable)plan["remove"])
            {
                string target = Inside(root,(string)o);
                if (File.Exists(LongPath(target)))
                {
                    string old = Inside(backup,(string)o);
                    Move(target,old); moved.Add(new KeyValuePair<string,string>(target,old));
                }
            }
            Dictionary<string,object> manifest = (Dictionary<string,object>)plan["manifest"];
            string finalManifest = Inside(root,(string)manifest["to"]);
            if (File.Exists(LongPath(finalManifest)))
            {
                string old = Inside(backup,(string)manifest["to"]);
                Move(finalManifest,old); moved.Add(new KeyValuePair<string,string>(finalManifest,old));
            }
            // The manifest is copied, not moved, so its source stays in place. The null-key entry
            // makes rollback delete the copy.
            File.Copy(LongPath(Full((string)manifest["from"])),LongPath(finalManifest));
            moved.Add(new KeyValuePair<string,string>(null,finalManifest));
            // Registry failures are ignored and do not affect success.
            if (plan.ContainsKey("registry") && (bool)plan["registry"])
                try { SetDisplayVersion(root,version); } catch { }
            ready = true; detail="Update auf " + version + " installiert.";
            // The backup folder is deleted only after success. A failed delete leaves it in place
            // without error.
            try { Directory.Delete(LongPath(backup),true); } catch { }
        }
        catch (Exception e)
        {
            detail = e.Message;
            // Undoing moves in reverse order restores each backed-up file after the new file
            // occupying its place has moved back. Each step is tried independently, and failures
            // are appended to the message.
            for (int i = moved.Count - 1; i >= 0; i--)
                try
                {
                    if (moved[i].Key == null) File.Delete(LongPath(moved[i].Value));
                    else Move(moved[i].Value, moved[i].Key);
                }
                catch (Exception rollback) { detail += " | Rücknahme unvollständig: " + rollback.Message; }
        }
        // The result file records success, version, message and UTC time in round-trip format.
        // Write errors are ignored.
        if (result != null)
            try { File.WriteAllText(result,js.Serialize(new Dictionary<string,object>{{"ok",ready},{"version",version},{"message",detail},{"time",DateTime.UtcNow.ToString("o")}}),new UTF8Encoding(false)); }
            catch { }
        // The program is started even after a failed update, with its own directory as the working
        // directory.
        if (!string.IsNullOrEmpty(launch) && File.Exists(launch))
            try { ProcessStartInfo info = new ProcessStartInfo(launch); info.UseShellExecute=false; info.WorkingDirectory=Path.GetDirectoryName(launch); Process.Start(info); }
            catch { }
        // Exit code 0 means the update was installed. 1 means a usage error or a rollback.
        return ready ? 0 : 1;
    }
}
