/*
 * Dialog that collects a folder, checks it and hands it to the library setup tool. Set location
 * runs a fixed chain: it rejects invalid path characters, normalises the text with FormatPath and
 * writes it back, runs ValidateInput's checks and asks for confirmation. It then builds the
 * command line from Settings and runs the setup executable from this program's folder, blocking
 * until it exits. Each failure shows a message box and leaves the form open for another try, and
 * the form closes only after a zero exit code or on Cancel.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using VALNEVIK.Huxley.LibraryChanger.Properties;

namespace VALNEVIK.Huxley.LibraryChanger
{
    public class SetLibraryLocation : Form
    {
        /// <summary>
        /// Pairs a folder with the test used to match a candidate path against it; Predicate
        /// receives the candidate first and the filter folder second.
        /// </summary>
        private class PathFilter
        {
            public PathFilter(string path, Func<string, string, bool> pred)
            {
                Path = path;
                Predicate = pred;
            }

            public string Path { get; private set; }
            public Func<string, string, bool> Predicate { get; private set; }
        }

        private IContainer components;
        private TextBox txtToPath;
        private Label lblToPath;
        private Button btnBrowse;
        private Button btnSetLocation;
        private Button btnCancel;
        private Label lblDialogDescription;
        private Label lblDialogDescription2;
        /// <summary>
        /// Matches the folder itself or anything beneath it, ignoring case. Appending the separator
        /// stops sibling names from matching: with s = C:\Windows, C:\Windows\Temp matches but
        /// C:\WindowsApps does not. _equals is read when the lambda runs, so its later declaration
        /// does no harm.
        /// </summary>
        private static readonly Func<string, string, bool> _startsWith = (p, s) => _equals(p, s) || p.StartsWith(s + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Matches only the exact folder, ignoring case, so subfolders of these entries stay
        /// allowed.
        /// </summary>
        private static readonly Func<string, string, bool> _equals = (p, s) => p.Equals(s, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Folders the library may not be set to, built once from the process environment when the
        /// type initialises. Entries using _equals block only the folder itself: with UserProfile
        /// C:\Users\name, both that folder and C:\Users are rejected, while C:\Users\name\Library
        /// is accepted. Entries whose path is null or blank are skipped by IsSystemPath.
        /// </summary>
        private static readonly PathFilter[] _systemPathFilters =
        {
            new PathFilter(Environment.GetEnvironmentVariable("SystemRoot", EnvironmentVariableTarget.Process), _startsWith),
            new PathFilter(Environment.GetEnvironmentVariable("ProgramFiles", EnvironmentVariableTarget.Process), _startsWith),
            new PathFilter(Environment.GetEnvironmentVariable("ProgramW6432", EnvironmentVariableTarget.Process), _startsWith),
            new PathFilter(Environment.GetEnvironmentVariable("UserProfile", EnvironmentVariableTarget.Process), _equals),
            new PathFilter(Directory.GetParent(Environment.GetEnvironmentVariable("UserProfile", EnvironmentVariableTarget.Process)).FullName, _equals),
            new PathFilter(Environment.GetFolderPath(Environment.SpecialFolder.Favorites), _startsWith),
            new PathFilter(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), _startsWith),
            new PathFilter(Environment.GetFolderPath(Environment.SpecialFolder.Recent), _startsWith),
            new PathFilter(Environment.GetFolderPath(Environment.SpecialFolder.SendTo), _startsWith),
            new PathFilter(Environment.GetFolderPath(Environment.SpecialFolder.Templates), _startsWith),
            new PathFilter(Environment.GetFolderPath(Environment.SpecialFolder.Cookies), _startsWith),
            new PathFilter(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), _startsWith),
            new PathFilter(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _startsWith),
            new PathFilter(Environment.GetFolderPath(Environment.SpecialFolder.History), _startsWith),
            new PathFilter(Environment.GetFolderPath(Environment.SpecialFolder.InternetCache), _startsWith),
            new PathFilter(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), _equals),
            new PathFilter(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), _equals),
            new PathFilter(Environment.GetFolderPath(Environment.SpecialFolder.Personal), _equals),
            new PathFilter(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), _equals),
            new PathFilter(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), _equals),
        };

        public SetLibraryLocation()
        {
            InitializeComponent();
        }

        private void BtnCancelClick(object sender, EventArgs e)
        {
            Close();
        }

        private void BtnBrowseClick(object sender, EventArgs e)
        {
            // Reuses the box text as the browser's starting folder.
            txtToPath.Text = GetFolderPath(txtToPath.Text, Properties.Resources.BrowseFolderCaption);
        }

        private void BtnSetLocationClick(object sender, EventArgs e)
        {
            // Checked before FormatPath because Path.GetFullPath can throw on these characters and
            // this step has no try block; the message lists every invalid character.
            if (!string.IsNullOrWhiteSpace(txtToPath.Text) && txtToPath.Text.IndexOfAny(Path.GetInvalidPathChars()) != -1)
            {
                MessageBox.Show(
                    string.Format(Resources.ValidationDialogInvalidCharsMsgText, new string(Path.GetInvalidPathChars())),
                    Resources.ValidationDialogCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtToPath.Focus();
                return;
            }

            txtToPath.Text = FormatPath(txtToPath.Text);

            var path = txtToPath.Text;
            if (!ValidateInput(path))
            {
                return;
            }

            if (!ContinueProcessing())
            {
                return;
            }

            // With the default settings value, {0} becomes the quoted /rf path and {1} the /sp
            // service executable name; the quotes keep a path with spaces as one argument.
            var cmdLineParams = string.Format(Properties.Settings.Default.LibrarySetupCmdLineParams, path, Properties.Settings.Default.WindowsServiceExeName);
            var processInfo = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), Properties.Settings.Default.LibrarySetupExeName), cmdLineParams);

            try
            {
                // WaitForExit blocks the UI thread until the setup tool finishes; exit code 0
                // counts as success and closes the dialog, while any other code shows an error and
                // leaves it open.
                using (var proc = Process.Start(processInfo))
                {
                    proc.WaitForExit();
                    if (proc.ExitCode == 0)
                    {
                        MessageBox.Show(Properties.Resources.SuccessMsgBoxText, Properties.Resources.SuccessMsgBoxCaption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        Close();
                    }
                    else
                    {
                        MessageBox.Show(string.Format(Properties.Resources.ErrorMsgBoxText, Environment.NewLine), Properties.Resources.ErrorMsgBoxCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }

            }
            catch (Exception ex)
            {
                // Failures to start or wait on the process land here, and the full exception text
                // is shown to the user.
                MessageBox.Show(string.Format(Properties.Resources.ExceptionMsgBoxText, ex), Properties.Resources.ExceptionMsgBoxCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Expands typed text to an absolute path. Null or blank input is returned untouched so
        /// that ValidateInput can report it as empty.
        /// </summary>
        private static string FormatPath(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            // ReSharper disable StringIndexOfIsCultureSpecific.2
            if (text.EndsWith(":"))
                // ReSharper restore StringIndexOfIsCultureSpecific.2
            {
                // this is a root drive, so append the trailing slash before expanding the path
                text += @"\";
            }
            // A bare drive such as D: would resolve to the current directory on that drive; with
            // the backslash added it becomes D:\, which ValidateInput then rejects as a root.
            // Relative text such as lib resolves against the process's current directory.
            return Path.GetFullPath(text);
        }

        /// <summary>
        /// Checks run in this order and stop at the first failure, each focusing the text box after
        /// its message. Existence comes first so that the drive checks run only on real folders,
        /// and the root test comes before the system test, so C:\ is reported as a root folder.
        /// </summary>
        private bool ValidateInput(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                MessageBox.Show(Resources.ValidationDialogEmptyMsgText, Resources.ValidationDialogCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtToPath.Focus();
                return false;
            }

            if (!Directory.Exists(path))
            {
                MessageBox.Show(Resources.ValidationDialogFolderExistsMsgText, Resources.ValidationDialogCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtToPath.Focus();
                return false;
            }

            if (IsNetworkDrive(path))
            {
                MessageBox.Show(Resources.ValidationDialogNetworkDriveMsgText, Resources.ValidationDialogCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtToPath.Focus();
                return false;
            }

            if (IsRootDirectory(path))
            {
                MessageBox.Show(Resources.ValidationDialogRootFolderMsgText, Resources.ValidationDialogCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtToPath.Focus();
                return false;
            }

            if (IsSystemPath(path))
            {
                MessageBox.Show(Resources.ValidationDialogSystemFolderMsgText, Resources.ValidationDialogCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtToPath.Focus();
                return false;
            }

            return true;
        }

        private bool ContinueProcessing()
        {
            // Only OK continues; Cancel or closing the box stops before the setup tool runs. The
            // form's title is reused as the caption.
            return MessageBox.Show(Resources.ContinueMsgBoxText, Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.OK;
        }

        private string GetFolderPath(string sourcePath, string dialogText)
        {
            using (var folderDialog = new FolderBrowserDialog
            {
                // This is the constant displayed on the dialog box
                Description = dialogText,
                // This is the initialised location
                SelectedPath = sourcePath,
            })
            {
                // Cancelling returns sourcePath unchanged; otherwise the chosen folder replaces
                // it.
                if (folderDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return sourcePath;
                }

                return folderDialog.SelectedPath;
            }
        }

        /// <summary>
        /// Trailing backslashes are trimmed so that C:\Windows\ compares equal to the filter
        /// C:\Windows; the candidate is then tested against each non-blank filter with that
        /// filter's own predicate.
        /// </summary>
        private static bool IsSystemPath(string rootPath)
        {
            var fullPath = Path.GetFullPath(rootPath);
            // normalise path names
            fullPath = fullPath.TrimEnd('\\');

            return _systemPathFilters.Any(sd => !string.IsNullOrWhiteSpace(sd.Path) && sd.Predicate(fullPath, sd.Path));
        }

        /// <summary>
        /// Directory.GetParent returns null for a root, so D:\ counts as a root while D:\Data does
        /// not.
        /// </summary>
        private static bool IsRootDirectory(string rootPath)
        {
            // ReSharper disable AssignNullToNotNullAttribute
            return Directory.GetParent(rootPath) == null;
            // ReSharper restore AssignNullToNotNullAttribute
        }

        /// <summary>
        /// UNC paths such as \\server\share are caught by the Uri test, and drive-letter paths are
        /// judged by DriveInfo, which reports mapped network drives as Network. Unrooted paths
        /// return false.
        /// </summary>
        private static bool IsNetworkDrive(string rootPath)
        {
            if (!Path.IsPathRooted(rootPath))
            {
                return false;
            }

            if (Uri.TryCreate(rootPath, UriKind.Absolute, out var uri) && uri.IsUnc)
            {
                return true;
            }

            var drive = new DriveInfo(rootPath);
            return drive.DriveType == DriveType.Network;
        }

        /// <summary>
        /// Returns true only for a rooted, non-UNC path on a drive whose type is Fixed.
        /// </summary>
        private static bool IsFixedDrive(string rootPath)
        {
            if (!Path.IsPathRooted(rootPath))
            {
                return false;
            }

            if (new Uri(rootPath).IsUnc)
            {
                return false;
            }

            var drive = new DriveInfo(rootPath);
            return drive.DriveType == DriveType.Fixed;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components is released only when disposing is true; base.Dispose then disposes the
            // form and its child controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            txtToPath = new System.Windows.Forms.TextBox();
            lblToPath = new System.Windows.Forms.Label();
            btnBrowse = new System.Windows.Forms.Button();
            btnSetLocation = new System.Windows.Forms.Button();
            btnCancel = new System.Windows.Forms.Button();
            lblDialogDescription = new System.Windows.Forms.Label();
            lblDialogDescription2 = new System.Windows.Forms.Label();
            SuspendLayout();
            // 
            // txtToPath
            // 
            txtToPath.Location = new System.Drawing.Point(96, 58);
            txtToPath.Name = "txtToPath";
            txtToPath.Size = new System.Drawing.Size(422, 20);
            txtToPath.TabIndex = 1;
            // 
            // lblToPath
            // 
            lblToPath.AutoSize = true;
            lblToPath.Location = new System.Drawing.Point(12, 61);
            lblToPath.Name = "lblToPath";
            lblToPath.Size = new System.Drawing.Size(70, 13);
            lblToPath.TabIndex = 3;
            lblToPath.Text = "Library folder:";
            // 
            // btnBrowse
            // 
            btnBrowse.Location = new System.Drawing.Point(524, 56);
            btnBrowse.Name = "btnBrowse";
            btnBrowse.Size = new System.Drawing.Size(69, 23);
            btnBrowse.TabIndex = 5;
            btnBrowse.Text = "Browse";
            btnBrowse.UseVisualStyleBackColor = true;
            btnBrowse.Click += new System.EventHandler(BtnBrowseClick);
            // 
            // btnSetLocation
            // 
            btnSetLocation.Location = new System.Drawing.Point(399, 94);
            btnSetLocation.Name = "btnSetLocation";
            btnSetLocation.Size = new System.Drawing.Size(94, 23);
            btnSetLocation.TabIndex = 6;
            btnSetLocation.Text = "Set location";
            btnSetLocation.UseVisualStyleBackColor = true;
            btnSetLocation.Click += new System.EventHandler(BtnSetLocationClick);
            // 
            // btnCancel
            // 
            btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancel.Location = new System.Drawing.Point(499, 94);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(94, 23);
            btnCancel.TabIndex = 7;
            btnCancel.Text = "Cancel";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += new System.EventHandler(BtnCancelClick);
            // 
            // lblDialogDescription
            // 
            lblDialogDescription.AutoSize = true;
            lblDialogDescription.Location = new System.Drawing.Point(12, 9);
            lblDialogDescription.Name = "lblDialogDescription";
            lblDialogDescription.Size = new System.Drawing.Size(329, 13);
            lblDialogDescription.TabIndex = 8;
            lblDialogDescription.Text = "Select a new location for your AccountRight library on this computer.";
            // 
            // lblDialogDescription2
            // 
            lblDialogDescription2.AutoSize = true;
            lblDialogDescription2.Location = new System.Drawing.Point(12, 33);
            lblDialogDescription2.Name = "lblDialogDescription2";
            lblDialogDescription2.Size = new System.Drawing.Size(353, 13);
            lblDialogDescription2.TabIndex = 9;
            lblDialogDescription2.Text = "You will need to move all files from your current library to the new location.";
            // 
            // SetLibraryLocation
            // 
            AcceptButton = btnSetLocation;
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = btnCancel;
            ClientSize = new System.Drawing.Size(611, 132);
            Controls.Add(lblDialogDescription2);
            Controls.Add(lblDialogDescription);
            Controls.Add(btnCancel);
            Controls.Add(btnSetLocation);
            Controls.Add(btnBrowse);
            Controls.Add(lblToPath);
            Controls.Add(txtToPath);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SetLibraryLocation";
            ShowIcon = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Set library location";
            ResumeLayout(false);
            PerformLayout();

        }

        #endregion
    }
}
