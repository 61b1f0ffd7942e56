/*
 * View model of the export window. It is filled by ExportWinModel.Populate in the constructor and
 * holds the building, address and level values the window edits. It enables the export command
 * only once a path is chosen and all entries are valid. Changes to levels flow up through
 * LvlData_PropertyChanged to keep AreLvlNamesBad and BebygdAreal current.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Core = TorbeLor.Core;
using System.Windows;

namespace AltaTro
{
    public class ExportWinVM : Core.NotifierBase
    {
        public List<LevelData> Levels { get;} = new List<LevelData>();
        private const string dummyVal = "velg en eksportfilbane...";
        /// <summary>
        /// This field is static, so the chosen export path and settings path carry over to the next
        /// window in the same session.
        /// </summary>
        private static string exportPath = dummyVal;
        public string ExportPath
        {
            get { return exportPath; }
            set { SetNotify(ref exportPath, value); }
        }
        /// <summary>
        /// False while the path still equals dummyVal or is empty.
        /// </summary>
        public bool IsPathValid { get { return exportPath != dummyVal && !string.IsNullOrEmpty(exportPath); } }
        private static string settingsPath = "";
        public string SettingsPath
        {
            get { return settingsPath; }
            set { SetNotify(ref settingsPath, value); }
        }
        /// <summary>
        /// Each source array is set in the constructor and holds only the matching single object
        /// below.
        /// </summary>
        public SiteNumberData[] MatrikkelnummerSource { get; }
        public SiteNumberData Matrikkelnummer { get; } = new SiteNumberData();
        public AddressData[] PostadresseSource { get; }
        public AddressData Postadresse { get; } = new AddressData();

        public bool AreLvlNamesBad {get { return Levels.Any(i => i.IsEtajseNumBad); } }
        private string occupancyType = "";
        public string Bygningstype
        {
            get { return occupancyType; }
            set { SetNotify(ref occupancyType, value); }
        }
        private string buildingId = "";
        public string Bygningsnummer
        {
            get { return buildingId; }
            set { SetNotify(ref buildingId, value); }
        }
        private double qtoHeight = 0;
        public double Monehoyde
        {
            get { return qtoHeight; }
            set { SetNotify(ref qtoHeight, value); }
        }
        private double grossPlannedArea = 0;
        public double BebygdAreal
        {
            get { return grossPlannedArea; }
            set { SetNotify(ref grossPlannedArea, value); }
        }


        public ExportWinModel Model { get; }
        public ExportWinVM(ExportWinModel m)
        {
            Model = m;
            // Populate runs before the level handlers are attached, so filling the levels triggers
            // no recalculation.
            Model.Populate(this);
            foreach (LevelData ld in Levels)
                ld.PropertyChanged += LvlData_PropertyChanged;
            MatrikkelnummerSource = new SiteNumberData[] { Matrikkelnummer };
            PostadresseSource = new AddressData[] { Postadresse };
            // The window to close is passed as the command parameter. The command is enabled only
            // when the path is chosen, both compound values are valid and every level name matches
            // the floor pattern.
            ExportCommand = new Core.RelayCommand(
                (w) => ExportAction(w),
                (_) => IsPathValid && Matrikkelnummer.IsValid && Postadresse.IsValid && !AreLvlNamesBad);
            BrowseExport = new Core.RelayCommand((_) => BrowseAction(true));
            BrowseSettings = new Core.RelayCommand((_) => BrowseAction(false));
        }
        public List<Tuple<string,string>> BygningstypeData { get; } = new List<Tuple<string, string>>();
        private Tuple<string,string> selectedBygData;
        public Tuple<string,string> SelectedBygData
        {
            get { return selectedBygData; }
            set
            {
                SetNotify(ref selectedBygData, value);
                // Choosing an entry also sets Bygningstype to its first field.
                Bygningstype = value.Item1;
            }
        }
        private void LvlData_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LevelData.IsEtajseNumBad))
                NotifyPropertyChanged(nameof(AreLvlNamesBad));
            if(e.PropertyName == nameof(LevelData.Bruttoareal))
                BebygdAreal = Levels.Sum(l => l.Bruttoareal);
        }
        public Core.RelayCommand ExportCommand { get; }
        public Core.RelayCommand BrowseExport { get; }
        public Core.RelayCommand BrowseSettings { get; }
        private void ExportAction(object _win)
        {
            // The window closes before the export runs. A parameter that isn't a window skips the
            // close.
            if (_win is Window w)
            {
                w.Close();
            }
            Model.Export(this);
        }
        private void BrowseAction(bool isExpPath)
        {
            if (isExpPath)
            {
                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
                dlg.Filter = "new ifc file (*.ifc)|*.ifc";
                if (dlg.ShowDialog() == true)
                {
                    ExportPath = dlg.FileName;
                    // IsPathValid is a computed property, so its change is announced here by hand.
                    NotifyPropertyChanged(nameof(IsPathValid));
                }
            }
            else
            {
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.Filter = "ifc settings file (*.json)|*.json";
                dlg.CheckFileExists = true;
                if (dlg.ShowDialog() == true)
                    SettingsPath = dlg.FileName;
            }
        }
    }
}
