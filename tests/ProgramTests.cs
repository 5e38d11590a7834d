/*
 * Runs the built program as a child process against a fake machine and checks its exit code, its
 * JSON output file and, through X11 tools, its window. Machine builds the WMI-style JSON and
 * Adapter builds one network adapter entry for it. Start writes that JSON and a registry folder
 * into a fresh temporary root and points the program at both through environment variables. Quiet
 * and Click drive a run, and Json reads back the single file a run leaves. HardwareId recomputes
 * the expected ID independently so that tests compare against the hash rather than against program
 * output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

// Each test starts Program.exe under Mono as the README does, on a machine that the test writes.
public class ProgramTests
{
    const string MachineGuid = "3f6c2a91-8d4e-4b17-a5c0-9e2d71b84f36";
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

    // The ID of a machine with one adapter, 00:1A:2B:3C:4D:5E, worked out as the ID is defined: the SHA-256 of the labelled identifiers.
    static string HardwareId()
    {
        // The hashed values are lowercase even though Machine supplies them uppercase, so the
        // expected ID only matches if the program lowercases each value before hashing.
        string raw = "machine_guid=" + MachineGuid + "|volume_serial=a4e2917c|mac=00:1a:2b:3c:4d:5e|cpu_id=bfebfbff000906ea";
        // The hex is uppercase ("X2"), and only its first 16 characters are used, grouped 4-4-4-4:
        // a hash starting "ABCD1234EF567890" gives "ABCD-1234-EF56-7890".
        string hash = string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(raw)).Select(b => b.ToString("X2")));
        return hash.Substring(0, 4) + "-" + hash.Substring(4, 4) + "-" + hash.Substring(8, 4) + "-" + hash.Substring(12, 4);
    }

    static readonly object PlainAdapter = Adapter(@"PCI\VEN_1", "001A2B3C4D5E");

    static object Adapter(string pnp, string mac, string desc = "Intel Ethernet", bool hardware = true, bool isVirtual = false, int status = 1)
    {
        return new { PnPDeviceID = pnp, InterfaceDescription = desc, HardwareInterface = hardware, Virtual = isVirtual,
            InterfaceOperationalStatus = status, NetworkAddresses = new[] { mac } };
    }

    static string Machine(string cpuName, params object[] adapters)
    {
        // D: is listed before C:, so the expected volume serial A4E2917C shows that the program
        // picks C: rather than the first disk.
        return new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
            { "Win32_LogicalDisk", new[] { new { DeviceID = "D:", VolumeSerialNumber = "11111111" }, new { DeviceID = "C:", VolumeSerialNumber = "A4E2917C" } } },
            { "Win32_Processor", new[] { new { ProcessorId = "BFEBFBFF000906EA", Name = cpuName } } },
            { "Win32_OperatingSystem", new[] { new { Caption = "Microsoft Windows 10 Pro", BuildNumber = "19045" } } },
            { "MSFT_NetAdapter", adapters } });
    }

    static Process Start(string machine, bool withGuid, string outDir, string options)
    {
        // Each run gets its own root, so registry values and machine JSON never leak between
        // tests.
        string root = NewDir();
        string key = Path.Combine(root, "registry/LocalMachine/software/microsoft/cryptography");
        Directory.CreateDirectory(key);
        // Without this file the key folder exists but holds no MachineGuid, which is the failing
        // case in FailingRunExitsOneAndWritesNoFile.
        if (withGuid)
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"MachineGuid\" type=\"string\">" + MachineGuid + "</value></values>");
        File.WriteAllText(Path.Combine(root, "machine.json"), machine);
        // The output folder is quoted, but options are appended as they are, so callers pass only
        // simple flags.
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "Program.exe") + "\" --out \"" + outDir + "\" " + options)
            { UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["WMI_DATA"] = Path.Combine(root, "machine.json");
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
        // The stubs folder comes first on PATH, so any command the program starts by name resolves
        // there before the system copy.
        start.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs")) + ":" + Environment.GetEnvironmentVariable("PATH");
        return Process.Start(start);
    }

    static string NewDir()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    }

    static int Quiet(string machine, string outDir, bool withGuid = true)
    {
        var p = Start(machine, withGuid, outDir, "--quiet");
        // A run that outlives 60 seconds fails the test instead of returning a code.
        Assert.True(p.WaitForExit(60000));
        return p.ExitCode;
    }

    static Dictionary<string, object> Json(string outDir)
    {
        // Assert.Single requires exactly one file, so a run that wrote two files fails here too.
        string file = Assert.Single(Directory.GetFiles(outDir));
        Assert.Matches(@"^HardwareID_" + Dns.GetHostName() + @"_\d{8}_\d{6}\.json$", Path.GetFileName(file));
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
    }

    static string Sh(string command)
    {
        // The command is wrapped in double quotes, so callers must use single quotes inside it, as
        // Click does.
        var p = Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // Trim drops the trailing newline, so clipboard text compares exactly.
        return output.Trim();
    }

    // Opens the window, waits for the control whose text is `shown`, clicks `button`, reads the
    // clipboard, then clicks Close.
    static (int code, string stdout, string clipboard) Click(string machine, string outDir, string shown, string button)
    {
        var p = Start(machine, true, outDir, "");
        string click = "xdotool search --name '^{0}$' mousemove --window %1 5 5 click 1";
        // --sync blocks until a window titled exactly `shown` appears, with timeout ending the
        // wait after 30 seconds. The sleep gives the clipboard time to fill, and the ";" makes
        // Close run even if an earlier step failed.
        string clipboard = Sh("timeout 30 xdotool search --sync --name '^" + shown + "$' >/dev/null && "
            + string.Format(click, button) + " && sleep 1 && xclip -o -selection clipboard; " + string.Format(click, "Close"));
        Assert.True(p.WaitForExit(30000));
        return (p.ExitCode, p.StandardOutput.ReadToEnd(), clipboard);
    }

    [Fact]
    public void QuietRunWritesTheIdFileAndExitsZero()
    {
        // The CPU name holds a quote and a backslash, which the file must escape.
        string outDir = NewDir(), cpuName = "Intel \"Core\" \\ i7";
        Assert.Equal(0, Quiet(Machine(cpuName, PlainAdapter), outDir));
        var json = Json(outDir);
        Assert.Equal(HardwareId(), json["hardware_id"]);
        var identifiers = (Dictionary<string, object>)json["identifiers"];
        // Values are compared in order, so the file must list machine_guid, volume_serial, cpu_id,
        // mac, which differs from the order used in the hash.
        Assert.Equal(new object[] { MachineGuid, "A4E2917C", "BFEBFBFF000906EA", "00:1A:2B:3C:4D:5E" }, identifiers.Values.ToArray());
        var audit = (Dictionary<string, object>)json["audit"];
        Assert.Equal(new object[] { Dns.GetHostName(), Environment.UserName, "Microsoft Windows 10 Pro", "19045", cpuName }, audit.Values.ToArray());
    }

    [Theory]
    [InlineData(true, 2, true)]   // the only adapter is Down
    [InlineData(false, 1, true)]  // no MachineGuid
    [InlineData(true, 1, false)]  // the --out folder cannot be written
    public void FailingRunExitsOneAndWritesNoFile(bool withGuid, int status, bool outExists)
    {
        // When the folder is missing, the Assert.Empty below also proves the program did not
        // create it.
        string parent = NewDir(), outDir = outExists ? parent : Path.Combine(parent, "missing");
        Assert.Equal(1, Quiet(Machine("CPU", Adapter(@"PCI\VEN_1", "001A2B3C4D5E", status: status)), outDir, withGuid));
        Assert.Empty(Directory.GetFileSystemEntries(parent));
    }

    // The candidate sorts before the plain adapter by PnPDeviceID, though the file lists it second.
    // It wins unless one of the selection rules skips it.
    [Theory]
    [InlineData(@"PCI\VEN_0", "00AABBCCDDEE", "Intel Ethernet", true, false, 1, true)]
    [InlineData(@"PCI\VEN_0", "00AABBCCDDEE", "Intel Ethernet", false, false, 1, false)]
    [InlineData(@"PCI\VEN_0", "00AABBCCDDEE", "Intel Ethernet", true, true, 1, false)]
    [InlineData(@"PCI\VEN_0", "00AABBCCDDEE", "Intel Ethernet", true, false, 2, false)]
    [InlineData(@"PCI\VEN_0", "0AAABBCCDDEE", "Intel Ethernet", true, false, 1, false)]
    [InlineData(@"PCI\VEN_0", "00AABBCCDDEE", "Wi-Fi Direct virtual adapter", true, false, 1, false)]
    [InlineData(@"ACPI\VEN_0", "00AABBCCDDEE", "Intel Ethernet", true, false, 1, false)]
    public void AdapterSelection(string pnp, string mac, string desc, bool hardware, bool isVirtual, int status, bool wins)
    {
        string outDir = NewDir();
        Assert.Equal(0, Quiet(Machine("CPU", PlainAdapter, Adapter(pnp, mac, desc, hardware, isVirtual, status)), outDir));
        // The chosen MAC is reported uppercase with colons, whatever the adapter's raw form.
        Assert.Equal(wins ? "00:AA:BB:CC:DD:EE" : "00:1A:2B:3C:4D:5E", ((Dictionary<string, object>)Json(outDir)["identifiers"])["mac"]);
    }

    [Fact]
    public void WindowShowsTheIdAndCopiesIt()
    {
        // The window is found by its title equalling the ID, so this also checks the ID is shown.
        var run = Click(Machine("CPU", PlainAdapter), NewDir(), HardwareId(), "Copy ID");
        Assert.Equal(0, run.code);
        Assert.Equal(HardwareId(), run.clipboard);
    }

    [Fact]
    public void ShowTheFileRunsExplorerOnTheWrittenFile()
    {
        string outDir = NewDir();
        var run = Click(Machine("CPU", PlainAdapter), outDir, "Show the file", "Show the file");
        Assert.Equal(0, run.code);
        // This passes only if the started command echoes the written file's full path to standard
        // output.
        Assert.Contains(Directory.GetFiles(outDir).Single(), run.stdout);
    }

    [Fact]
    public void ErrorWindowCopiesTheMessageAndClosesWithOne()
    {
        var run = Click(Machine("CPU", Adapter(@"PCI\VEN_1", "001A2B3C4D5E", status: 2)), NewDir(), "The hardware ID could not be read", "Copy message");
        Assert.Equal(1, run.code);
        // The message starts with "- ", so the copied text keeps its list-item form.
        Assert.Equal("- No physical network adapter with status 'Up' was found. Connect Wi-Fi or Ethernet and try again.", run.clipboard);
    }
}
