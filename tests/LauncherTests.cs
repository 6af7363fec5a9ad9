/*
 * Runs the launcher and checks the results. Wrong payment links leave no return file, while the
 * correct link's order is answered through returnOrder. Registration writes the manifest and the
 * Chrome and protocol keys, and FocusExisting focuses the right X11 window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Xunit;

public class LauncherTests
{
    /// <summary>
    /// These Xlib calls read back which window has keyboard focus and its title, so this test needs
    /// a running X display.
    /// </summary>
    [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] static extern int XGetInputFocus(IntPtr display, out IntPtr focus, out int revert);
    [DllImport("libX11.so.6")] static extern int XFetchName(IntPtr display, IntPtr window, out IntPtr name);

    const string User = @"HKEY_CURRENT_USER\Software\";

    [Fact]
    public void PaymentReturnReachesTheHost()
    {
        string path = Path.Combine(BridgeTests.Folder, "payment-return.txt");
        File.Delete(path);
        // The three rejected links are the wrong scheme, the order in upper case, and another
        // number.
        foreach (string argument in new[] { "https://payment/" + BridgeTests.Order, "elbebex://payment/" + BridgeTests.Order.ToUpper(), "elbebex://payment/0123" })
        {
            BridgeTests.Run("Launcher.exe", argument);
            Assert.False(File.Exists(path));
        }
        BridgeTests.Run("Launcher.exe", "elbebex://payment/" + BridgeTests.Order);
        Assert.Equal("{\"ok\":true,\"order\":\"" + BridgeTests.Order + "\"}", BridgeTests.Send("{\"action\":\"returnOrder\"}"));
    }

    [Fact]
    public void RegisterWritesTheManifestAndKeys()
    {
        string folder = BridgeTests.Folder, manifest = Path.Combine(folder, "PaymentBridge.json");
        File.Delete(manifest);
        // The manifest is deleted first, so its content must come from this run.
        BridgeTests.Run("Launcher.exe", "");
        Assert.Equal("{\"name\":\"com.elbebex.payments\",\"description\":\"ElbeBex PayPal checkout\",\"path\":\"" + Path.Combine(folder, "PaymentBridge.exe") +
            "\",\"type\":\"stdio\",\"allowed_origins\":[\"" + PaymentBridge.ExtensionOrigin + "\"]}", File.ReadAllText(manifest));
        Assert.Equal(manifest, Registry.GetValue(User + @"Google\Chrome\NativeMessagingHosts\com.elbebex.payments", "", null));
        // An empty "URL Protocol" value marks the elbebex key as a URL scheme handler.
        Assert.Equal("", Registry.GetValue(User + @"Classes\elbebex", "URL Protocol", null));
        Assert.Equal("\"" + Path.Combine(folder, "Launcher.exe") + "\" \"%1\"", Registry.GetValue(User + @"Classes\elbebex\shell\open\command", "", null));
    }

    [Fact]
    public void FocusExistingBringsTheElbeBexWindowForward()
    {
        // Both titles contain ElbeBex, but the test expects only "ElbeBex Shop" to get focus.
        using (Process other = Process.Start("xmessage", "-title \"Shop ElbeBex\" ElbeBex"))
        using (Process shop = Process.Start("xmessage", "-title \"ElbeBex Shop\" ElbeBex"))
        {
            // This polls up to 100 times at 100 ms, about 10 seconds, while the windows appear.
            for (int i = 0; i < 100 && !PaymentBridge.FocusExisting("/usr/bin/xmessage"); i++) Thread.Sleep(100);
            IntPtr display = XOpenDisplay(IntPtr.Zero), focus, name;
            int revert;
            XGetInputFocus(display, out focus, out revert);
            XFetchName(display, focus, out name);
            Assert.Equal("ElbeBex Shop", Marshal.PtrToStringAnsi(name));
            // A different browser path matches no window.
            Assert.False(PaymentBridge.FocusExisting("/usr/bin/xterm"));
            shop.Kill();
            shop.WaitForExit();
            // With the shop window gone, "Shop ElbeBex" alone still fails to match.
            Assert.False(PaymentBridge.FocusExisting("/usr/bin/xmessage"));
            other.Kill();
        }
    }
}
