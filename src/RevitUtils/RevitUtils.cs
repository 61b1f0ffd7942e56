/*
 * Base classes that wrap Revit external events and external commands so that each run is logged to
 * a FileLog and exceptions are logged instead of escaping to Revit. Subclasses supply MainExecute
 * or MainCommand.
 */
using System;

using TorbeLor.Core;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;



namespace RevitUtils
{
    public abstract class BaseExtEvent : IExternalEventHandler
    {
        public static FileLog Log = new FileLog("Revit");
        private readonly ExternalEvent mainEvent;
        private bool LogTheFirstTime = true;

        private bool LogStartAndEnd = false;
        /// <summary>
        /// Creates the ExternalEvent bound to this handler; Raise queues it so that Revit calls
        /// Execute later.
        /// </summary>
        public BaseExtEvent(bool logStartEnd = true)
        {
            mainEvent = ExternalEvent.Create(this);
            LogStartAndEnd = logStartEnd;
        }

        public void Execute(UIApplication app)
        {
            Type t = GetType();
            // The start is logged on the first run even when logStartEnd is false, and after that
            // only when it is true.
            if (LogStartAndEnd || LogTheFirstTime)
            {
                LogTheFirstTime = false;
                Log.CommandStarted(t);
            }
            try
            {
                MainExecute(app);
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
            }
            if (LogStartAndEnd)
                Log.CommandFinished(t);
        }

        public string GetName() => GetType().Name;

        public ExternalEventRequest Raise() => mainEvent.Raise();

        public abstract void MainExecute(UIApplication app);
    }

    public abstract class BaseCommand : IExternalCommand
    {
        public static FileLog Log = new FileLog("Revit");

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var res = Result.Failed;
            Type t = GetType();
            Log.CommandStarted(t);
            try
            {
                // If MainCommand throws, the exception is logged and res stays Failed.
                res = MainCommand(commandData, ref message, elements);
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
            }
            Log.CommandFinished(t);
            return res;
        }

        public abstract Result MainCommand(ExternalCommandData commandData, ref string message, ElementSet elements);
    }
}
