/*
 * Starts the built dm-procs as a child process with redirected stdin and stdout, writes command
 * lines to it and parses each reply line as JSON. One test starts a headless X server and an xterm
 * with a chosen title, polls "list" until the xterm's row shows that title, then checks the
 * program's own row against its session id from libc getsid. The other tests check that two input
 * lines give exactly one reply, that end of input ends the program with exit code 0, and that a
 * copy run from a temporary folder answers every list with an error object.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

// Runs the built dm-procs as its reading program does: a child process, lines on its stdin, one
// JSON line read back per "list".
public class DeskMateProcsTests
{
    /// <summary>
    /// The test assembly's folder must hold the built program; the failure test copies every file
    /// there matching dm-procs* from this same folder.
    /// </summary>
    static readonly string Program = Path.Combine(AppContext.BaseDirectory, "dm-procs");

    /// <summary>
    /// Gives the session id of a process, so it can be compared with the reply's "me" field.
    /// </summary>
    [DllImport("libc")] static extern int getsid(int pid);

    static Process Start(string file, string display, params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo(file);
        foreach (string a in args) info.ArgumentList.Add(a);
        info.UseShellExecute = false;
        info.RedirectStandardInput = true;
        info.RedirectStandardOutput = true;
        info.Environment["DISPLAY"] = display;    // null leaves it unset
        return Process.Start(info);
    }

    static string ReadLine(Process p)
    {
        // The read runs as a task with a 30-second wait, so a child that never answers fails the
        // assertion instead of hanging the test run.
        Task<string> line = p.StandardOutput.ReadLineAsync();
        Assert.True(line.Wait(30000), "no reply in time");
        return line.Result;
    }

    static JsonElement? Row(JsonElement reply, int pid)
    {
        // Yields the first row whose "p" equals pid, or null when no row matches.
        foreach (JsonElement row in reply.GetProperty("procs").EnumerateArray())
            if (row.GetProperty("p").GetInt32() == pid) return row;
        return null;
    }

    [Fact]
    public void ListGivesTheSessionAndARowPerProcessWithItsWindowTitle()
    {
        // A quote, a backslash and a control character, each of which JSON must escape.
        string title = "dm \"q\" \\ \t end";
        using (Process xvfb = Start("Xvfb", null, "-displayfd", "1", "-nolisten", "tcp"))
        {
            // With -displayfd 1, Xvfb writes the display number it picked to its redirected
            // stdout, so a line "99" becomes ":99".
            string display = ":" + ReadLine(xvfb);
            Process xterm = Start("xterm", display, "-T", title);
            Process procs = Start(Program, display);
            try
            {
                JsonElement reply;
                JsonElement? term;
                Stopwatch waited = Stopwatch.StartNew();
                // The xterm may not have its window up yet, so list repeats until its row exists
                // with a non-null "w" or 30 seconds pass; after a timeout, term.Value throws on
                // null and the test fails.
                do
                {
                    procs.StandardInput.WriteLine("list");
                    reply = JsonDocument.Parse(ReadLine(procs)).RootElement;
                    term = Row(reply, xterm.Id);
                } while ((term == null || term.Value.GetProperty("w").ValueKind == JsonValueKind.Null)
                    && waited.Elapsed < TimeSpan.FromSeconds(30));

                Assert.Equal(title, term.Value.GetProperty("w").GetString());
                int me = reply.GetProperty("me").GetInt32();
                Assert.Equal(getsid(procs.Id), me);
                JsonElement own = Row(reply, procs.Id).Value;
                Assert.Equal("dm-procs", own.GetProperty("n").GetString());
                Assert.Equal(Program, own.GetProperty("f").GetString());
                Assert.Equal(me, own.GetProperty("s").GetInt32());
                Assert.True(own.GetProperty("c").GetInt64() >= 0);
                Assert.True(own.GetProperty("m").GetInt64() > 0);
                // dm-procs opens no window, so its own row must carry a null title.
                Assert.Equal(JsonValueKind.Null, own.GetProperty("w").ValueKind);
            }
            finally
            {
                // Closing stdin lets dm-procs end on end of input; the X processes are killed, the
                // client before the server.
                procs.StandardInput.Close();
                xterm.Kill();
                xvfb.Kill();
            }
        }
    }

    [Fact]
    public void OnlyListLinesAreAnsweredAtOnceAndEndOfInputEnds()
    {
        using (Process procs = Start(Program, null))
        {
            procs.StandardInput.WriteLine("hello");
            procs.StandardInput.WriteLine(" list ");
            // Read while stdin is still open: the reply must not wait in a buffer.
            JsonElement reply = JsonDocument.Parse(ReadLine(procs)).RootElement;
            Assert.Equal(JsonValueKind.Array, reply.GetProperty("procs").ValueKind);
            procs.StandardInput.Close();
            // An empty rest of output after stdin closes shows that "hello" and " list " together
            // got only the one reply already read.
            Assert.Equal("", procs.StandardOutput.ReadToEnd());
            procs.WaitForExit();
            Assert.Equal(0, procs.ExitCode);
        }
    }

    [Fact]
    public void AFailedListStillGetsOneErrorLineAndTheProgramGoesOn()
    {
        // The program without the stand-ins beside it: every list fails.
        string folder = Directory.CreateTempSubdirectory("dm-procs").FullName;
        try
        {
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "dm-procs*"))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            using (Process procs = Start(Path.Combine(folder, "dm-procs"), null))
            {
                // Both lines go in before stdin closes, so exactly two output lines, each with a
                // string "error", show that a failed list neither ends the program nor skips its
                // reply.
                procs.StandardInput.Write("list\nlist\n");
                procs.StandardInput.Close();
                string[] lines = procs.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(2, lines.Length);
                foreach (string line in lines)
                    Assert.Equal(JsonValueKind.String, JsonDocument.Parse(line).RootElement.GetProperty("error").ValueKind);
            }
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
