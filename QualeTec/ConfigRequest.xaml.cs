using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using QualeTec.Logic;

namespace QualeTec
{
    /// <summary>
    /// Offers the configuration runs of the apps just installed; the user runs each group.
    /// </summary>
    public partial class ConfigRequest : Window
    {
        public ConfigRequest(List<ConfigRunGroup> configRunGroups)
        {
            InitializeComponent();
            groups.ItemsSource = configRunGroups;
        }

        private void SelectConfig_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = e.Parameter is ConfigRunGroup;
        }

        /// <summary>
        /// The group's programs run one after another while a waiting dialog shows; a failure is
        /// shown there.
        /// </summary>
        private void SelectConfig_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var group = (ConfigRunGroup)e.Parameter;
            new WaitingDialog("Configuration", $"Configuring {group.Name}, please wait", group.Run) { Owner = this }.ShowDialog();
        }
    }
}
