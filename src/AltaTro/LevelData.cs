/*
 * Holds one building-story level for the export window: the Revit level Id, its name and
 * elevation, editable gross and net areas, and the floor label EtajseNum with a check on its
 * format.
 */
using Autodesk.Revit.DB;
using System.Text.RegularExpressions;
using Core = TorbeLor.Core;

namespace AltaTro
{
    public class LevelData : Core.NotifierBase
    {
        internal ElementId Id;
        public string Name { get; }
        public double Elevation { get; }
        public double Bruttoareal
        {
            get { return grossPlannedArea; }
            set { SetNotify(ref grossPlannedArea, value); }
        }
        public double Bruksareal
        {
            get { return netPlannedArea; }
            set { SetNotify(ref netPlannedArea, value); }
        }
        private double grossPlannedArea = 0;
        private double netPlannedArea = 0;
        private string etajseNum = "";
        public bool IsEtajseNumBad
        {
            get
            {
                // The pattern is not anchored, so the label passes if any part of it is H, K, L or
                // U followed by two digits. For example "H01" passes, while "H1" and "" fail.
                return !Regex.IsMatch(etajseNum, @"(H|K|L|U)\d{2}"); 
            }
        }
        public string EtajseNum
        {
            get { return etajseNum; }
            set { SetNotify(ref etajseNum, value);
                // The notice is raised on every set so that ExportWinVM can refresh
                // AreLvlNamesBad.
                NotifyPropertyChanged(nameof(IsEtajseNumBad));
            }
        }
        public LevelData(string name, double pe)
        {
            Name = name;
            Elevation = pe;
        }
    }
}
