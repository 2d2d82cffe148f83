/*
 * Each test gives the program a fresh temp directory as HOME, TEMP and mono registry root, and a
 * free loopback port as gateway service. It writes one Servers subkey as a mono registry
 * values.xml, starts the built program under mono, and polls its trace file and the stub gateway
 * until the expected lines appear. Call sends one "PROGID FUNCTION" line and returns the one-line
 * answer. Dispose kills a still running program and removes the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Runs the built program as its users do: under mono, with its own registry, HOME, TEMP and event log
public class ProgramTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly int port;
    readonly Process program;

    public ProgramTests()
    {
        // Port 0 lets the system choose a free port; it is released at once so the program's
        // gateway can listen on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BExPrecalcServerProgram.exe"))
        {
            UseShellExecute = false,
            RedirectStandardInput = true
        };
        foreach (string name in new[] { "MONO_REGISTRY_PATH", "HOME", "TEMP" })
            info.EnvironmentVariables[name] = dir;
        // The program joins TEMP and "\BExPrecalcLog.txt" with a backslash; this mapping lets mono
        // open it as a file inside dir.
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        // The local event log keeps entries as files under dir/events/<log name>, which a test
        // reads back.
        info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + dir + "/events";
        program = new Process { StartInfo = info };
    }

    string TraceFile => File.ReadAllText(Path.Combine(dir, "BExPrecalcLog.txt"));

    void Start(string instance, string progid)
    {
        // Mono's file registry keeps each key as a directory holding values.xml; the program opens
        // this one as Servers\<instance>.
        string key = Path.Combine(dir, "ClassesRoot/sap.businessexplorer.analyzer/bw_precalc/servers", instance);
        Directory.CreateDirectory(key);
        File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"PROGID\" type=\"string\">" + progid
            + "</value><value name=\"GWHOST\" type=\"string\">localhost</value><value name=\"GWSERVICE\" type=\"string\">" + port + "</value></values>");
        program.Start();
    }

    /// <summary>
    /// Tries up to 100 times, 200 ms apart; IO and socket errors mean the file or gateway is not
    /// there yet. The last check lets such errors escape.
    /// </summary>
    static void Until(Func<bool> done)
    {
        for (int i = 0; i < 100; i++)
        {
            try
            {
                if (done()) return;
            }
            catch (IOException) { }
            catch (SocketException) { }
            Thread.Sleep(200);
        }
        Assert.True(done());
    }

    string Call(string line)
    {
        string answer = null;
        // Retried until a connection succeeds; the answer is null if the gateway closes without a
        // line.
        Until(() =>
        {
            using (var client = new TcpClient("localhost", port))
            {
                var stream = client.GetStream();
                new StreamWriter(stream) { AutoFlush = true }.WriteLine(line);
                answer = new StreamReader(stream).ReadLine();
            }
            return true;
        });
        return answer;
    }

    [Fact]
    public void StartRegistersTheInstanceAndRunsUntilALineIsRead()
    {
        Start("precalc1", "BEXPREC");
        Until(() => TraceFile.Contains("I,613,"));
        // The exact sequence shows one subkey started and no error traced.
        Assert.Equal(new[] { "I,610", "I,611", "I,612", "I,613" }, TraceFile.Split('\n').Where(l => l != "").Select(l => l.Substring(0, 5)));
        Assert.Contains("I,611,Starting Precalcservice precalc1,precalc1", TraceFile);
        Assert.Contains(dir + "\\BExPrecalcLog.txt", File.ReadAllText(Path.Combine(dir, ".mono/registry/CurrentUser/software/vb and vba program settings/bexprec/files/values.xml")));
        Assert.Equal("OK", Call("BEXPREC ClearLog"));
        // A blank line ends Console.ReadLine, so Main returns and the process exits.
        program.StandardInput.WriteLine();
        Assert.True(program.WaitForExit(10000));
    }

    [Fact]
    public void ServerErrorIsTracedAndLoggedAsError()
    {
        Start("noprog", "");
        Until(() => TraceFile.Contains("E,620,no program ID"));
        // The traced server has name noprog and empty ProgramID, so its Params {"noprog", ""} end
        // the line with ",noprog,".
        Assert.Contains("E,620,no program ID: not registered at gateway localhost " + port + ",noprog,", TraceFile);
        string entries = string.Concat(Directory.GetFiles(Path.Combine(dir, "events/Application")).Select(File.ReadAllText));
        // EntryType 1 is EventLogEntryType.Error.
        Assert.Contains("EntryType: 1\nSource: SAP BW Precalcultion Service", entries);
    }

    [Fact]
    public void ClearLogBeginsANewTraceFile()
    {
        Start("precalc1", "BEXPREC");
        Until(() => TraceFile.Contains("I,613,"));
        Assert.Equal("OK", Call("BEXPREC ClearLog"));
        string[] lines = TraceFile.Split('\n');
        // flushTrace's 615 opens the new file before ClearLog's 621, and 610 is gone because the
        // old file was deleted.
        Assert.StartsWith("I,615,Trace File refreshed ", lines[0]);
        Assert.StartsWith("I,621,", lines[1]);
        Assert.DoesNotContain("I,610", TraceFile);
    }

    public void Dispose()
    {
        if (!program.HasExited) program.Kill();
        Directory.Delete(dir, true);
    }
}
