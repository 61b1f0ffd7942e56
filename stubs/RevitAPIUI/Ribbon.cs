// Stand-in for Revit's UI API (RevitAPIUI.dll): the ribbon keeps the panels and buttons the add-in adds.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.UI
{
    public abstract class RibbonItemData
    {
        public string Name { get; }
        public string Text { get; }
        public string ToolTip { get; set; }
        protected RibbonItemData(string name, string text) { Name = name; Text = text; }
    }

    public class PushButtonData : RibbonItemData
    {
        public string AssemblyName { get; }
        public string ClassName { get; }
        /// <summary>The button's images; Revit takes WPF image sources.</summary>
        public object Image { get; set; }
        public object LargeImage { get; set; }

        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }
    }

    public class SplitButtonData : RibbonItemData
    {
        public SplitButtonData(string name, string text) : base(name, text) { }
    }

    public class RibbonItem
    {
        public string Name { get; }
        public string ItemText { get; }
        internal RibbonItem(RibbonItemData data) { Name = data.Name; ItemText = data.Text; }
    }

    public class PushButton : RibbonItem
    {
        public string ClassName { get; }
        internal PushButton(PushButtonData data) : base(data) { ClassName = data.ClassName; }
    }

    public class SplitButton : RibbonItem
    {
        private readonly List<PushButton> buttons = new List<PushButton>();
        public bool IsSynchronizedWithCurrentItem { get; set; } = true;
        internal SplitButton(SplitButtonData data) : base(data) { }

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            var button = new PushButton(buttonData);
            buttons.Add(button);
            return button;
        }

        public IList<PushButton> GetItems() => buttons.ToList();
    }

    /// <summary>A separator is kept as a null item.</summary>
    public class RibbonPanel
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();
        public string Name { get; }
        internal RibbonPanel(string name) { Name = name; }

        /// <summary>
        /// Item data other than PushButtonData or SplitButtonData fails on the cast here. Revit
        /// panels also accept pulldown buttons, combo boxes and text boxes.
        /// </summary>
        private static RibbonItem Make(RibbonItemData data) =>
            data is PushButtonData push ? new PushButton(push) : (RibbonItem)new SplitButton((SplitButtonData)data);

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            var item = Make(itemData);
            items.Add(item);
            return item;
        }

        public void AddSeparator() { items.Add(null); }

        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2, RibbonItemData item3)
        {
            var stacked = new[] { item1, item2, item3 }.Select(Make).ToList();
            items.AddRange(stacked);
            return stacked;
        }

        public IList<RibbonItem> GetItems() => items.ToList();
    }
}
