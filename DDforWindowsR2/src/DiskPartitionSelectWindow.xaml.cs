using System.Linq;
using System.Windows;
using System.Windows.Controls;
using dd;

namespace DD_for_Windows_R2
{
    /// <summary>
    /// Lists the machine's disks and partitions, with the current one selected.
    /// </summary>
    public partial class DiskPartitionSelectWindow
    {
        /// <summary>
        /// The drive chosen with OK; null when the dialog was cancelled or nothing was selected.
        /// </summary>
        public Drive SelectedDrive { get; private set; }

        public DiskPartitionSelectWindow(Drive current)
        {
            InitializeComponent();
            Title = Properties.Resources.DriveSelection;
            OkButton.Content = Properties.Resources.Ok;
            CancelButton.Content = Properties.Resources.Cancel;

            foreach (var drive in Drive.GetDrives())
            {
                DriveList.Items.Add(new ListBoxItem
                {
                    Content = (drive.IsPhysical ? Properties.Resources.Disk : Properties.Resources.Partition) + ": " + drive.SingleLineDisplayName,
                    Tag = drive,
                });
            }
            DriveList.SelectedItem = DriveList.Items.Cast<ListBoxItem>().FirstOrDefault(i => ((Drive)i.Tag).Path == current?.Path);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedDrive = (Drive)(DriveList.SelectedItem as ListBoxItem)?.Tag;
            DialogResult = true;
        }
    }
}
