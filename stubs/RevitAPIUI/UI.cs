// Stand-in for Revit's UI API (RevitAPIUI.dll): the host side that loads the add-in, its ribbon,
// commands, external events, Idling and picking. Plain behaviour written from AltaTro's calls; the
// host (a test or the example) says when Revit idles, closes a document or the user picks.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// <summary>A raised event runs its handler at the host's next Idling.</summary>
    public class ExternalEvent
    {
        private static readonly List<ExternalEvent> raised = new List<ExternalEvent>();
        private readonly IExternalEventHandler handler;
        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            if (raised.Contains(this))
                return ExternalEventRequest.Pending;
            raised.Add(this);
            return ExternalEventRequest.Accepted;
        }

        internal static void RunRaised(UIApplication app)
        {
            var due = raised.ToList();
            raised.Clear();
            foreach (var e in due)
                e.handler.Execute(app);
        }
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; }
        public ExternalCommandData(UIApplication application) { Application = application; }
    }

    public class UIDocument
    {
        public Document Document { get; }
        public Selection.Selection Selection { get; }
        public View ActiveView => Document.ActiveView;

        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection.Selection(document);
        }
    }

    public enum PostableCommand { Default3DView }

    public class RevitCommandId
    {
        public PostableCommand Command { get; }
        private RevitCommandId(PostableCommand command) { Command = command; }
        public static RevitCommandId LookupPostableCommandId(PostableCommand postableCommand) => new RevitCommandId(postableCommand);
    }

    public class UIApplication
    {
        public UIDocument ActiveUIDocument { get; }
        /// <summary>
        /// This is always zero here, whereas Revit gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;

        /// <summary>Revit with the document open and active, or with none when it is null.</summary>
        public UIApplication(Document activeDocument)
        {
            ActiveUIDocument = activeDocument == null ? null : new UIDocument(activeDocument);
        }

        /// <summary>Default3DView makes the document's 3D view the active view.</summary>
        public void PostCommand(RevitCommandId commandId)
        {
            var doc = ActiveUIDocument.Document;
            if (commandId.Command == PostableCommand.Default3DView)
                doc.ActiveView = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().First();
        }
    }

    public class UIControlledApplication
    {
        private readonly UIApplication app;
        private readonly List<RibbonPanel> panels = new List<RibbonPanel>();
        public ControlledApplication ControlledApplication { get; } = new ControlledApplication();
        public event EventHandler<IdlingEventArgs> Idling;

        public UIControlledApplication(UIApplication app) { this.app = app; }

        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            if (panels.Any(p => p.Name == panelName))
                throw new ArgumentException("A panel with this name already exists.");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels() => panels.ToList();

        /// <summary>Revit idles: raised external events run, then the Idling handlers.</summary>
        public void RaiseIdling()
        {
            ExternalEvent.RunRaised(app);
            Idling?.Invoke(app, new IdlingEventArgs());
        }
    }

    public static class TaskDialog
    {
        /// <summary>
        /// This writes the title and instruction to the console and reports success. Revit shows a
        /// modal dialog and returns the button that closed it.
        /// </summary>
        public static Result Show(string title, string mainInstruction)
        {
            Console.WriteLine($"[{title}] {mainInstruction}");
            return Result.Succeeded;
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, Face, Edge, PointOnElement }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection
    {
        /// <summary>The user's picks, one list for each PickObjects call, queued by the host.</summary>
        public static Queue<IList<Reference>> QueuedPicks { get; } = new Queue<IList<Reference>>();
        private readonly Document doc;
        internal Selection(Document doc) { this.doc = doc; }

        public ICollection<ElementId> GetElementIds() => doc.SelectedIds.ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            doc.SelectedIds.Clear();
            doc.SelectedIds.AddRange(elementIds);
        }

        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) =>
            PickObjects(objectType, null, statusPrompt);

        /// <summary>Picks the filter refuses are not taken; with no picks queued the user pressed Esc.</summary>
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            if (QueuedPicks.Count == 0)
                throw new Autodesk.Revit.Exceptions.OperationCanceledException();
            return QueuedPicks.Dequeue().Where(r => selectionFilter == null
                || (objectType == ObjectType.Element ? selectionFilter.AllowElement(doc.GetElement(r.ElementId))
                    : selectionFilter.AllowReference(r, r.GlobalPoint))).ToList();
        }
    }
}
