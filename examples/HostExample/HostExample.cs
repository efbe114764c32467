// The CAD host's part for the add-in 002_InventorConnect, and no more: makes the stand-in host
// (stubs/Inventor), creates InventorConnectAddInServer with an add-in site, calls Activate, prints
// what the host shows, and calls Deactivate when its input ends.
using System;

class HostExample
{
    static void Main()
    {
        Inventor.Application app = new Inventor.Application();
        InventorConnect.InventorConnectAddInServer server = new InventorConnect.InventorConnectAddInServer();
        app.ApplicationAddIns.Add(server);

        server.Activate(new Inventor.ApplicationAddInSite(app), true);
        Print(app, "after Activate");

        Console.In.ReadToEnd();
        server.Deactivate();
        Print(app, "after Deactivate");
    }

    static void Print(Inventor.Application app, string when)
    {
        Console.WriteLine("Host " + app.SoftwareVersion.DisplayVersion + ", " + when + ":");
        foreach (Inventor.ApplicationAddIn addIn in app.ApplicationAddIns)
            Console.WriteLine("  add-in " + addIn.ClassIdString + (addIn.Hidden ? " hidden" : " listed"));
        foreach (Inventor.WebBrowserDialog dialog in app.WebBrowserDialogs)
            Console.WriteLine("  dialog " + dialog.InternalName + (dialog.Visible ? " shown at " : " hidden at ") + dialog.Url);
        foreach (Inventor.DockableWindow window in app.UserInterfaceManager.DockableWindows)
            Console.WriteLine("  panel " + window.InternalName + (window.Visible ? " shown" : " hidden"));
    }
}
