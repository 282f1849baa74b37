using System;
using System.Windows.Controls;
using SolriTor.Global;
using SolriTor.Models;

namespace SolriTor.PauseShield
{
    /// <summary>
    /// The list of pause groups, by name; raises ItemSelected when a row is selected.
    /// </summary>
    public partial class PauseShieldGroupListView : UserControl
    {
        public event EventHandler<(PauseShieldInstance Item, int Index)> ItemSelected;

        public PauseShieldGroupListView()
        {
            InitializeComponent();
            GroupList.ItemsSource = GlobalData.PauseShieldInstances;
        }

        public void SelectFirstItem()
        {
            SelectItem(0);
        }

        public void SelectLastItem()
        {
            SelectItem(GroupList.Items.Count - 1);
        }

        /// <summary>
        /// Leaves no row selected without raising ItemSelected, so selecting the same row again
        /// raises it.
        /// </summary>
        public void ClearSelection()
        {
            GroupList.SelectedIndex = -1;
        }

        private void SelectItem(int nIndex)
        {
            if (GroupList.Items.Count == 0)
            {
                return;
            }
            ClearSelection();
            GroupList.SelectedIndex = nIndex;
        }

        private void GroupList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (GroupList.SelectedIndex < 0)
            {
                return;
            }
            AppLogger.LogInfo("PauseShieldGroupListView selected - " + GroupList.SelectedIndex);
            ItemSelected?.Invoke(this, ((PauseShieldInstance)GroupList.SelectedItem, GroupList.SelectedIndex));
        }
    }
}
