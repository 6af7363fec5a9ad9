/*
 * Registers the bridge with its own folder and path, saves any order ReturnOrder gives for a
 * single argument, then focuses an existing window for the configured browser.
 */
using System.Configuration;
using System.IO;
using System.Reflection;

internal static class Launcher
{
    static void Main(string[] args)
    {
        string launcher = Assembly.GetEntryAssembly().Location;
        string directory = Path.GetDirectoryName(launcher);
        PaymentBridge.Register(directory, launcher);
        string order = args.Length == 1 ? PaymentBridge.ReturnOrder(args[0]) : null;
        if (order != null) PaymentBridge.RememberReturn(directory, order);
        PaymentBridge.FocusExisting(ConfigurationManager.AppSettings["browser"]);
    }
}
