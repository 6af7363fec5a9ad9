using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class BridgeTests
{
    internal static readonly string Folder = Path.GetDirectoryName(typeof(PaymentBridge).Assembly.Location);
    /// <summary>
    /// The bridge answers only when started with exactly this origin followed by the parent-window
    /// flag.
    /// </summary>
    const string Origin = PaymentBridge.ExtensionOrigin + " --parent-window=0";
    const string Refused = "{\"ok\":false,\"message\":\"The payment browser could not be opened. Restart the updated launcher and try again.\"}";
    internal const string Order = "0123456789abcdef0123456789abcdef";
    const string PayPal = "https://www.paypal.com/checkoutnow";

    /// <summary>
    /// Stdin is closed before output is read so the child sees end of input, and output is drained
    /// fully before waiting for exit.
    /// </summary>
    internal static byte[] Run(string exe, string arguments, params byte[] input)
    {
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, exe) + "\" " + arguments)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        using (Process process = Process.Start(start))
        {
            process.StandardInput.BaseStream.Write(input, 0, input.Length);
            process.StandardInput.Close();
            var output = new MemoryStream();
            process.StandardOutput.BaseStream.CopyTo(output);
            process.WaitForExit();
            return output.ToArray();
        }
    }

    /// <summary>
    /// The frame is a four-byte length in host byte order followed by UTF-8 JSON. The size is
    /// passed separately so tests can declare lengths that disagree with the body.
    /// </summary>
    static byte[] Frame(int size, string json = "")
    {
        return BitConverter.GetBytes(size).Concat(Encoding.UTF8.GetBytes(json)).ToArray();
    }

    static string Reply(byte[] input)
    {
        byte[] reply = Run("PaymentBridge.exe", Origin, input);
        // The reply's length prefix must equal the number of bytes that follow it.
        Assert.Equal(reply.Length - 4, BitConverter.ToInt32(reply, 0));
        return Encoding.UTF8.GetString(reply, 4, reply.Length - 4);
    }

    internal static string Send(string json)
    {
        // The character count equals the byte count only for ASCII JSON.
        return Reply(Frame(json.Length, json));
    }

    [Fact]
    public void PingAnswersTheVersion()
    {
        Assert.Equal("{\"ok\":true,\"version\":\"1.5.0\"}", Send("{\"action\":\"ping\"}"));
    }

    [Fact]
    public void ReturnOrderHandsOverAndDeletesTheOrder()
    {
        string path = Path.Combine(Folder, "payment-return.txt");
        File.WriteAllText(path, Order);
        Assert.Equal("{\"ok\":true,\"order\":\"" + Order + "\"}", Send("{\"action\":\"returnOrder\"}"));
        Assert.False(File.Exists(path));
        // An uppercase order is not handed over, and the reply carries an empty order.
        File.WriteAllText(path, Order.ToUpper());
        Assert.Equal("{\"ok\":true,\"order\":\"\"}", Send("{\"action\":\"returnOrder\"}"));
    }

    [Fact]
    public void OpenRefusesAnotherUrl()
    {
        Assert.Equal(Refused, Send("{\"action\":\"open\",\"url\":\"https://example.com/checkoutnow\"}"));
    }

    [Fact]
    public void AllowedCheckoutRules()
    {
        Assert.True(PaymentBridge.AllowedCheckout("https://elbebex.online/payment-checkout.php?order=" + new string('f', 32) + "&launcher=1&key=" + new string('a', 64)));
        foreach (string host in new[] { "https://www.paypal.com", "https://www.sandbox.paypal.com" })
            foreach (string path in new[] { "/checkoutnow", "/webapps/hermes", "/cgi-bin/webscr" })
                Assert.True(PaymentBridge.AllowedCheckout(host + path + "?token=EC-1"));
        // Rejected: plain http, no www, an explicit port, user info, a fragment, a space or
        // backslash in the query, another path, and an overlong query.
        foreach (string url in new[] { PayPal.Replace("https", "http"), PayPal.Replace("www.", ""), PayPal.Replace(".com", ".com:8443"),
            PayPal.Replace("//", "//user@"), PayPal + "#top", PayPal + "? ", PayPal + "?\\", PayPal.Replace("checkoutnow", "signin"), PayPal + "?" + new string('a', 2048) })
            Assert.False(PaymentBridge.AllowedCheckout(url), url);
    }

    [Fact]
    public void AnotherCallerGetsNoReply()
    {
        byte[] ping = Frame(17, "{\"action\":\"ping\"}");
        // A foreign origin or an extra argument produces no output at all, not a refusal.
        Assert.Empty(Run("PaymentBridge.exe", "chrome-extension://other/", ping));
        Assert.Empty(Run("PaymentBridge.exe", Origin + " extra", ping));
    }

    [Fact]
    public void BadFramesAndActionsAreRefused()
    {
        Assert.Equal(Refused, Send("{\"action\":\"pay\"}"));
        // A zero-length frame and an oversized declared length with no body get the same refusal
        // as a failed open.
        Assert.Equal(Refused, Reply(Frame(0)));
        Assert.Equal(Refused, Reply(Frame(8193)));
    }
}
