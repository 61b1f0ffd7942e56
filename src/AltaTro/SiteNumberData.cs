/*
 * Holds a five-part matrikkelnummer and derives its joined text and its validity from the parts. A
 * change to any part raises change notices for the derived values.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Core = TorbeLor.Core;

namespace AltaTro
{
    public class SiteNumberData : Core.NotifierBase
    {
        private string part1 = null;
        public string Part1
        { 
            get { return part1; }
            set { SetNotify(ref part1, value); }
        }
        private int? part2 = null;
        public int? Part2
        {
            get { return part2; }
            set { SetNotify(ref part2, value); }
        }
        private int? part3 = null;
        public int? Part3
        {
            get { return part3; }
            set { SetNotify(ref part3, value); }
        }
        /// <summary>
        /// Part4 and Part5 start at 0, so a new object needs only Part1 to Part3 filled in to
        /// become valid.
        /// </summary>
        private int? part4 = 0;
        public int? Part4
        {
            get { return part4; }
            set { SetNotify(ref part4, value); }
        }
        private int? part5 = 0;
        public int? Part5
        {
            get { return part5; }
            set { SetNotify(ref part5, value); }
        }
        public string Combined
        {
            // For example "0301", 12, 34, 0 and 0 give "0301-12/34/0/0". Null parts print as
            // nothing, so an empty object gives "-//0/0".
            get { return $"{part1}-{part2}/{part3}/{part4}/{part5}";}
        }
        public bool IsValid
        {
            // Valid only when the four numeric parts are set and Part1 passes KommuneCheck.
            get { return  new int?[] { part2, part3,part4,part5}.All(p => p.HasValue) && KommuneCheck; }
        }
        public bool KommuneCheck
        {
            // Requires exactly four digits, so leading zeros count: "0301" passes and "301" fails.
            get { return Part1 != null && Part1.Length == 4 && Part1.All(c => char.IsDigit(c)); }
        }
        public SiteNumberData()
        {
            PropertyChanged += CombinedData_PropertyChanged;
        }
        private void CombinedData_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.StartsWith("Part"))
            {
                NotifyPropertyChanged("Combined");
                NotifyPropertyChanged("IsValid");
                NotifyPropertyChanged("KommuneCheck");
            }
        }
    }
}
