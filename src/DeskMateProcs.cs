/*
 * Runs as a long-lived, read-only process monitor. Main reads stdin lines, and for each line that
 * trims to "list" it calls List and writes the resulting JSON object as one flushed stdout line.
 * List first takes a snapshot of titled top-level windows from Windows. It then walks every
 * process, opening a limited query handle to read the image path, CPU time and private memory, and
 * adds the owning window's title and a cached file description from Describe. Esc turns every
 * string into a JSON literal. The only state kept between commands is the description cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

// dm-procs — DeskMate's process-monitor helper.
// Persistent: every "list" line on stdin is one refresh command;
// every reply is one JSON line on stdout. Read access only.

static class DeskMateProcs
{
    /// <summary>
    /// Limited-information access is all that List needs for the image name, times and memory
    /// counters it queries.
    /// </summary>
    const uint QUERY_LIMITED = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll")]
    static extern bool GetProcessTimes(IntPtr h, out long create, out long exit, out long kernel, out long user);
    [DllImport("kernel32.dll")]
    static extern bool ProcessIdToSessionId(int pid, out int session);
    [DllImport("psapi.dll")]
    static extern bool GetProcessMemoryInfo(IntPtr h, out MEM counters, int size);

    // struct PROCESS_MEMORY_COUNTERS_EX (psapi).
    [StructLayout(LayoutKind.Sequential)]
    struct MEM
    {
        public int cb;
        public int PageFaultCount;
        /// <summary>
        /// IntPtr fields follow pointer width, so the layout matches the native size-typed counters
        /// in both 32-bit and 64-bit processes.
        /// </summary>
        public IntPtr PeakWorkingSetSize;
        public IntPtr WorkingSetSize;
        public IntPtr QuotaPeakPagedPoolUsage;
        public IntPtr QuotaPagedPoolUsage;
        public IntPtr QuotaPeakNonPagedPoolUsage;
        public IntPtr QuotaNonPagedPoolUsage;
        public IntPtr PagefileUsage;
        public IntPtr PeakPagefileUsage;
        public IntPtr PrivateUsage;
    }

    delegate bool EnumProc(IntPtr w, IntPtr p);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr p);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr w);
    [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr w, uint cmd);
    [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr w, int index);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowText(IntPtr w, StringBuilder s, int max);
    [DllImport("user32.dll")] static extern int GetWindowThreadProcessId(IntPtr w, out int pid);
    [DllImport("dwmapi.dll")]
    static extern int DwmGetWindowAttribute(IntPtr w, int attr, out int val, int size);

    // Top-level, visible, uncloaked, titled windows: owner pid ->
    // first title found.
    static Dictionary<int, string> Windows()
    {
        // Keyed by owner pid, so a process with several qualifying windows keeps only the title of
        // the first one enumerated.
        Dictionary<int, string> map = new Dictionary<int, string>();
        EnumWindows((IntPtr w, IntPtr p) =>
        {
            // Every skip path returns true, so a rejected window never stops EnumWindows. Hidden
            // windows and owned windows (a non-zero owner) are left out.
            if (!IsWindowVisible(w) || GetWindow(w, 4) != IntPtr.Zero) return true;    // GW_OWNER
            int ex = GetWindowLong(w, -20);                                              // GWL_EXSTYLE
            const int TOOLWINDOW = 0x80;
            if ((ex & TOOLWINDOW) != 0) return true;
            int cloaked;
            // The cloaked value is only used when the call returns 0 (success). If the call fails,
            // the window is kept.
            if (DwmGetWindowAttribute(w, 14, out cloaked, 4) == 0 && cloaked != 0) return true; // DWMWA_CLOAKED
            StringBuilder sb = new StringBuilder(256);
            // The 256-character buffer truncates longer titles.
            GetWindowText(w, sb, 256);
            if (sb.Length == 0) return true;
            int pid;
            GetWindowThreadProcessId(w, out pid);
            if (!map.ContainsKey(pid)) map[pid] = sb.ToString();
            return true;
        }, IntPtr.Zero);
        return map;
    }

    static string Esc(string s)
    {
        // A null string becomes a bare JSON null, so a missing path, description or title is
        // written as null rather than as a quoted string.
        if (s == null) return "null";
        StringBuilder sb = new StringBuilder("\"");
        foreach (char c in s)
        {
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c < ' ') sb.AppendFormat("\\u{0:x4}", (int)c);
            else sb.Append(c);
        }
        return sb.Append('"').ToString();
    }

    // PE FileDescription (friendly name), cached per path.
    static readonly Dictionary<string, string> descCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    static string Describe(string path)
    {
        if (path == null) return null;
        string d;
        // Null results are cached too, so a file that failed or had no description is not read
        // again on later refreshes.
        if (descCache.TryGetValue(path, out d)) return d;
        try { d = FileVersionInfo.GetVersionInfo(path).FileDescription; }
        catch { d = null; }
        if (d != null) d = d.Trim();
        // A description made only of whitespace trims to "" and is stored as null.
        if (d == "") d = null;
        descCache[path] = d;
        return d;
    }

    // One row per process: OpenProcess + three queries + close.
    static string List()
    {
        // Windows are gathered once before the process walk, so a process that starts during the
        // walk gets no title.
        Dictionary<int, string> titles = Windows();
        StringBuilder sb = new StringBuilder("{\"me\":");
        int self;
        // "me" is the helper's own session id, which lets the reader compare it with each row's
        // "s".
        ProcessIdToSessionId(Process.GetCurrentProcess().Id, out self);
        // Ticks are 100 ns units, so dividing by 10000 gives milliseconds.
        sb.Append(self)
          .Append(",\"t\":").Append(DateTime.UtcNow.Ticks / 10000)
          .Append(",\"procs\":[");
        bool first = true;
        foreach (Process p in Process.GetProcesses())
        {
            int pid = p.Id;
            if (pid == 0) { p.Dispose(); continue; }    // the Idle pseudo-process
            string name = p.ProcessName;
            string path = null;
            // These -1 values, and a null path, remain when the handle cannot be opened or a query
            // fails.
            long cpu = -1;
            long mem = -1;
            int sess = -1;
            ProcessIdToSessionId(pid, out sess);
            IntPtr h = OpenProcess(QUERY_LIMITED, false, pid);
            if (h != IntPtr.Zero)
            {
                StringBuilder buf = new StringBuilder(1024);
                // size goes in as the buffer capacity in characters, and the call rewrites it with
                // the name's length.
                int size = 1024;
                if (QueryFullProcessImageName(h, 0, buf, ref size))
                    path = buf.ToString();
                long ct, et, kt, ut;
                if (GetProcessTimes(h, out ct, out et, out kt, out ut))
                    cpu = (kt + ut) / 10000;
                MEM mc;
                if (GetProcessMemoryInfo(h, out mc, Marshal.SizeOf(typeof(MEM))))
                    mem = (long)mc.PrivateUsage;
                // The handle is closed before the next process, and the Process object is disposed
                // right after.
                CloseHandle(h);
            }
            p.Dispose();
            string w;
            titles.TryGetValue(pid, out w);
            // A comma goes before every row except the first.
            if (!first) sb.Append(',');
            first = false;
            sb.Append("{\"p\":").Append(pid)
              .Append(",\"n\":").Append(Esc(name))
              .Append(",\"s\":").Append(sess)
              .Append(",\"f\":").Append(Esc(path))
              .Append(",\"d\":").Append(Esc(Describe(path)))
              .Append(",\"c\":").Append(cpu)
              .Append(",\"m\":").Append(mem)
              .Append(",\"w\":").Append(Esc(w))
              .Append('}');
        }
        return sb.Append("]}").ToString();
    }

    static void Main()
    {
        // Both ends of the pipe are UTF-8.
        Console.OutputEncoding = new UTF8Encoding(false);
        Console.InputEncoding = new UTF8Encoding(false);
        string line;
        // End of input (null) ends the helper.
        while ((line = Console.ReadLine()) != null)
        {
            // Any other input is ignored and gets no reply.
            if (line.Trim() != "list") continue;
            string o;
            // An exception becomes an error object, so every list command still gets exactly one
            // line and the loop keeps running.
            try { o = List(); }
            catch (Exception e) { o = "{\"error\":" + Esc(e.Message) + "}"; }
            Console.Out.WriteLine(o);
            // Flushing sends each reply down the pipe at once instead of leaving it in the buffer.
            Console.Out.Flush();
        }
    }
}
