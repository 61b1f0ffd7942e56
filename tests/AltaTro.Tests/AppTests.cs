/*
 * Checks how App's idle handler drains its task queue. Hook attaches App's handlers to a host it
 * builds from a document. Tasks are then queued against two projects by their hash codes, plus one
 * with no document key. Idling is raised, and then a document close.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Xunit;

namespace AltaTro.Tests
{
    public class AppTests
    {
        /// <summary>OnStartup hooks these after the WPF ribbon, which cannot load here.</summary>
        static void Hook(App app, UIControlledApplication host)
        {
            // The handlers are bound by method name, so renaming UiApp_Idling or
            // ControlledApplication_DocumentClosed makes CreateDelegate throw ArgumentException
            // when the test runs.
            host.Idling += (EventHandler<IdlingEventArgs>)Delegate.CreateDelegate(typeof(EventHandler<IdlingEventArgs>), app, "UiApp_Idling");
            host.ControlledApplication.DocumentClosed += (EventHandler<DocumentClosedEventArgs>)Delegate.CreateDelegate(
                typeof(EventHandler<DocumentClosedEventArgs>), app, "ControlledApplication_DocumentClosed");
        }

        [Fact]
        public void IdlingRunsOneTaskACallCommonFirstAndDropsAClosedDocumentsQueue()
        {
            var active = Host.NewProject();
            var other = Host.NewProject();
            var host = new UIControlledApplication(new UIApplication(active));
            Hook(new App(), host);
            var ran = new List<string>();
            // Queue keys are the document's GetHashCode, so the test has to use the same key that
            // the close handler removes.
            App.AddTask(a => ran.Add("active " + (a.ActiveUIDocument.Document == active)), active.GetHashCode());
            App.AddTask(a => ran.Add("other"), other.GetHashCode());
            App.AddTask(a => ran.Add("common"));

            host.RaiseIdling();
            Assert.Equal(new[] { "common" }, ran);
            host.RaiseIdling();
            host.RaiseIdling();
            // After three idles only the common task and the active document's task have run; the
            // task for the inactive document stays queued.
            Assert.Equal(new[] { "common", "active True" }, ran);

            host.ControlledApplication.RaiseDocumentClosed(other);
            Assert.False(App.Tasks.ContainsKey(other.GetHashCode()));
        }
    }
}
