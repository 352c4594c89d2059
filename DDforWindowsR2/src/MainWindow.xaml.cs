/*
 * Runs the main window of a disk imaging tool. The constructor loads a secure content pack and
 * applies its branding: title image, customer link, colors and help file path. The operation
 * handlers (MD5, write, read, compare, mount, convert) share one pattern: check the text-box file
 * path and SelectedDrive through IsValid, disable the controls with LockOperation, await the work,
 * then call StopProgress and UnLockOperation. The nested ProgressMan passes the byte counts that
 * Dd reports to the progress bar and message text. Mounter mounts an image through the PowerShell
 * Mount-DiskImage and Get-Volume cmdlets, and MountWithConvert falls back to converting the image
 * to VHDX and mounting that.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;
using CustomerConfiguration;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Management.Automation;
using dd;
using DD_for_Windows_R2.Properties;
using Image = System.Windows.Controls.Image;

namespace DD_for_Windows_R2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        #region Lifetimes

        public MainWindow()
        {
            InitializeComponent();
            FrameColorStandby = Colors.Blue;
            FrameColorWorking = Colors.Orange;

            try
            {
                // Any exception from here to the end of the block lands in the catch below. The
                // branding steps after the failing line are then skipped, and UnLockOperation is
                // not called.
                var content = SecureContentPack.CreateAndCheckAuthorized(SecureContentPack.GetSecureContentPackPath());

                Contents = content;

                var imgFile = content.ExtractedPath + "\\" + content.Configuration.ImageFileName;
                // The title panel's existing children are replaced only when the image file
                // exists; otherwise the panel keeps its XAML content.
                if (File.Exists(imgFile))
                {
                    var bmp = new BitmapImage(new Uri(imgFile, UriKind.Absolute));
                    TitlePanel.Children.Clear();
                    TitlePanel.Children.Add(new Image() { Source = bmp, Stretch = Stretch.Fill });
                }

                // The link target is set only when a URL is configured. A malformed URL makes the
                // Uri constructor throw, which the outer catch handles.
                if (content.Configuration.CustomerUrl != null)
                {
                    CompanyWebSiteLink.NavigateUri = new Uri(content.Configuration.CustomerUrl);
                }

                CompanyWebSiteLinkText.Text = content.CustomerName;

                Background = new SolidColorBrush(content.Configuration.BackgroundColor);

                FrameColorStandby = content.Configuration.FrameColorStandby;
                FrameColorWorking = content.Configuration.FrameColorWorking;

                // The link text contrasts with the standby frame color. The labels and buttons
                // below contrast with the window background instead.
                CompanyWebSiteLinkText.Foreground = new SolidColorBrush(Utils.WhiteBlackDecider(FrameColorStandby));

                DriveLabelTextBlock.Foreground = PathLabelTextBlock.Foreground
                    = CloseButton.Foreground = HelpButton.Foreground = AppNameTextBlock.Foreground
                        = new SolidColorBrush(Utils.WhiteBlackDecider(content.Configuration.BackgroundColor));

                HelpFilePath = content.ExtractedPath + "\\" + content.Configuration.GetHelpPath();

                // This paints the frame in the standby color and enables every lockable control,
                // but it runs only when the whole pack loaded successfully.
                UnLockOperation();
            }
            catch (Exception)
            {
                Console.WriteLine("error");
            }

        }

        private Color FrameColorStandby { get; }

        private Color FrameColorWorking { get; }

        private string HelpFilePath { get; }

        /// <summary>
        /// Held so Window_Closed can dispose it. It stays null if the pack failed to load.
        /// </summary>
        private SecureContentPack Contents { get; }

        /// <summary>
        /// Hides the window's resource dictionary so that Resources names the string resources: a
        /// property of the same name and type lets their static members bind.
        /// </summary>
        private static new Properties.Resources Resources => null;

        #endregion

        #region Html/XmlControlAccessors

        /// <summary>
        /// Reads the text box directly, so each operation uses whatever was typed or picked at the
        /// moment of the click, including an empty string.
        /// </summary>
        private string FilePath
        {
            get { return this.FilePathTextBox.Text; }
            set { FilePathTextBox.Text = value; }
        }

        private Drive SelectedDrive { get; set; }

        /// <summary>
        /// Evaluated on every access. File.Exists returns false rather than throwing for an empty
        /// or malformed path.
        /// </summary>
        private bool IsFileExist => File.Exists(FilePath);

        private string ProgMessage
        {
            get { return ProgressMessage.Text; }
            set { ProgressMessage.Text = value; }
        }

        private void ClearProgressMessage()
        {
            ProgMessage = "";
        }

        private void StopProgress()
        {
            ClearProgressMessage();
            OperationProgress.IsIndeterminate = false;
            OperationProgress.Value = 0;
        }

        #endregion

        #region GatewayToDd

        /// <summary>
        /// Each operation gets its own ProgressMan, labelled with the message for that operation.
        /// </summary>
        private ProgressMan GetProgressMan(string message)
        {
            return new ProgressMan(OperationProgress, ProgressMessage, message);
        }

        /// <summary>
        /// A new Dd is built per operation from the drive and path current at the time of the
        /// click.
        /// </summary>
        private Dd GetDdInstance()
        {
            return new Dd(SelectedDrive, FilePath);
        }

        #endregion

        #region Valid

        /// <summary>
        /// A new list is built on each access. The MD5 copy, close and help buttons are not listed,
        /// so they stay usable while an operation runs.
        /// </summary>
        private IEnumerable<UIElement> LockableElements => new List<UIElement> {
                SelectPartitionButton,CompareButton,Md5Button,ReadFromDriveButton,WriteToDriveButton,FilePathTextBox,Md5TextBox,ReferenceButton,MountButton,ConvertButton
            };

        /// <summary>
        /// The checks run in a fixed order: file exists, drive selected, drive writable, drive and
        /// file extension match. The first failure shows a message and returns false. Callers pass
        /// flags positionally; for example, IsValid(false, true, true) for reading requires a drive
        /// and a matching extension, but not an existing file.
        /// </summary>
        private bool IsValid(bool fileExist = false, bool driveSelected = false, bool driveFilePair = false, bool driveNotReadOnly = false)
        {
            if (fileExist && !IsFileExist)
            {
                MessageBox.Show(Resources.FileNotFound, Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            if (driveSelected && SelectedDrive == null)
            {
                MessageBox.Show(Resources.DriveNotSelected, Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            if (driveNotReadOnly)
            {
                if (SelectedDrive == null)
                {
                    MessageBox.Show(Resources.DriveNotSelected, Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                if (SelectedDrive.IsReadOnly)
                {
                    MessageBox.Show(Resources.DriveIsReadOnly, Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }
            

            if (driveFilePair)
            {
                if (SelectedDrive == null)
                {
                    MessageBox.Show(Resources.DriveNotSelected, Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                // GetExtension keeps the leading dot and the comparisons below are ordinal. So
                // "img.disk" yields ".disk", while "img.DISK" does not match and is rejected.
                string ext = Path.GetExtension(FilePath);

                // Whole disks pair with .disk or .iso images and partitions with .part images. For
                // example, choosing a physical disk with "backup.part" shows the mismatch message.
                if (SelectedDrive.IsPhysical)
                {
                    if (ext != ".disk" && ext != ".iso")
                    {
                        MessageBox.Show(Resources.MismatchDriveTypeAndFileType, Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;

                    }
                }
                else
                {
                    if (!SelectedDrive.IsPhysical && ext != ".part")
                    {
                        MessageBox.Show(Resources.MismatchDriveTypeAndFileType, Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }
            }



            return true;
        }

        #endregion

        #region Actions

        /// <summary>
        /// The frame and footer switch to the working color, so the locked state is visible as well
        /// as enforced.
        /// </summary>
        private void LockOperation()
        {
            FooterTextBlock.Background = WindowBorder.BorderBrush = new SolidColorBrush(FrameColorWorking);

            foreach (var e in LockableElements)
            {
                e.IsEnabled = false;
            }
        }

        private void UnLockOperation()
        {
            FooterTextBlock.Background = WindowBorder.BorderBrush = new SolidColorBrush(FrameColorStandby);

            foreach (var e in LockableElements)
            {
                e.IsEnabled = true;
            }
        }

        #region ButtonBehavior

        /// <summary>
        /// The hash is computed on a thread pool thread so the window stays responsive. The using
        /// blocks dispose the provider and stream only after the awaited task finishes.
        /// </summary>
        private async void Md5Button_Click(object sender, RoutedEventArgs e)
        {
            if (!IsValid(true))
                return;

            LockOperation();

            // A file that cannot be opened or read, such as one locked by another process, is
            // reported, and the controls are unlocked again.
            try
            {
                using (var md5Provider = new MD5CryptoServiceProvider())
                using (var reader = new BufferedStream(File.OpenRead(FilePath)))
                {
                    OperationProgress.IsIndeterminate = true;
                    ProgMessage = Resources.CalculatingMd5;

                    // BitConverter gives uppercase pairs separated by dashes, such as "AB-01-FF";
                    // removing the dashes leaves "AB01FF".
                    Md5TextBox.Text = await Task.Run(() => BitConverter.ToString(md5Provider.ComputeHash(reader)).Replace("-", String.Empty));
                }
            }
            catch (IOException)
            {
                MessageBox.Show(Resources.IOError, Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (UnauthorizedAccessException)
            {
                MessageBox.Show(Resources.NotPermitted, Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Reached after success or after either caught error, so the progress display is reset
            // and the controls are re-enabled in both cases.
            StopProgress();
            UnLockOperation();
        }

        private void ReferenceButton_Click(object sender, RoutedEventArgs e)
        {
            // Configure open file dialog box
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter =
                Resources.DiskImage + "|*.disk|" +
                Resources.PartitionImage + "|*.part|" +
                Resources.AllFiles + "|*.*",
                CheckFileExists = false
            };

            // Show open file dialog box
            var result = dialog.ShowDialog();

            // Return selected file path
            if (result == true)
            {
                FilePath = dialog.FileName;
            }
        }

        private async void WriteToDriveButton_Click(object sender, RoutedEventArgs e)
        {
            // Writing to a drive needs all four checks: an existing source file, a selected drive,
            // a matching extension and a drive that is not read-only.
            if (!IsValid(true, true, true, true))
                return;

            LockOperation();

            try
            {
                // Only DdOperationException is caught here and shown through ErrorMessage.
                await GetDdInstance().CopyToDrive(GetProgressMan(Resources.Writing));
            }
            catch (DdOperationException ex)
            {
                ErrorMessage.Show(ex);
            }

            StopProgress();
            UnLockOperation();
        }

        private async void CompareButton_Click(object sender, RoutedEventArgs e)
        {
            // Comparing needs an existing file and a selected drive, but no extension check.
            if (!IsValid(true, true))
                return;

            LockOperation();

            try
            {
                if (await GetDdInstance().Compare(GetProgressMan(Resources.Comparing), false))
                {
                    MessageBox.Show(Resources.Match, Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(Resources.NotMatch, Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
            catch (DdOperationException ex)
            {
                ErrorMessage.Show(ex);
            }

            StopProgress();
            UnLockOperation();
        }

        private async void ReadFromDriveButton_Click(object sender, RoutedEventArgs e)
        {
            // The file is the destination when reading, so it need not exist yet. The drive and
            // extension must still match.
            if (!IsValid(false, true, true))
                return;

            if (FilePath.Length == 0)
            {
                MessageBox.Show(Resources.InvalidFile, Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            LockOperation();

            try
            {
                await GetDdInstance().CopyFromDrive(GetProgressMan(Resources.Reading));
            }
            catch (DdOperationException ex)
            {
                ErrorMessage.Show(ex);
            }

            StopProgress();
            UnLockOperation();
        }

        private void Md5CopyClipboardButton_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(Md5TextBox.Text);
        }

        private void CompanyWebSiteLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the customer URL through the shell. Marking the event handled stops the
            // Hyperlink from attempting its own navigation.
            Process.Start(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        /// <summary>
        /// Converts to VHDX, falling back to the current FilePath when no source is passed. The
        /// result is the converter's success flag.
        /// </summary>
        private async Task<bool> DoConvert(String outFile, string file = null)
        {
            file = file ?? FilePath;

            OperationProgress.IsIndeterminate = true;
            ProgMessage = Resources.Converting;

            var converter = new Converter(file);

            
            return await converter.ConvertToVhdx(outFile);
        }

        /// <summary>
        /// Tries to mount the file directly on a pool thread. On failure it converts the file to a
        /// sibling VHDX and retries once with doConvert false, so there is at most one conversion.
        /// For example, if "D:\img.disk" will not mount, "D:\img.disk.vhdx" is created and mounted.
        /// </summary>
        private async Task<bool> MountWithConvert(bool doConvert = true, string file = null)
        {
            file = file ?? FilePath;

            OperationProgress.IsIndeterminate = true;
            ProgMessage = Resources.Mounting;

            var m = new Mounter(file);
            if (await Task.Run(() => m.Mount())) { return true; }

            if(doConvert && await DoConvert(file + ".vhdx", file)) { return await MountWithConvert(false, file + ".vhdx"); }
            return false;
        }

        private async void MountButton_Click(object sender, RoutedEventArgs e)
        {
            if (!IsValid(true))
                return;

            LockOperation();

            // Success and failure are reported only through the boolean result of
            // MountWithConvert; the message boxes give no detail.
            if (await MountWithConvert())
            {
                MessageBox.Show(Resources.TheFileWasSuccessfullyMounted, Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(Resources.FailedToMountTheFile, Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            

            StopProgress();
            UnLockOperation();
        }

        private void SelectPartitionButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The dialog opens with the current drive preselected. Whatever it returns replaces
            // SelectedDrive, including null.
            var w = new DiskPartitionSelectWindow(SelectedDrive);
            w.ShowDialog();

            SelectedDrive = w.SelectedDrive;

            // When the dialog returns no drive, the info text keeps showing the previous
            // selection.
            if (SelectedDrive != null)
            {
                SelectedPartitionInfoTextBox.Text = (SelectedDrive.IsPhysical ? Resources.Disk : Resources.Partition) + ": " + SelectedDrive.SingleLineDisplayName;
            }
        }

        private async void ConvertButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!IsValid(true))
                return;

            // An open dialog without the existence check serves as a destination picker. For
            // "D:\x\img.part" it proposes "img.vhdx" in "D:\x".
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = Resources.VirtualHardDisk + "|*.vhdx",
                CheckFileExists = false,

                FileName = Path.GetFileNameWithoutExtension(FilePath) + ".vhdx",
                InitialDirectory = Path.GetDirectoryName(FilePath),
                Title = string.Format(Resources.SelectConvertFrom, Path.GetFileName(FilePath)),
            };

            // Show open file dialog box
            var result = dialog.ShowDialog();

            // Return selected file path
            if (result != true)
            {
                // Cancellation is reported before locking, so the controls need no unlocking here.
                MessageBox.Show(Resources.CanceledByUser, Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            LockOperation();

            if (await DoConvert(dialog.FileName))
            {
                MessageBox.Show(Resources.TheFileWasSuccessfullyConverted, Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(Resources.FailedToConvertTheFile, Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            

            StopProgress();
            UnLockOperation();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            var helpWindow = new HelpWindow(HelpFilePath);
            helpWindow.ShowDialog();
        }

        /// <summary>
        /// Dispose secure contents when window closed.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            // Contents is null when the pack failed to load. Any exception from disposing is
            // ignored so that closing finishes.
            try
            {
                Contents.Dispose();
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #endregion
        /// <summary>
        /// Connects ProgressManager's CurrentSize and TotalSize to the window's progress bar and
        /// text. Initialize must set the bar's maximum before Update moves its value.
        /// </summary>
        private class ProgressMan : ProgressManager
        {
            private ProgressBar Bar { get; }

            private TextBlock Block { get; }

            private string Message { get; }

            public ProgressMan(ProgressBar pb, TextBlock tb, string msg)
            {
                Bar = pb;
                Block = tb;
                Message = msg;
            }

            public override void Update()
            {
                Bar.Value = CurrentSize;
                // For example, with Message "Writing", 512 of 2048 shows "Writing (25.00 %,
                // 512/2048)" in the current culture's percent format. A TotalSize of 0 gives a
                // double NaN rather than an exception.
                Block.Text = string.Format("{0} ({1:P}, {2}/{3})", Message, (1.0 * CurrentSize / TotalSize), CurrentSize, TotalSize);
            }

            public override void Initialize()
            {
                // Setting Maximum to TotalSize lets Update assign raw byte counts as the bar
                // value.
                Bar.Maximum = TotalSize;
            }
        }
    }


    internal class Mounter
    {
        public string ImagePath { get; }
        public string DriveLetter { get; private set; }

        public Mounter(string image)
        {
            ImagePath = image;
        }

        /// <summary>
        /// Returns false when the pipeline yields nothing or anything throws, and true otherwise.
        /// True is returned even when no DriveLetter property is found, in which case DriveLetter
        /// stays null.
        /// </summary>
        public bool Mount(string path = null)
        {
            path = path ?? ImagePath;

            try
            {
                using (var ps = PowerShell.Create())
                {
                    // PassThru makes Mount-DiskImage emit the mounted image object so that
                    // Get-Volume receives it and outputs that image's volumes.
                    var psOutput = ps.AddCommand("Mount-DiskImage").AddParameter("ImagePath", path).AddParameter("PassThru")
                        .AddCommand("Get-Volume").Invoke();

                    if (psOutput.Count == 0) return false;

                    // Only the first volume is read. A null DriveLetter value would throw in
                    // ToString and so turn the result into false.
                    foreach (var x in psOutput[0].Properties)
                    {
                        if (x.Name == "DriveLetter")
                        {
                            DriveLetter = x.Value.ToString();
                            break;
                        }
                    }

                    Console.WriteLine(DriveLetter);
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
