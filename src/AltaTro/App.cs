/*
 * Registers the add-in with Revit. At startup it builds the Caltetra ribbon panel, whose buttons
 * start the command classes below, and hooks the Idling and DocumentClosed events. Work that needs
 * a UIApplication is queued with AddTask into Tasks, and the Idling handler runs at most one
 * queued action per idle event, common tasks first and then those of the active document. The
 * first queued task is the update check, which compares a remote version text with the assembly
 * file version captured while the panel was built. The import and export commands open WPF dialogs
 * owned by the Revit main window, while the page commands open web pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Media.Imaging;
using System.Net;
using TorbeLor.Core;
using RevitUtils;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.Attributes;

using Autodesk.Windows;
using Autodesk.Internal;
using Autodesk.Internal.InfoCenter;

using System.Reflection;
using System.Diagnostics;

namespace AltaTro
{
    public class App : IExternalApplication
    {
        /// <summary>
        /// Key of the queue for tasks not bound to any document. The Tasks initializer creates this
        /// queue up front, so the Idling handler can index it directly without a lookup check.
        /// </summary>
        const int CommonTasksId = -1;
        /// <summary>
        /// Revit version number parsed at startup. It stays -1 until OnStartup runs, and becomes 0
        /// if the version text is not an integer, because TryParse resets its out value on failure.
        /// </summary>
        internal static int RvtVer = -1;
        /// <summary>
        /// Assembly file version, set in AddPanel. CheckForUpdates strips its last component before
        /// comparing it with the remote version.
        /// </summary>
        internal static string AssemblyVer = "";
        /// <summary>
        /// Queued actions per document key, drained one per idle event by UiApp_Idling. No locking
        /// is used around the dictionary or its queues.
        /// </summary>
        internal static Dictionary<int, Queue<Action<UIApplication>>> Tasks = new Dictionary<int, Queue<Action<UIApplication>>>()
        {
            {CommonTasksId,new Queue<Action<UIApplication>>() }
        };

        internal static PaintEEHandler PaintEE;
        /// <summary>
        /// The order matters here: AddPanel sets AssemblyVer, which the queued update check reads,
        /// and the Idling subscription must exist for that queued task to ever run.
        /// </summary>
        public Result OnStartup(UIControlledApplication uiApp)
        {
            Int32.TryParse(uiApp.ControlledApplication.VersionNumber, out RvtVer);
            AddPanel(uiApp);
            uiApp.Idling += UiApp_Idling;
            uiApp.ControlledApplication.DocumentClosed += ControlledApplication_DocumentClosed;
            AddTask(CheckForUpdates);
            PaintEE = new PaintEEHandler();
            return Result.Succeeded;
        }


        /// <summary>
        /// Appends an action to the queue for docId, creating that queue on first use. Without a
        /// docId the action goes to the common queue, which runs before any document queue. Actions
        /// run later on an idle event, not at call time.
        /// </summary>
        public static void AddTask(Action<UIApplication> t, int docId = CommonTasksId)
        {
            Queue<Action<UIApplication>> taskQueue;
            if (!Tasks.TryGetValue(docId, out taskQueue))
            {
                taskQueue = new Queue<Action<UIApplication>>();
                Tasks[docId] = taskQueue;
            }
            taskQueue.Enqueue(t);
        }
        /// <summary>
        /// Drops the whole queue for the closed document, discarding any actions still pending for
        /// it.
        /// </summary>
        private void ControlledApplication_DocumentClosed(object sender, Autodesk.Revit.DB.Events.DocumentClosedEventArgs e)
        {
            Tasks.Remove(e.DocumentId);
        }

        private void UiApp_Idling(object sender, IdlingEventArgs e)
        {
            // sender is always UIApplication here
            var uiApp = sender as UIApplication;
            // if a project is not OPEN
            // e.g. copy/open/rename workflow
            if (uiApp.ActiveUIDocument == null) return;

            // Check the COMMON TASKS
            var commonTasks = Tasks[CommonTasksId];
            // Only one action runs per idle event, so a long queue is spread over many idle
            // cycles. Document tasks wait until the common queue is empty.
            if (commonTasks.Count > 0)
            {
                var t = commonTasks.Dequeue();
                t.Invoke(uiApp);
            }
            else
            {
                // Document queues are looked up by the hash code of the active document, so a
                // queued action runs only while a document with that key is active.
                var docId = uiApp.ActiveUIDocument.Document.GetHashCode();
                Queue<Action<UIApplication>> taskQueue;
                if (!Tasks.TryGetValue(docId, out taskQueue))
                    return;
                // An existing but empty queue is left in the dictionary rather than removed.
                if (taskQueue.Count == 0)
                    return;
                var t = taskQueue.Dequeue();
                t.Invoke(uiApp);
            }
        }

        /// <summary>
        /// Builds the ribbon panel and records AssemblyVer. Every button points at dllPath plus a
        /// command class name, which Revit resolves when the button is clicked.
        /// </summary>
        private void AddPanel(UIControlledApplication uiApp)
        {
            string panelName = "Caltetra";
            RibbonPanel normPan = null;
            // CreateRibbonPanel throws when a panel with this name already exists, so the catch
            // reuses the existing panel with that name instead.
            try
            { normPan = uiApp.CreateRibbonPanel(panelName); }
            catch { normPan = uiApp.GetRibbonPanels().FirstOrDefault(p => p.Name == panelName); }

            var assm = System.Reflection.Assembly.GetExecutingAssembly();
            var dllPath = assm.Location;

            // Single throws unless the assembly carries exactly one AssemblyFileVersionAttribute.
            var vfAttr = assm.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), true).Single() as AssemblyFileVersionAttribute;
            AssemblyVer = vfAttr.Version;

            // Icons must be compiled as Resource items under Resources/ in the AltaTro assembly.
            var root = "pack://application:,,,/AltaTro;component/Resources/";

            #region Caltetra Ribbon items
            PushButtonData imptO = new PushButtonData("Import_Btn",
                                                  "Import",
                                                  dllPath,
                                                  typeof(ImportCommand).FullName)
            {
                LargeImage = new BitmapImage(new Uri(root + "icon32.png")),
                Image = new BitmapImage(new Uri(root + "icon16.png")),
                ToolTip = "Importér en zip-filpakke fra Caltetra."
            };

            var marketO = new PushButtonData("Market_Btn",
                                                  "Last ned data",
                                                  dllPath,
                                                  typeof(MarketCommand).FullName)
            {
                LargeImage = new BitmapImage(new Uri(root + "etorg32.png")),
                Image = new BitmapImage(new Uri(root + "etorg16.png")),
                ToolTip = "Last ned e-Torg zip-pakker."
            };
            

            var hlpO = new PushButtonData("Help_Btn",
                                                  "Hjelp",
                                                  dllPath,
                                                  typeof(HelpCommand).FullName)
            {
                LargeImage = new BitmapImage(new Uri(root + "etorg32.png")),
                Image = new BitmapImage(new Uri(root + "etorg16.png")),
                ToolTip = "Gå til ressurssenteret."
            };

            // create split button
            var panelSplit = new SplitButtonData("Caltetra_SB", "Caltetra");

            // get the pull down button
            var caltetraPulldown = normPan.AddItem(panelSplit) as SplitButton;
            // Turning synchronization off keeps the split button's face fixed on its first item
            // instead of switching to the last one clicked.
            caltetraPulldown.IsSynchronizedWithCurrentItem = false;
            caltetraPulldown.AddPushButton(imptO);
            caltetraPulldown.AddPushButton(marketO);
            caltetraPulldown.AddPushButton(hlpO);
            normPan.AddSeparator();

            var editBldgButO = new PushButtonData("make_editable",
                                                  "Rediger bygg",
                                                  dllPath,
                                                  typeof(EditCommand).FullName)
            {
                Image = new BitmapImage(new Uri(root + "editIcon16.png")),
                ToolTip = "Gjør en bygning eller objekt redigerbart slik at bygningsdeler kan slettes og tilegnes materialer."
            };

            var paintFacesButO = new PushButtonData("paint_faces",
                                                    "Tekstur på Faces",
                                                    dllPath,
                                                    typeof(PaintFacesCommand).FullName)
            {
                Image = new BitmapImage(new Uri(root + "paintFaceIcon16.png")),
                ToolTip = "Legg et material på en face etter at objektet er gjort redigerbart."
            };

            var deltfacesButO = new PushButtonData("delete_faces",
                                                   "Slett Faces",
                                                   dllPath,
                                                   typeof(DeleteFacesCommand).FullName)
            {
                Image = new BitmapImage(new Uri(root + "delFaceIcon16.png")),
                ToolTip = "Slett deler av en bygning eller et objekt."
            };

            // Places three small-image buttons stacked in one ribbon column.
            normPan.AddStackedItems(editBldgButO, paintFacesButO, deltfacesButO);

            normPan.AddSeparator();


            var exportButO = new PushButtonData("export_proj",
                                                "Byggesaks-\nBIM Export",
                                                dllPath,
                                                typeof(ExportCommand).FullName)
            {
                Image = new BitmapImage(new Uri(root + "exportIcon16.png")),
                LargeImage = new BitmapImage(new Uri(root + "exportIcon32.png")),

                ToolTip = "Eksporterer en IFC-fil med matrikkelinformasjon og geografisk informasjon slik at bygningen lettere kan tolkes og benyttes i en byggesak. Dette er første versjon og tilfredsstiller påkrevde felter fra DiBK."
            };

            // Starts the same ExportCommand class as exportButO; only the label, the icons and the
            // tooltip differ.
            var exportButO2 = new PushButtonData("export_proj2",
                                                "BIM Sol-\nforhold",
                                                dllPath,
                                                typeof(ExportCommand).FullName)
            {
                Image = new BitmapImage(new Uri(root + "sunExportIcon16.png")),
                LargeImage = new BitmapImage(new Uri(root + "sunExportIcon32.png")),

                ToolTip = "Når du eksporterer et bygg med denne funksjonen, kan du via vår solforholdsfunksjon se det nye bygget i sammenheng med andre bygninger og terreng i hele Norge."
            };
            // Added before exportButO, so it appears first on the panel.
            normPan.AddItem(exportButO2);
            normPan.AddItem(exportButO);

            var docsButO = new PushButtonData("docs_link",
                                                "eByggesøk\nProff",
                                                dllPath,
                                                typeof(DocsCommand).FullName)
            {
                Image = new BitmapImage(new Uri(root + "docs16.png")),
                LargeImage = new BitmapImage(new Uri(root + "docs32.png")),

                ToolTip = "eByggesøk er en veileder som hjelper deg med både utfylling og innsending av din digitale søknad. Vi guider deg igjennom en jungel av begreper og skjemaer og veileder deg helt fra du lurer på om du trenger å søke, til en ferdig innsendt byggesøknad og ferdigattest."
            };
            normPan.AddItem(docsButO);

            
            #endregion
        }
        public Result OnShutdown(UIControlledApplication application)
        {
            // Detaches the handlers added in OnStartup; tasks still left in Tasks are never run.
            application.Idling -= UiApp_Idling;
            application.ControlledApplication.DocumentClosed -= ControlledApplication_DocumentClosed;

            return Result.Succeeded;
        }
        /// <summary>
        /// Runs as the first common task on an idle event. Network or download errors are swallowed
        /// and leave versionNumber null, which ends the check silently. Version parsing lies
        /// outside the try.
        /// </summary>
        public void CheckForUpdates(UIApplication a)
        {
            var url = @"https://downloads.example/demodata/";
            var name = "AltaTro.exe";
            var versionNameInfo = "versioninfo.txt";

            string versionNumber = null;
            try
            {
                using (var client = new WebClient())
                {
                    var content = client.DownloadString(url + versionNameInfo);
                    // Takes the first line starting with "revit" and uses the rest of that line,
                    // trimmed, as the remote version: a line "revit 2.1.0" gives "2.1.0".
                    foreach (var l in content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (l.StartsWith("revit"))
                        {
                            versionNumber = l.Substring(5).Trim();
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
            if (string.IsNullOrWhiteSpace(versionNumber))
                return;
            var version = new Version(versionNumber);
            var local = new Version(AssemblyVer.Substring(0, AssemblyVer.LastIndexOf('.')));

            // Only tell me there is an update, but don't update
            if (version <= local)
                return;

            ShowRvtBalloonTip("Caltetra", "New version available! Click here to download '" + versionNumber + "'", url + name);
        }

        /// <summary>
        /// Shows a notification balloon in Revit's InfoCenter. With a non-blank url, the item is
        /// marked new and favorite, and clicking it opens the url via Process.Start. Without a url
        /// it only displays the text.
        /// </summary>
        internal static void ShowRvtBalloonTip(string Title, string text, string url = "")
        {
            var res = new ResultItem();
            res.Category = Title;
            res.Title = text;
            if (!string.IsNullOrWhiteSpace(url))
            {
                res.Uri = new Uri(url);
                res.IsFavorite = true;
                res.IsNew = true;

                res.ResultClicked += (s, e) =>
                {
                    ResultItem item = s as ResultItem;
                    if (item != null)
                        Process.Start(item.Uri.AbsoluteUri);
                };
            }

            Autodesk.Windows.ComponentManager.InfoCenterPaletteManager.ShowBalloon(res);
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class ExportCommand : BaseCommand
    {
        /// <summary>
        /// Family documents are rejected with a message for Revit to show.
        /// ParameterLookup.PrepareParameters runs before the export model is built from the
        /// document.
        /// </summary>
        public override Result MainCommand(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var doc = commandData.Application.ActiveUIDocument.Document;
            if (doc.IsFamilyDocument)
            {
                message = "Please use a project document";
                return Result.Cancelled;
            }

            ParameterLookup.PrepareParameters(doc);
            var vm = new ExportWinVM(new ExportWinModel(doc));

            var win = new ExportWin() { DataContext = vm };
            var hndl = new System.Windows.Interop.WindowInteropHelper(win);
            // Owning the dialog by the Revit main window keeps it above Revit. ShowDialog blocks
            // until the dialog closes, and the command reports success whatever the dialog result
            // is.
            hndl.Owner = commandData.Application.MainWindowHandle;
            win.ShowDialog();

            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class ImportCommand : BaseCommand
    {
        /// <summary>
        /// Uses the same family-document guard and parameter setup as ExportCommand, but opens the
        /// import window.
        /// </summary>
        public override Result MainCommand(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var doc = commandData.Application.ActiveUIDocument.Document;
            if (doc.IsFamilyDocument)
            {
                message = "Please use a project document";
                return Result.Cancelled;
            }

            ParameterLookup.PrepareParameters(doc);
            var vm = new MainVM(new MainModel(doc));
            var win = new MainWin() { DataContext = vm };
            var hndl = new System.Windows.Interop.WindowInteropHelper(win);
            hndl.Owner = commandData.Application.MainWindowHandle;
            win.ShowDialog();

            return Result.Succeeded;
        }
    }

    /// <summary>
    /// Opens a web page in the default browser; each ribbon link names its page.
    /// </summary>
    public abstract class PageCommand : BaseCommand
    {
        /// <summary>
        /// Address handed to CoreUtils.OpenURL, which passes it to Process.Start.
        /// </summary>
        protected abstract string Url { get; }
        public override Result MainCommand(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            CoreUtils.OpenURL(Url);
            return Result.Succeeded;
        }
    }

    /// <summary>
    /// Uses ReadOnly transaction mode, because opening a page changes nothing in the model.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class MarketCommand : PageCommand
    {
        protected override string Url => "https://etorg.example/";
    }

    [Transaction(TransactionMode.ReadOnly)]
    public class HelpCommand : PageCommand
    {
        protected override string Url => "https://ressurssenter.example/";
    }

    [Transaction(TransactionMode.ReadOnly)]
    public class DocsCommand : PageCommand
    {
        protected override string Url => "https://ebyggesok.example/";
    }
}
