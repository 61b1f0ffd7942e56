// Does Revit's part here, and no more: reads AltaTro.addin, starts the App it names on the Revit
// stand-in (stubs/), idles once, runs the command class named on the command line on a new project
// the way Revit runs a ribbon button, and shuts the add-in down. A failing step is reported the way
// Revit reports a failing add-in, and the next step runs.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

static class Program
{
    static void Main(string[] args)
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        var addIn = XDocument.Load(Path.Combine(dir, "AltaTro.addin")).Root.Element("AddIn");
        var assembly = Assembly.LoadFrom(Path.Combine(dir, addIn.Element("Assembly").Value));
        var app = (IExternalApplication)Activator.CreateInstance(assembly.GetType(addIn.Element("FullClassName").Value));

        var doc = new Application().NewProjectDocument(null);
        var uiApp = new UIApplication(doc);
        var host = new UIControlledApplication(uiApp);

        Step("OnStartup", () => app.OnStartup(host));
        foreach (var panel in host.GetRibbonPanels())
        {
            Console.WriteLine($"Ribbon panel '{panel.Name}':");
            foreach (var item in panel.GetItems())
                Console.WriteLine(item == null ? "  ----" : $"  {item.ItemText.Replace('\n', ' ')} ({(item as PushButton)?.ClassName ?? string.Join(", ", ((SplitButton)item).GetItems().Select(b => b.ClassName))})");
        }
        Step("Idling", () => { host.RaiseIdling(); return Result.Succeeded; });

        if (args.Length > 0)
        {
            // Revit finds a button's class by its full name; a bare name is taken in App's namespace.
            var type = assembly.GetType(args[0]) ?? assembly.GetType(app.GetType().Namespace + "." + args[0]);
            if (type == null)
                Console.WriteLine($"No command class '{args[0]}' in {assembly.GetName().Name}.");
            else
                Step(type.Name, () =>
                {
                    string message = "";
                    var result = ((IExternalCommand)Activator.CreateInstance(type)).Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
                    if (!string.IsNullOrEmpty(message))
                        Console.WriteLine($"{type.Name} message: {message}");
                    return result;
                });
        }
        Step("OnShutdown", () => app.OnShutdown(host));
    }

    static void Step(string name, Func<Result> step)
    {
        try
        {
            Console.WriteLine($"{name}: {step()}");
        }
        catch (Exception e)
        {
            Console.WriteLine($"{name} failed: the add-in threw {e.GetType().FullName}: {e.Message}");
        }
    }
}
