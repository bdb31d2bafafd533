/*
 * Drives the library-location window and the program's entry point through real clicks, answering
 * each window in turn with a Dialogs queue. Results are checked by LibraryRoot.txt, which the
 * setup tool beside the exe writes only when it accepts a folder. Each test gets a new window and
 * a new empty temp folder, and the constructor deletes any old record, so a record that exists
 * proves the tool ran in that test. Dispose closes the window, restores the working directory and
 * removes the temp folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace VALNEVIK.Huxley.LibraryChanger.Tests
{
    /// <summary>
    /// Drives the program as a user does, with the setup tool's stand-in beside the exe: it records
    /// each folder it applies in LibraryRoot.txt there.
    /// </summary>
    public sealed class SetLibraryLocationTests : IDisposable
    {
        /// <summary>
        /// Taken from the assembly's location, not the working directory, so it stays right after
        /// one test changes Environment.CurrentDirectory.
        /// </summary>
        private static readonly string ExeFolder = Path.GetDirectoryName(typeof(SetLibraryLocation).Assembly.Location);
        private static readonly string Record = Path.Combine(ExeFolder, "LibraryRoot.txt");
        private readonly SetLibraryLocation _window = new SetLibraryLocation();
        /// <summary>
        /// A random name gives each test its own new folder. Dispose deletes it without recursion,
        /// so tests must leave it empty.
        /// </summary>
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        /// <summary>
        /// Saved here so Dispose can restore it after a test changes the working directory.
        /// </summary>
        private readonly string _workingDirectory = Environment.CurrentDirectory;

        public SetLibraryLocationTests()
        {
            // File.Delete does not throw when the file is missing, so a first run with no record
            // passes here.
            File.Delete(Record);
        }

        public void Dispose()
        {
            _window.Dispose();
            Environment.CurrentDirectory = _workingDirectory;
            // One test deletes the folder itself while a question is open, so it may already be
            // gone.
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder);
            }
        }

        [Fact]
        public void Start_WarnsFirst_CancelEnds_OkOpensTheWindow()
        {
            // Main is invoked with no arguments on this thread, and the call returns only once
            // every window it opens has closed.
            var main = typeof(SetLibraryLocation).Assembly.EntryPoint;
            // Cancel on the first warning ends the program before the main window opens, so
            // exactly one window is recorded.
            using (var dialogs = new Dialogs(Dialogs.Press("Cancel")))
            {
                main.Invoke(null, null);
                Assert.Single(dialogs.Shown);
                Assert.StartsWith("Before you begin: IMPORTANT:", dialogs.Shown[0]);
            }

            // OK on the warning opens the main window as the second form, and closing it lets Main
            // return.
            using (var dialogs = new Dialogs(Dialogs.Press("OK"), window => window.Close()))
            {
                main.Invoke(null, null);
                Assert.Equal(2, dialogs.Shown.Count);
                Assert.StartsWith("Before you begin: IMPORTANT:", dialogs.Shown[0]);
                Assert.StartsWith("Set library location: ", dialogs.Shown[1]);
            }
        }

        [Fact]
        public void Browse_OkPutsTheChosenFolderInTheBox_CancelLeavesIt()
        {
            _window.Show();
            var box = _window.Controls["txtToPath"];
            // The first browse gets a folder chosen in its tree and then OK. The second browse is
            // cancelled.
            using (var dialogs = new Dialogs(Dialogs.Press("OK", ChoosePersonalFolder), Dialogs.Press("Cancel")))
            {
                box.Text = _folder;
                Click("btnBrowse");
                Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal), box.Text);

                box.Text = "typed";
                Click("btnBrowse");
                Assert.Equal("typed", box.Text);
                Assert.All(dialogs.Shown, shown => Assert.EndsWith(": Select new library location", shown));
                Assert.Equal(2, dialogs.Shown.Count);
            }
        }

        [Fact]
        public void SetLocation_RunsTheToolOnTheFullPath_ThenCloses()
        {
            // The tool is found beside the exe, whatever the working directory.
            Environment.CurrentDirectory = Path.GetTempPath();
            var box = _window.Controls["txtToPath"];
            // The path given is `folder/../name`, which resolves back to the folder itself: for
            // example /tmp/abc/../abc becomes /tmp/abc. The box and the record must both end up
            // holding that full path.
            var dialogs = SetLocation(_folder + "/../" + Path.GetFileName(_folder), Dialogs.Press("OK"), Dialogs.Press("OK"));

            Assert.Equal(_folder, box.Text);
            // The tool writes two lines: the full folder path, then the service name it was given.
            Assert.Equal(new[] { _folder, "Huxley.Library.WindowsService.exe" }, File.ReadAllLines(Record));
            Assert.Equal(2, dialogs.Shown.Count);
            Assert.StartsWith("Set library location: This may take some time.", dialogs.Shown[0]);
            Assert.StartsWith("Changed library location: A new library location will be applied", dialogs.Shown[1]);
            Assert.True(_window.IsDisposed);
        }

        [Fact]
        public void Cancel_ClosesTheWindowWithoutRunningTheTool()
        {
            _window.Show();
            _window.Controls["txtToPath"].Text = _folder;
            Click("btnCancel");
            Assert.True(_window.IsDisposed);
            Assert.False(File.Exists(Record));
        }

        [Fact]
        public void SetLocation_RejectsEachInvalidFolderWithItsOwnMessage()
        {
            var cases = new[]
            {
                ("", "You have selected an empty folder."),
                (Path.Combine(_folder, "missing"), "Your selected folder does not exist."),
                ("/", "You cannot save your library in the root of a drive."),
                (Environment.GetEnvironmentVariable("UserProfile"), "You cannot save your library into system folders"),
            };
            // Each rejection leaves the window open, so the same window is reused for every case.
            foreach (var (folder, message) in cases)
            {
                var dialogs = SetLocation(folder, Dialogs.Press("OK"));
                Assert.Single(dialogs.Shown);
                Assert.StartsWith("Invalid library location: " + message, dialogs.Shown[0]);
            }

            Assert.False(_window.IsDisposed);
            Assert.False(File.Exists(Record));
        }

        [Fact]
        public void SetLocation_CancelOnTheQuestionRunsNothing()
        {
            var dialogs = SetLocation(_folder, Dialogs.Press("Cancel"));
            Assert.Single(dialogs.Shown);
            Assert.False(_window.IsDisposed);
            Assert.False(File.Exists(Record));
        }

        [Fact]
        public void SetLocation_ToolFailing_ShowsTheErrorAndKeepsTheWindow()
        {
            // Deleting the folder while the question is still open makes the tool find no folder.
            // It then exits with 1, and the program shows its error box.
            var dialogs = SetLocation(_folder, Dialogs.Press("OK", question => Directory.Delete(_folder)), Dialogs.Press("OK"));
            Assert.Equal(2, dialogs.Shown.Count);
            // The exact message is compared, and it ends with a newline.
            Assert.Equal("Error: An error has occurred while changing the library location. Please check saas.log or mmcus.log for more details." + Environment.NewLine, dialogs.Shown[1]);
            Assert.False(_window.IsDisposed);
            Assert.False(File.Exists(Record));
        }

        [Fact]
        public void SetLocation_ToolMissing_ShowsTheExceptionAndKeepsTheWindow()
        {
            var tool = Path.Combine(ExeFolder, "Huxley.Library.Setup.exe");
            // With the tool moved away, starting it throws a Win32Exception. The finally block
            // puts it back so later tests can still find it.
            File.Move(tool, tool + ".moved");
            try
            {
                var dialogs = SetLocation(_folder, Dialogs.Press("OK"), Dialogs.Press("OK"));
                Assert.Equal(2, dialogs.Shown.Count);
                Assert.StartsWith("Error: An unexpected error occurred while applying the new library location. Please check saas.log or mmcus.log and contact Technical Support for further instructions.System.ComponentModel.Win32Exception", dialogs.Shown[1]);
            }
            finally
            {
                File.Move(tool + ".moved", tool);
            }

            Assert.False(_window.IsDisposed);
        }

        /// <summary>
        /// The dialog's tree has one root, and Personal is searched for among that root's children.
        /// </summary>
        private static void ChoosePersonalFolder(Form dialog)
        {
            var tree = dialog.Controls.OfType<TreeView>().Single();
            tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().First(node => node.Text == "Personal");
        }

        private void Click(string button) => ((Button)_window.Controls[button]).PerformClick();

        /// <summary>
        /// Click runs the modal boxes to completion before it returns, so Shown is already complete
        /// when the Dialogs is disposed and handed back.
        /// </summary>
        private Dialogs SetLocation(string folder, params Action<Form>[] answers)
        {
            _window.Show();
            _window.Controls["txtToPath"].Text = folder;
            using (var dialogs = new Dialogs(answers))
            {
                Click("btnSetLocation");
                return dialogs;
            }
        }
    }
}
