/*
 * Acts as a Chrome native-messaging host that lets one browser extension open checkout pages and
 * collect an order id that comes back through a custom URL scheme. Register writes the host
 * manifest and the per-user registry entries for both the host and the scheme. ReturnOrder pulls
 * the id out of a scheme URL, and RememberReturn stores it in a file. The returnOrder request
 * later reads that file and deletes it, so the file is the only state shared between the two
 * paths. Main answers exactly one length-prefixed JSON request per run.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Collections.Generic;

internal static class PaymentBridge
{
    /// <summary>
    /// Used both to check the caller's arguments and as the only allowed_origins entry in the
    /// manifest, so the two always agree.
    /// </summary>
    internal const string ExtensionOrigin = "chrome-extension://noimhnnjjfkpdaamhbmhkajgafdedbfo/";
    delegate bool EnumCallback(IntPtr window, IntPtr parameter);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumCallback callback, IntPtr parameter);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowText(IntPtr window, StringBuilder text, int count);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    /// <summary>
    /// Chrome passes the extension origin and, on Windows, a --parent-window argument. Each may
    /// appear at most once, in either order, and the origin is required. For example,
    /// ["--parent-window=42"] returns false, and so does a second copy of the origin.
    /// </summary>
    internal static bool AllowedCaller(string[] args)
    {
        if (args == null || args.Length < 1 || args.Length > 2) return false;
        bool origin = false;
        bool parent = false;
        foreach (string arg in args)
        {
            if (arg == ExtensionOrigin && !origin) origin = true;
            else if (Regex.IsMatch(arg ?? "", @"^--parent-window=[0-9]+\z") && !parent) parent = true;
            else return false;
        }
        return origin;
    }

    /// <summary>
    /// Accepts either the fixed checkout URL with 32-hex order and 64-hex key, or a PayPal checkout
    /// URL that passes every structural check below.
    /// </summary>
    internal static bool AllowedCheckout(string value)
    {
        // A match here returns at once and skips the length and Uri checks.
        if (Regex.IsMatch(value ?? "", "^https://elbebex\\.online/payment-checkout\\.php\\?order=[a-f0-9]{32}&launcher=1&key=[a-f0-9]{64}\\z")) return true;
        Uri uri;
        // Rejecting whitespace and backslashes before parsing means Uri cannot normalise them into
        // a different host or path. A default port, no user info and no fragment are also
        // required.
        return value != null && value.Length <= 2048 && !Regex.IsMatch(value, @"[\s\\]") &&
            Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.IsDefaultPort &&
            uri.UserInfo == "" && uri.Fragment == "" &&
            (uri.Host == "www.paypal.com" || uri.Host == "www.sandbox.paypal.com") &&
            (uri.AbsolutePath == "/checkoutnow" || uri.AbsolutePath == "/webapps/hermes" || uri.AbsolutePath == "/cgi-bin/webscr");
    }

    /// <summary>
    /// Returns the 32 lowercase hex characters after the fixed prefix, or null if anything else is
    /// present, including a trailing slash.
    /// </summary>
    internal static string ReturnOrder(string value)
    {
        Match match = Regex.Match(value ?? "", "^elbebex://payment/([a-f0-9]{32})\\z");
        if (!match.Success) return null;
        return match.Groups[1].Value;
    }

    /// <summary>
    /// Overwrites any earlier registration. The protocol command passes the clicked URL as the
    /// launcher's single quoted argument.
    /// </summary>
    internal static void Register(string directory, string launcher)
    {
        // The manifest is written as UTF-8 without a BOM. The registry default value points at
        // this file.
        string path = Path.Combine(directory, "PaymentBridge.json");
        File.WriteAllText(path, new JavaScriptSerializer().Serialize(new {
            name = "com.elbebex.payments",
            description = "ElbeBex PayPal checkout",
            path = Path.Combine(directory, "PaymentBridge.exe"),
            type = "stdio", allowed_origins = new[] { ExtensionOrigin } }), new UTF8Encoding(false));
        // HKCU is used, so registration needs no elevation and affects only the current user.
        using (RegistryKey host = Registry.CurrentUser.CreateSubKey(@"Software\Google\Chrome\NativeMessagingHosts\com.elbebex.payments"))
        {
            host.SetValue("", path);
        }
        using (RegistryKey protocol = Registry.CurrentUser.CreateSubKey(@"Software\Classes\elbebex"))
        {
            protocol.SetValue("", "URL:ElbeBex payment return");
            // An empty "URL Protocol" value is what marks the key as a URL scheme handler.
            protocol.SetValue("URL Protocol", "");
            using (RegistryKey command = protocol.CreateSubKey(@"shell\open\command")) command.SetValue("", "\"" + launcher + "\" \"%1\"");
        }
    }

    /// <summary>
    /// Replaces any order already waiting. The content is checked again when Main reads it.
    /// </summary>
    internal static void RememberReturn(string directory, string order)
    {
        File.WriteAllText(Path.Combine(directory, "payment-return.txt"), order);
    }

    /// <summary>
    /// Stops at the first visible window whose title has the fixed prefix and whose process
    /// executable path matches browserPath, ignoring case. It then restores that window if it is
    /// minimized and brings it forward. Titles are read into a 256-character buffer, so the prefix
    /// test uses at most that much text.
    /// </summary>
    internal static bool FocusExisting(string browserPath)
    {
        bool found = false;
        EnumWindows(delegate (IntPtr window, IntPtr unused) {
            if (!IsWindowVisible(window)) return true;
            StringBuilder title = new StringBuilder(256);
            GetWindowText(window, title, title.Capacity);
            if (!title.ToString().StartsWith("ElbeBex", StringComparison.Ordinal)) return true;
            try
            {
                uint processId; GetWindowThreadProcessId(window, out processId);
                // Reading MainModule can throw for exited or inaccessible processes. The catch
                // turns that into skipping the window.
                using (Process process = Process.GetProcessById((int)processId))
                    if (!string.Equals(process.MainModule.FileName, browserPath, StringComparison.OrdinalIgnoreCase)) return true;
                if (IsIconic(window)) ShowWindow(window, 9);
                // Returning false ends EnumWindows early, so at most one window is focused.
                SetForegroundWindow(window); found = true; return false;
            }
            catch { return true; }
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so it loops until count bytes arrive. A read
    /// of 0 means input ended, and it throws; Main catches this and sends the failure reply.
    /// </summary>
    private static byte[] ReadExactly(Stream stream, int count)
    {
        byte[] data = new byte[count];
        int offset = 0;
        while (offset < count)
        {
            int read = stream.Read(data, offset, count - offset);
            if (read == 0) throw new EndOfStreamException();
            offset += read;
        }
        return data;
    }

    static void Main(string[] args)
    {
        // Exits with no reply if the arguments don't match the expected Chrome launch.
        if (!AllowedCaller(args)) return;
        object response;
        try
        {
            Stream input = Console.OpenStandardInput();
            // The length prefix is read in machine byte order, matching the native-messaging
            // framing. A value of 0, a negative value, or one above 8192 is rejected.
            int size = BitConverter.ToInt32(ReadExactly(input, 4), 0);
            if (size < 1 || size > 8192) throw new InvalidDataException();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> request = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(ReadExactly(input, size)));
            // A missing or non-string action becomes null and falls through to the error branch.
            string action = request.ContainsKey("action") ? request["action"] as string : null;
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            if (action == "ping") response = new { ok = true, version = "1.5.0" };
            else if (action == "open")
            {
                string url = request.ContainsKey("url") ? request["url"] as string : null;
                if (!AllowedCheckout(url)) throw new InvalidDataException();
                // The URL is handed to the shell, which opens it in the default handler for https.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                response = new { ok = true };
            }
            else if (action == "returnOrder")
            {
                string returnPath = Path.Combine(directory, "payment-return.txt"), order = "";
                // Deleting after reading makes each stored order available to one request only.
                if (File.Exists(returnPath)) { order = File.ReadAllText(returnPath); File.Delete(returnPath); }
                // An empty, missing or malformed file yields order "" with ok still true.
                if (!Regex.IsMatch(order, "^[a-f0-9]{32}$")) order = "";
                response = new { ok = true, order = order };
            }
            else throw new InvalidDataException();
        }
        catch
        {
            // Every failure, including a bad length, bad JSON, an unknown action or a rejected
            // URL, gets this same reply.
            response = new { ok = false, message = "The payment browser could not be opened. Restart the updated launcher and try again." };
        }
        byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(response));
        Stream output = Console.OpenStandardOutput();
        // The reply uses the same framing: a 4-byte length in machine order, then the UTF-8 JSON
        // body.
        output.Write(BitConverter.GetBytes(body.Length), 0, 4);
        output.Write(body, 0, body.Length);
        output.Flush();
    }
}
