using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QualeTec.Views;

namespace QualeTec
{
    /// <summary>
    /// A family's tab: its apps, filtered by the group chosen in the filter list, and the family's
    /// own misc groups.
    /// </summary>
    public partial class UninstalledPrograms : UserControl
    {
        public UninstalledPrograms()
        {
            InitializeComponent();
        }

        public Backend Backend { get; set; }

        public string FamilyName { get; set; }

        /// <summary>
        /// Runs each time the tab is shown: the family's misc groups are read again from the
        /// current catalogue. The first time, the filter list is filled and the family's default
        /// group chosen.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            groups.ItemsSource = Backend.GetApplicationListByFamilyName(FamilyName);
            familyMiscs.ItemsSource = Backend.Families.Where(family => family.Name == FamilyName).SelectMany(family => family.Miscs).ToList();
            if (filter.ItemsSource == null)
            {
                filter.ItemsSource = Backend.GetApplicationFilterListByFamilyName(FamilyName);
                filter.SelectedItem = Backend.GetFamilyDefaultGroup(FamilyName, null);
            }
        }

        private void Filter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (var group in (IEnumerable<DisplayAppGroup>)groups.ItemsSource)
            {
                group.Filter = filter.SelectedItem as string;
            }
        }
    }
}
