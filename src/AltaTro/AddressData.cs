/*
 * Holds an address in three editable parts and derives the joined text and a validity flag from
 * them. A change to any part raises change notices for the derived values.
 */
using System;
using System.ComponentModel;
using Core = TorbeLor.Core;

namespace AltaTro
{
    public class AddressData : Core.NotifierBase
    {
        private string part1 = "";
        public string Part1
        { 
            get { return part1; }
            set { SetNotify(ref part1, value); }
        }
        private string part2 = "";
        public string Part2
        {
            get { return part2; }
            set { SetNotify(ref part2, value); }
        }
        private string part3 = "";
        public string Part3
        {
            get { return part3; }
            set { SetNotify(ref part3, value); }
        }
        public string Combined
        {
            // Joins part1, a space, then part2 and part3 with no gap between them. For example
            // "Main street", "12" and "B" give "Main street 12B".
            get { return $"{part1} {part2}{part3}"; }
        }
        public bool IsValid
        {
            get { return !string.IsNullOrWhiteSpace(Combined); }
        }
        public AddressData()
        {
            PropertyChanged += CombinedData_PropertyChanged;
        }
        private void CombinedData_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only names starting with "Part" get through, so the notices raised here don't
            // re-enter this branch.
            if (e.PropertyName.StartsWith("Part"))
            {
                NotifyPropertyChanged("Combined");
                NotifyPropertyChanged("IsValid");
            }
        }
    }
}
