/*
 * Reads four machine identifiers (the registry machine GUID, the C: volume serial, the first
 * processor's ID and the MAC of one physical, running network adapter), hashes them into a
 * 16-digit hex ID in groups of four, and writes that ID with audit details to a JSON file. Main
 * parses the arguments, calls Collect, then either returns an exit code or shows MainForm. Collect
 * fills a single Result, and every failure is added to its Errors list rather than thrown. Main's
 * exit code and MainForm's choice of layout both depend only on whether Errors is empty. The JSON
 * file is written only when all four identifiers were read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        string outDir = null;
        // The loop stops one short of the end, so args[i + 1] always exists; a trailing "--out"
        // with no value is ignored, and if the flag repeats, the last one wins.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i] == "--out") outDir = args[i + 1];

        // Collect runs before any UI is created, so --quiet mode never opens a window.
        var result = Collect(outDir);

        // Any recorded error gives exit code 1, including a failed file write after the ID was
        // computed.
        if (args.Contains("--quiet"))
        {
            if (result.Errors.Count > 0)
            {
                return 1; // signal failure with exit code
            }
            return 0;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(result));
        if (result.Errors.Count > 0) return 1;
        return 0;
    }

    /// <summary>
    /// Carries results from Collect to Main and MainForm; a non-empty Errors list is what marks the
    /// run as failed.
    /// </summary>
    class Result
    {
        public string MachineGuid, VolumeSerial, CpuId, CpuName, Mac, HardwareId, JsonPath;
        public List<string> Errors = new List<string>();
    }

    static Result Collect(string outDirOverride)
    {
        var r = new Result();
        // One timestamp serves both the local file-name stamp and the UTC generated_utc field, so
        // the two always agree.
        DateTime dt = DateTime.Now;
        string hostname = Dns.GetHostName();
        string stamp = dt.ToString("yyyyMMdd_HHmmss");

        try
        {
            // The 64-bit registry view makes a 32-bit process read the real key instead of the
            // redirected one; k is null when the subkey is missing.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var k = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                r.MachineGuid = k == null ? null : k.GetValue("MachineGuid") as string;
            if (r.MachineGuid == null)
                r.Errors.Add("Machine GUID read failed: value not found");
        }
        catch (Exception ex) { r.Errors.Add("Machine GUID read failed: " + ex.Message); }

        try
        {
            // Only the first returned row is used.
            foreach (ManagementObject disk in new ManagementObjectSearcher(
                "SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID='C:'").Get())
            {
                r.VolumeSerial = ((string)disk["VolumeSerialNumber"]).ToUpper();
                break;
            }
            if (r.VolumeSerial == null)
                r.Errors.Add("Volume serial read failed: C: not found");
        }
        catch (Exception ex) { r.Errors.Add("Volume serial read failed: " + ex.Message); }

        try
        {
            // Only the first processor is read; if no rows come back, no error is added here, and
            // the missing CpuId is reported by the later completeness check.
            foreach (ManagementObject cpu in new ManagementObjectSearcher(
                "SELECT ProcessorId, Name FROM Win32_Processor").Get())
            {
                r.CpuId = (string)cpu["ProcessorId"];
                r.CpuName = (string)cpu["Name"];
                break;
            }
        }
        catch (Exception ex) { r.Errors.Add("CPU ID read failed: " + ex.Message); }

        try
        {
            var scope = new ManagementScope(@"\\.\root\StandardCimv2");
            var query = new ObjectQuery("SELECT * FROM MSFT_NetAdapter");
            // Sorting by PnPDeviceID (null sorts as empty, case ignored) fixes which adapter is
            // chosen when several qualify, whatever order WMI returns them in.
            var adapters = new ManagementObjectSearcher(scope, query).Get().Cast<ManagementObject>()
                .OrderBy(a => (string)a["PnPDeviceID"] ?? "", StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // Description keywords of adapters that are treated as virtual.
            var virtualNameKeywords = new[] {
                "Virtual", "VMware", "VirtualBox", "Hyper-V", "TAP", "TUN",
                "WireGuard", "WAN Miniport", "Loopback", "Bluetooth"
            };

            foreach (var a in adapters)
            {
                // Physical adapter only:
                //   - HardwareInterface = true
                //   - Not flagged Virtual
                //   - Operational status = Up
                //   - Not a locally administered MAC (bit 1 of first octet clear)
                //   - Description does not match a virtual-adapter keyword
                //   - PnPDeviceID starts with PCI\ or USB\
                if (!(a["HardwareInterface"] is bool && (bool)a["HardwareInterface"])) continue;
                if (a["Virtual"] is bool && (bool)a["Virtual"]) continue;
                // A missing status becomes 0, which fails the Up test below.
                uint opStatus = Convert.ToUInt32(a["InterfaceOperationalStatus"] ?? 0u);
                if (opStatus != 1u) continue; // 1 = Up
                string mac = MacAddress(a["NetworkAddresses"] as string[]);
                if (string.IsNullOrWhiteSpace(mac)) continue;
                // The first octet is parsed from the dashed form: "02-…" gives 2, so bit 1 is set
                // and the adapter is skipped, while "00-…" passes.
                int firstOctet = Convert.ToInt32(mac.Split('-')[0], 16);
                if ((firstOctet & 2) != 0) continue;
                string desc = (string)a["InterfaceDescription"] ?? "";
                // Each keyword is used as a regex and matches anywhere in the description,
                // ignoring case.
                if (virtualNameKeywords.Any(k => Regex.IsMatch(desc, k, RegexOptions.IgnoreCase))) continue;
                string pnp = (string)a["PnPDeviceID"] ?? "";
                if (!Regex.IsMatch(pnp, @"^(PCI\\|USB\\)", RegexOptions.IgnoreCase)) continue;
                // For example, "00-1a-2b-3c-4d-5e" is stored as "00:1A:2B:3C:4D:5E".
                r.Mac = mac.Replace('-', ':').ToUpper();
                break;
            }
            if (r.Mac == null)
                r.Errors.Add("No physical network adapter with status 'Up' was found. Connect Wi-Fi or Ethernet and try again.");
        }
        catch (Exception ex) { r.Errors.Add("Network adapter enumeration failed: " + ex.Message); }

        // The method returns before hashing and before writing, so JsonPath stays null; the
        // generic message is added only when no specific error explains the gap, such as an empty
        // CPU query.
        if (r.Errors.Count > 0 || r.MachineGuid == null || r.VolumeSerial == null || r.CpuId == null || r.Mac == null)
        {
            if (r.Errors.Count == 0)
                r.Errors.Add("One of the four identifiers is missing.");
            return r;
        }

        // Every value is lowercased, so case differences between sources cannot change the hash;
        // changing the field order, the names or the separators would change every ID.
        string raw = string.Format("machine_guid={0}|volume_serial={1}|mac={2}|cpu_id={3}",
            r.MachineGuid.ToLower(), r.VolumeSerial.ToLower(), r.Mac.ToLower(), r.CpuId.ToLower());
        string full;
        using (var sha = SHA256.Create())
            full = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(raw)).Select(b => b.ToString("x2")));
        // Keeps the first 16 hex digits (64 bits) of the digest: "3f9a0c12be45d7e0…" becomes
        // "3F9A-0C12-BE45-D7E0".
        string formatted = full.Substring(0, 16).ToUpper();
        r.HardwareId = formatted.Substring(0, 4) + "-" + formatted.Substring(4, 4) + "-"
            + formatted.Substring(8, 4) + "-" + formatted.Substring(12, 4);

        string caption = "", build = "";
        // OS details are audit-only, so a failed query leaves empty strings and records no error.
        try
        {
            foreach (ManagementObject os in new ManagementObjectSearcher(
                "SELECT Caption, BuildNumber FROM Win32_OperatingSystem").Get())
            {
                caption = (string)os["Caption"]; build = (string)os["BuildNumber"]; break;
            }
        }
        catch { }

        // The JSON is built by hand, and every string value passes through Q for escaping.
        var json = new StringBuilder();
        json.Append("{\r\n");
        json.Append("    \"schema_version\":  1,\r\n");
        // The "o" format writes an ISO 8601 round-trip timestamp ending in Z.
        json.Append("    \"generated_utc\":  " + Q(dt.ToUniversalTime().ToString("o")) + ",\r\n");
        json.Append("    \"hardware_id\":  " + Q(r.HardwareId) + ",\r\n");
        json.Append("    \"identifiers\":  {\r\n");
        json.Append("                        \"machine_guid\":  " + Q(r.MachineGuid) + ",\r\n");
        json.Append("                        \"volume_serial\":  " + Q(r.VolumeSerial) + ",\r\n");
        json.Append("                        \"cpu_id\":  " + Q(r.CpuId) + ",\r\n");
        json.Append("                        \"mac\":  " + Q(r.Mac) + "\r\n");
        json.Append("                    },\r\n");
        json.Append("    \"audit\":  {\r\n");
        json.Append("                  \"hostname\":  " + Q(hostname) + ",\r\n");
        json.Append("                  \"username\":  " + Q(Environment.UserName) + ",\r\n");
        json.Append("                  \"os_caption\":  " + Q(caption) + ",\r\n");
        json.Append("                  \"os_build\":  " + Q(build) + ",\r\n");
        json.Append("                  \"cpu_name\":  " + Q(r.CpuName) + "\r\n");
        json.Append("              }\r\n");
        json.Append("}\r\n");

        // The --out value takes precedence; otherwise the Desktop is used if it exists, else the
        // executable's directory.
        string dir = outDirOverride;
        if (string.IsNullOrEmpty(dir))
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            dir = !string.IsNullOrEmpty(desktop) && Directory.Exists(desktop)
                ? desktop : Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
        // The host name plus a stamp to the second keeps files from separate runs apart.
        string path = Path.Combine(dir, "HardwareID_" + hostname + "_" + stamp + ".json");
        try
        {
            // UTF8Encoding(true) writes a byte-order mark before the text.
            File.WriteAllText(path, json.ToString(), new UTF8Encoding(true));
            // JsonPath is set only after a successful write.
            r.JsonPath = path;
        }
        catch (Exception ex) { r.Errors.Add("Could not write the file to " + path + ": " + ex.Message); }

        return r;
    }

    // Splits the adapter's hex address string into dash-separated byte pairs.
    static string MacAddress(string[] networkAddresses)
    {
        // An empty result is what the adapter loop treats as "no MAC"; only the first address in
        // the array is used.
        if (networkAddresses == null || networkAddresses.Length < 1 || networkAddresses[0] == null)
            return "";
        string hex = networkAddresses[0];
        var sb = new StringBuilder();
        int i = 0;
        // Inserts a dash after each pair except the last: "001A2B3C4D5E" becomes
        // "00-1A-2B-3C-4D-5E"; with an odd length, the final single character ends the string.
        while (i < hex.Length)
        {
            sb.Append(hex[i++]);
            if (i == hex.Length) break;
            sb.Append(hex[i++]);
            if (i < hex.Length) sb.Append('-');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns a quoted JSON string literal, or the bare token null for a null input.
    /// </summary>
    static string Q(string v)
    {
        if (v == null) return "null";
        var s = new StringBuilder("\"");
        foreach (char c in v)
        {
            if (c == '"') s.Append("\\\"");
            else if (c == '\\') s.Append("\\\\");
            else if (c < 0x20) s.AppendFormat("\\u{0:x4}", (int)c);
            else s.Append(c);
        }
        return s.Append('"').ToString();
    }

    /// <summary>
    /// Shows the ID and file actions when Errors is empty, otherwise the error list; the success
    /// layout relies on HardwareId and JsonPath both being set.
    /// </summary>
    class MainForm : Form
    {
        public MainForm(Result r)
        {
            Text = "TalsaNex Hardware ID";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10f);
            ClientSize = new Size(560, 300);
            BackColor = Color.White;
            // If icon extraction fails, the form keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Top-down flow without wrapping stacks the labels and the button row in one column.
            var page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(24, 20, 24, 16) };
            Controls.Add(page);
            int labelWidth = 500;

            if (r.Errors.Count == 0)
            {
                page.Controls.Add(Label("Your hardware ID", 10f, FontStyle.Regular, Color.DimGray, labelWidth));
                page.Controls.Add(Label(r.HardwareId, 22f, FontStyle.Bold, Color.FromArgb(30, 30, 30), labelWidth));
                page.Controls.Add(Label(
                    "A file with this ID was saved to your Desktop:\r\n" + Path.GetFileName(r.JsonPath) +
                    "\r\n\r\nPlease attach that file to your reply e-mail to support@talsanex.example.",
                    10f, FontStyle.Regular, Color.FromArgb(30,30,30), labelWidth));

                var buttons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 16, 0, 0) };
                // Explorer's /select switch opens the folder with the file highlighted; the path
                // is quoted so spaces survive.
                buttons.Controls.Add(Button("Show the file", (s, e) => Process.Start("explorer.exe", "/select,\"" + r.JsonPath + "\"")));
                buttons.Controls.Add(Button("Copy ID", (s, e) => Clipboard.SetText(r.HardwareId)));
                buttons.Controls.Add(Button("Close", (s, e) => Close()));
                page.Controls.Add(buttons);
            }
            else
            {
                // Each error goes on its own line with a dash; the same text is what "Copy
                // message" puts on the clipboard.
                string errorText = string.Join("\r\n", r.Errors.Select(e => "- " + e).ToArray());
                page.Controls.Add(Label("The hardware ID could not be read", 13f, FontStyle.Bold, Color.Firebrick, labelWidth));
                page.Controls.Add(Label(errorText, 10f, FontStyle.Regular, Color.FromArgb(30,30,30), labelWidth));
                page.Controls.Add(Label("No file was created. Please copy this message and send it to support@talsanex.example.", 10f, FontStyle.Regular, Color.DimGray, labelWidth));

                var buttons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 16, 0, 0) };
                buttons.Controls.Add(Button("Copy message", (s, e) => Clipboard.SetText(errorText)));
                buttons.Controls.Add(Button("Close", (s, e) => Close()));
                page.Controls.Add(buttons);
            }
        }

        /// <summary>
        /// A maximum height of 0 leaves the height unlimited, so the AutoSize label wraps at the
        /// given width and grows downward.
        /// </summary>
        static Label Label(string text, float size, FontStyle style, Color color, int width)
        {
            return new Label
            {
                Text = text, AutoSize = true, MaximumSize = new Size(width, 0),
                Font = new Font("Segoe UI", size, style), ForeColor = color,
                Margin = new Padding(0, 0, 0, 8)
            };
        }

        static Button Button(string text, EventHandler onClick)
        {
            var b = new Button { Text = text, AutoSize = true, Padding = new Padding(8, 2, 8, 2), Margin = new Padding(0, 0, 8, 0) };
            // The handler passed in is the only click behavior attached to the button.
            b.Click += onClick;
            return b;
        }
    }
}
