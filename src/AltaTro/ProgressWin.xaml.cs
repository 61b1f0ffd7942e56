using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace AltaTro {
    /// <summary>
    /// Progress window shown during the synchronous import; one step per imported file.
    /// </summary>
    public partial class ProgressWin : Window {
        static ProgressWin instance;

        public ProgressWin() {
            InitializeComponent();
        }

        public static void Setup(IEnumerable<NkTask> tasks, Point centre) {
            Complete();
            int steps = 0;
            foreach(var t in tasks) {
                if(t.IsChecked == false) continue;
                // A group without a file of its own counts one step per checked subtask.
                if(string.IsNullOrWhiteSpace(t.ResourcePath) && t.HasSubTasks)
                    steps += t.Subtasks.Count(s => s.IsChecked == true);
                else
                    steps++;
            }
            // With no steps nothing would ever close the window, so none is shown.
            if(steps == 0) return;
            var win = new ProgressWin { WindowStartupLocation = WindowStartupLocation.Manual };
            win.Bar.Maximum = steps;
            if(double.IsNaN(centre.X) || double.IsNaN(centre.Y))
                win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            else {
                win.Left = centre.X - win.Width / 2;
                win.Top = centre.Y - win.Height / 2;
            }
            win.Closed += (s, e) => { if(instance == s) instance = null; };
            instance = win;
            win.Show();
            win.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => { }));
        }

        public static void Increment() {
            if(instance == null) return;
            instance.Bar.Value += 1;
            // Lets the bar repaint while the import keeps the UI thread busy.
            instance.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => { }));
            if(instance != null && instance.Bar.Value >= instance.Bar.Maximum)
                Complete();
        }

        public static void Complete() {
            if(instance == null) return;
            var win = instance;
            instance = null;
            win.Close();
        }
    }
}
