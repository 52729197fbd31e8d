/*
 * Drives the window through its message handler the way the printer would and checks what it lists
 * and which programs it starts. A subclass makes the protected WndProc and On... handlers callable
 * and builds native WM_COPYDATA blocks. Each test gets a fresh temporary folder, a shown form and
 * PATH with that folder first, so small shell scripts standing in for external programs are found
 * and record their arguments. A program that has started is detected by polling for its .done
 * file. Tests run one at a time because PATH, the clipboard and Application state are
 * process-wide.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using WindowsApplication1;
using Xunit;

[assembly: Xunit.v3.Parallelization(Mode = Xunit.Sdk.ParallelMode.None)]

// Form1 with its message handling reachable, as a window gets messages from the printer.
class PrinterTarget : Form1
{
    /// <summary>
    /// WndProc handles the message synchronously, so lParam only has to stay valid until this
    /// returns; wParam is always zero.
    /// </summary>
    public void Send(int msg, IntPtr lParam)
    {
        Message m = Message.Create(Handle, msg, IntPtr.Zero, lParam);
        WndProc(ref m);
    }

    public ListBox List => (ListBox)Controls["listBox_IniFile"];

    public void ClickButton(string button) => ((Button)Controls[button]).PerformClick();

    // Raises a control's event as the mouse would, through its protected On... method.
    public void Raise(Control control, string onEvent, EventArgs args) =>
        control.GetType().GetMethod(onEvent, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Invoke(control, new object[] { args });

    /// <summary>
    /// The double-click is handled against whatever selection results, so a null line covers the
    /// case where nothing is selected.
    /// </summary>
    public void DoubleClickLine(string line)
    {
        List.SelectedItem = line;
        Raise(List, "OnDoubleClick", EventArgs.Empty);
    }

    // Hands the path over by WM_COPYDATA, as the printer does, with the given dwData, in the
    // native COPYDATASTRUCT layout: dwData and lpData pointer-sized, lpData after cbData's padding.
    public void SendCopyData(string path, uint dwData)
    {
        // cbData is path.Length + 1 to count the terminating null, which assumes one byte per
        // character. On 64-bit the offsets are 0, 8 and 16 in a 24-byte block. Writing cbData
        // pointer-sized also fills the padding before lpData.
        IntPtr lpData = Marshal.StringToHGlobalAnsi(path), lParam = Marshal.AllocHGlobal(3 * IntPtr.Size);
        Marshal.WriteIntPtr(lParam, 0, (IntPtr)dwData);
        Marshal.WriteIntPtr(lParam, IntPtr.Size, (IntPtr)(path.Length + 1));
        Marshal.WriteIntPtr(lParam, 2 * IntPtr.Size, lpData);
        Send(Form1.WM_COPYDATA, lParam);
        // Freeing right after Send is possible only because the message was handled synchronously.
        Marshal.FreeHGlobal(lpData);
        Marshal.FreeHGlobal(lParam);
    }
}

public class Form1Tests : IDisposable
{
    /// <summary>
    /// A Guid keeps the folder unique, and a new class instance is made for each test, so every
    /// test starts with an empty folder and a new form.
    /// </summary>
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "form1-" + Guid.NewGuid())).FullName;
    readonly PrinterTarget form = new PrinterTarget();
    readonly string path = Environment.GetEnvironmentVariable("PATH");

    // The programs that a test writes in its folder are found on PATH, as ShellExecute finds them.
    public Form1Tests()
    {
        // The separator is ':', as on the Unix-like host that runs the shell scripts. Putting the
        // folder first lets its scripts win over same-named programs elsewhere on PATH.
        Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
        form.Show();
    }

    public void Dispose()
    {
        // PATH is restored before the folder is deleted recursively, so later tests never search a
        // folder that no longer exists.
        Environment.SetEnvironmentVariable("PATH", path);
        form.Dispose();
        Directory.Delete(dir, true);
    }

    // Writes a job's .INI as the printer does and gives its path as a Windows path.
    string WriteJob(string text)
    {
        // The file name is fixed, so each call overwrites the previous job. The path changes only
        // by the "C:" prefix and flipped slashes, e.g. /tmp/form1-x/info.ini becomes
        // C:\tmp\form1-x\info.ini.
        File.WriteAllText(Path.Combine(dir, "info.ini"), text);
        return "C:" + Path.Combine(dir, "info.ini").Replace('/', '\\');
    }

    const string Job = "[Info]\r\nUserName=alice\r\nTotalPages=2\r\n[Distribution]\r\nTransMode=1\r\n[PDF]\r\nFileCount=2\r\nFile0=C:\\out\\a.pdf\r\nFile1=C:\\out\\b.pdf\r\n";

    static string[] Lines(ListBox list) => list.Items.Cast<object>().Select(o => o.ToString()).ToArray();

    // Runs Program.Main; whileOpen sees the window once its message loop runs.
    static Form1 RunProgram(Action<Form1> whileOpen)
    {
        Form1 form = null;
        EventHandler idle = null;
        idle = (s, e) =>
        {
            // The handler removes itself first so whileOpen runs only once, on the first idle.
            Application.Idle -= idle;
            // The exact type test skips the fixture's own PrinterTarget, which is also an open
            // Form1.
            form = Application.OpenForms.OfType<Form1>().First(f => f.GetType() == typeof(Form1));
            whileOpen(form);
        };
        Application.Idle += idle;
        // This blocks until Main's message loop ends, so the returned form is the one whileOpen
        // saw, by then closed.
        typeof(Form1).Assembly.EntryPoint.Invoke(null, null);
        return form;
    }

    // Writes an executable that records its arguments in the file name.done.
    string WriteProgram(string name)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, "#!/bin/sh\necho \"$@\" > \"$0.done\"\n");
        Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        return path;
    }

    static string WaitForFile(string path)
    {
        // It polls for up to 100 × 50 ms, about five seconds. The extra sleep gives the script
        // time to finish writing, and null means the program never ran.
        for (int i = 0; i < 100 && !File.Exists(path); i++)
            Thread.Sleep(50);
        Thread.Sleep(50);
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }

    [Fact]
    public void StartOpensTheWindowWithItsTextAndAnEmptyList()
    {
        string title = null, label = null, help = null;
        int items = -1;
        RunProgram(f =>
        {
            title = f.Text;
            label = f.Controls["label1"].Text;
            help = f.Controls["textBox1"].Text;
            items = ((ListBox)f.Controls["listBox_IniFile"]).Items.Count;
            f.Close();
        });
        Assert.Equal(Form1.def_TagWndTitle, title);
        Assert.StartsWith("This is a sample of application demonstrating the info on the printed document.", label);
        Assert.Contains("FileN=", help);
        Assert.Equal(0, items);
    }

    [Fact]
    public void CloseEndsTheProgram()
    {
        Form1 closed = RunProgram(f => ((Button)f.Controls["butt_Close"]).PerformClick());
        Assert.True(closed.IsDisposed);
    }

    [Fact]
    public void ClearEmptiesTheList()
    {
        form.List.Items.Add("[Info]");
        form.ClickButton("butt_Clear");
        Assert.Empty(form.List.Items);
    }

    [Fact]
    public void CopyDataListsTheJob()
    {
        form.SendCopyData(WriteJob(Job), Form1.def_TagWndMsgID);
        string[] lines = Lines(form.List);

        // The 68 lines are the [Info] header and its 22 keys, a blank line, [Distribution] and its
        // 8 keys, then 11 file sections of three lines each. [PDF] adds 2 more lines for File0 and
        // File1.
        Assert.Equal(1 + 22 + 2 + 8 + 11 * 3 + 2, lines.Length);
        Assert.Equal(new[] { "[Info]", "TerminalName=", "ComputerName=", "UserName=alice" }, lines.Take(4));
        Assert.Equal("TotalPages=2", lines[22]);
        Assert.Equal(new[] { "", "[Distribution]", "TransMode=1" }, lines.Skip(23).Take(3));
        // [PDF] begins at index 33 = 1 + 22 + 2 + 8.
        Assert.Equal(new[] { "", "[PDF]", "FileCount=2", "File0=C:\\out\\a.pdf", "File1=C:\\out\\b.pdf", "", "[TXT]", "FileCount=0" }, lines.Skip(33).Take(8));
        Assert.Equal(new[] { "", "[SPL]", "FileCount=0" }, lines.Skip(lines.Length - 3));
    }

    [Fact]
    public void ClipboardMessageListsTheJob()
    {
        Clipboard.SetData(Form1.def_ClipboardFormat, WriteJob(Job));
        // With lParam zero, the path comes from the clipboard format instead of a COPYDATASTRUCT.
        form.Send(Form1.def_TagWndMsgID, IntPtr.Zero);
        Assert.Equal("UserName=alice", form.List.Items[3]);
        // Index 37 is File1: blank 33, [PDF] 34, FileCount 35, File0 36.
        Assert.Equal("File1=C:\\out\\b.pdf", form.List.Items[37]);
    }

    [Fact]
    public void MissingFileOrForeignCopyDataListNothing()
    {
        form.SendCopyData(Path.Combine(dir, "none.ini"), Form1.def_TagWndMsgID);
        string[] lines = Lines(form.List);
        // Without the file, every section is still listed, with empty values and FileCount=0, and
        // no file lines are added.
        Assert.Equal(1 + 22 + 2 + 8 + 11 * 3, lines.Length);
        Assert.All(lines.Where(l => l.Contains("=")), l => Assert.True(l.EndsWith("=") || l == "FileCount=0", l));

        form.SendCopyData(WriteJob(Job), 0x8001);
        // Any dwData other than the message ID leaves the list exactly as it was.
        Assert.Equal(lines, Lines(form.List));
    }

    [Theory]
    [InlineData("Escape", "set: the conversion is cancelled")]
    [InlineData("Return", "left alone: the conversion goes on")]
    public void PreProcessDialogSetsTheEventOnlyOnCancel(string key, string said)
    {
        string bin = AppDomain.CurrentDomain.BaseDirectory;
        // The test-folder helper loads the application and reports whether the pre-processing
        // event was set. A second process waits for the dialog titled "PreProc Event: " and
        // presses the key.
        Process printer = Process.Start(new ProcessStartInfo(Path.Combine(bin, "printer"), "\"" + Path.Combine(bin, "WindowsApplication1.exe") + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
        Process person = Process.Start("xdotool", "search --sync --name \"^PreProc Event: \" windowfocus key " + key);
        Assert.True(person.WaitForExit(30000));
        Assert.True(printer.WaitForExit(30000));
        Assert.Contains(said, printer.StandardOutput.ReadToEnd());
    }

    [Fact]
    public void DoubleClickOnAFileLineOpensThatFile()
    {
        string program = WriteProgram("page.sh");
        form.SendCopyData(WriteJob("[PDF]\nFileCount=1\nFile0=" + program + "\n"), Form1.def_TagWndMsgID);
        form.DoubleClickLine("File0=" + program);
        // The script is started with no arguments, so its recorded line trims to "".
        Assert.Equal("", WaitForFile(program + ".done"));
    }

    [Fact]
    public void DoubleClickElsewhereOpensNothing()
    {
        // The script named 1 would run if the value of FileCount=1 were opened as a file.
        string program = WriteProgram("page.sh"), count = WriteProgram("1");
        form.SendCopyData(WriteJob("[Distribution]\nAppFileName=" + program + "\n[PDF]\nFileCount=1\n"), Form1.def_TagWndMsgID);
        form.DoubleClickLine("AppFileName=" + program);
        form.DoubleClickLine("FileCount=1");
        form.DoubleClickLine(null);
        Assert.Null(WaitForFile(program + ".done"));
        Assert.False(File.Exists(count + ".done"));   // the wait above gave it as long
    }

    [Fact]
    public void ConfigureStartsTheDriverSetup()
    {
        string setup = WriteProgram("SetupDrv.exe");
        form.ClickButton("butt_Config");
        Assert.Equal("", WaitForFile(setup + ".done"));
    }

    [Fact]
    public void LearnMoreAndTheLinkOpenTheSite()
    {
        string browser = WriteProgram("IExplore.exe");
        form.ClickButton("butt_LearnMore");
        Assert.Equal("http://www.virtualprinter.example", WaitForFile(browser + ".done"));

        File.Delete(browser + ".done");
        LinkLabel link = (LinkLabel)form.Controls["lnkLabel_Site"];
        // LinkLabel has no public way to click a link, so its first link is raised through
        // OnLinkClicked.
        form.Raise(link, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link.Links[0]));
        Assert.Equal("http://www.virtualprinter.example", WaitForFile(browser + ".done"));
    }
}
