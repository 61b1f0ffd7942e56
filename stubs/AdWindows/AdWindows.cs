// Stand-in for Revit's AdWindows.dll: the InfoCenter balloon. It prints the item.
using System;
using Autodesk.Internal.InfoCenter;

namespace Autodesk.Internal.InfoCenter
{
    public class ResultClickEventArgs : EventArgs { }

    public class ResultItem
    {
        public string Category { get; set; }
        public string Title { get; set; }
        public Uri Uri { get; set; }
        public bool IsFavorite { get; set; }
        public bool IsNew { get; set; }
        public event EventHandler<ResultClickEventArgs> ResultClicked;

        /// <summary>The user clicks the balloon.</summary>
        public void Click() => ResultClicked?.Invoke(this, new ResultClickEventArgs());
    }
}

namespace Autodesk.Windows
{
    public class InfoCenterPaletteManager
    {
        public void ShowBalloon(ResultItem resultItem)
        {
            // Prints one console line where Revit shows a clickable InfoCenter balloon.
            Console.WriteLine($"[{resultItem.Category}] {resultItem.Title} {resultItem.Uri}");
        }
    }

    public static class ComponentManager
    {
        public static InfoCenterPaletteManager InfoCenterPaletteManager { get; } = new InfoCenterPaletteManager();
    }
}
