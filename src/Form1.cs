/*
 * Displays the contents of a job information INI file in a list box and lets the user open the
 * output files it lists. The INI path can arrive in three ways: as the first command-line
 * argument, as the ANSI string of a WM_COPYDATA message whose dwData equals def_TagWndMsgID, or
 * from the clipboard under def_ClipboardFormat when the window receives message def_TagWndMsgID
 * itself. Every path ends in LoadInfoFromIni, which clears the list and refills it section by
 * section through LoadValueFromIni and LoadFilesFromIni. If the first argument has no ":\", it is
 * treated as an event name instead, and the form closes itself after asking the user.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace WindowsApplication1
{
    public partial class Form1 : Form
    {
        ///////////////////////////////////////////////////////////////////////////////
        // interface

        public Form1()
        {
            InitializeComponent();

            this.Text = def_TagWndTitle;    // Client form title
            // GetCommandLineArgs puts the executable path at index 0, so a passed value sits at
            // index 1 and Length must be at least 2.
            string[] args = Environment.GetCommandLineArgs();
            IntPtr hEvent;

            // If exists args, received message NPA Printer
            // else received message by clipboard format or WM_COPYDATA
            if (1 < args.Length)
            {
                // An argument containing a drive separator, such as "C:\jobs\job.ini", is treated
                // as an INI path; anything else, such as "JobEvent1", is taken as the name of a
                // named event.
                if (false == args[1].Contains(":\\"))
                {
                    // args[1] is an event name( string handle )

                    DialogResult dialogResult = MessageBox.Show(
                        "Click OK to continue to process the print job, click Cancel to cancel the conversion.",
                        "PreProc Event: " + args[1],
                        MessageBoxButtons.OKCancel);

                    if (DialogResult.Cancel == dialogResult)
                    {
                        // Cancel is reported by setting the named event; OK leaves it unset. If
                        // the event cannot be opened, OpenEvent returns zero and nothing is
                        // signalled.
                        hEvent = OpenEvent(EVENT_MODIFY_STATE, false, args[1]);
                        if (IntPtr.Zero != hEvent)
                        {
                            SetEvent(hEvent);
                            // The handle is closed right after signalling, so this process keeps
                            // no reference to the event.
                            CloseHandle(hEvent);
                        }
                    }

                    // The constructor runs before Application.Run starts the message loop, so the
                    // close is queued as WM_CLOSE and processed once the loop runs; reading
                    // this.Handle creates the window handle the message is posted to.
                    PostMessage(this.Handle, WM_CLOSE, 0, 0);
                }
                else
                {
                    // args[1] is info file name

                    LoadInfoFromIni(args[1]);
                }
            }
        }

        /// <summary>
        /// Routes the two custom notifications to LoadInfoFromIni and passes every other message to
        /// the base handler.
        /// </summary>
        protected override void DefWndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_COPYDATA:
                    {
                        // lParam points to a COPYDATASTRUCT owned by the sender, valid only while
                        // this message is being handled, so the path string is copied out before
                        // returning.
                        COPYDATASTRUCT cdsData = (COPYDATASTRUCT)m.GetLParam(typeof(COPYDATASTRUCT));

                        // Only a WM_COPYDATA whose dwData tag equals def_TagWndMsgID is loaded;
                        // lpData is read as a null-terminated ANSI string and cbData is not
                        // consulted.
                        if (def_TagWndMsgID == cdsData.dwData.ToUInt64())
                            LoadInfoFromIni(Marshal.PtrToStringAnsi(cdsData.lpData));

                        break;
                    }

                // The case label compiles because def_TagWndMsgID is a const. This message carries
                // no data itself; the INI path is taken from the clipboard instead.
                case def_TagWndMsgID:
                    {
                        object szIniFileName = Clipboard.GetData(def_ClipboardFormat);
                        // GetData returns null when the clipboard holds nothing in that format,
                        // and the list is then left as it was.
                        if (null != szIniFileName)
                            LoadInfoFromIni(szIniFileName.ToString());

                        break;
                    }

                default:
                    {
                        base.DefWndProc(ref m);
                        break;
                    }
            }
        }


        ///////////////////////////////////////////////////////////////////////////////
        // Controls Events

        private void lnkLabel_Site_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Opens the site address with the shell "open" verb, naming the browser executable
            // explicitly.
            ShellExecute(this.Handle, "open", "IExplore.exe", "http://www.virtualprinter.example", "", SW_SHOWNORMAL);
        }

        private void butt_LearnMore_Click(object sender, EventArgs e)
        {
            // Performs the same action as the link label.
            ShellExecute(this.Handle, "open", "IExplore.exe", "http://www.virtualprinter.example", "", SW_SHOWNORMAL);
        }

        private void butt_Close_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Starts SetupDrv.exe, found through the working directory or search path; ShellExecute
        /// returns without waiting for it.
        /// </summary>
        private void butt_Config_Click(object sender, EventArgs e)
        {
            // Please run this application as Administrator for vista or win7
            ShellExecute(this.Handle, 
                "open", 
                "SetupDrv.exe",
                "",
                "",
                SW_SHOWNORMAL);
        }

        /// <summary>
        /// Opens the file named on a selected "FileN=path" line with its associated program; all
        /// other lines are ignored.
        /// </summary>
        private void listBox_IniFile_DoubleClick(object sender, EventArgs e)
        {
            int i;
            if( null == listBox_IniFile.SelectedItem )
                return;
            string szFileName = listBox_IniFile.SelectedItem.ToString();

            // "FileCount" also starts with "File", so it has to be ruled out before the next test.
            if( szFileName.StartsWith("FileCount", StringComparison.Ordinal) )
                return;
            if( szFileName.StartsWith("File", StringComparison.Ordinal) )
            {
                // For example, "File0=C:\out\doc.pdf" gives i = 5, and Remove(0, 6) leaves
                // "C:\out\doc.pdf".
                i = szFileName.IndexOf('=');
                if( 0 < i )
                {
                    szFileName = szFileName.Remove(0, i+1);
                    ShellExecute(this.Handle, 
                        "open", 
                        szFileName,
                        "",
                        "",
                        SW_SHOWNORMAL);
                }
            }
        }

        ///////////////////////////////////////////////////////////////////////////////
        // implementation

        int LoadValueFromIni(string szIniFileName, string szKeyName, string szValueName)
        {
            // Reads one key from one section and appends it to the list as "Key=Value"; returns
            // the number of characters GetPrivateProfileString copied.
            StringBuilder szReturnedString = new StringBuilder(1024);
            int nReturnValue;

            // A missing key or file yields the empty default, so the line still appears as "Key="
            // and the return value is 0. Values longer than the 1024-character buffer are cut off.
            nReturnValue = Form1.GetPrivateProfileString(
                szKeyName,              // section name
                szValueName,            // key name
                "",                     // default string
                szReturnedString,       // destination buffer
                1024,                   // size of destination buffer
                szIniFileName);         // initialization file name

            listBox_IniFile.Items.Add(szValueName + "=" + szReturnedString.ToString());

            return nReturnValue;
        }

        /// <summary>
        /// Appends a blank separator, a "[Section]" header and the FileCount line, then one
        /// "FileN=path" line per index; returns the count it read.
        /// </summary>
        int LoadFilesFromIni(string szIniFileName, string szKeyName)
        {
            int nFileIndex, nFileCount;
            StringBuilder szReturnedString = new StringBuilder(1024);
            string szFieldName;

            listBox_IniFile.Items.Add("");
            listBox_IniFile.Items.Add("[" + szKeyName + "]");

            szFieldName = "FileCount";

            // A missing section or key gives the default 0, so only the header and "FileCount=0"
            // are shown.
            nFileCount = Form1.GetPrivateProfileInt(
               szKeyName,               // section name
               szFieldName,             // key name
               0,                       // default value
               szIniFileName);          // initialization file name

            listBox_IniFile.Items.Add(szFieldName + "=" + nFileCount.ToString());

            // With FileCount=3 this reads File0, File1 and File2; a zero or negative count reads
            // none.
            for(nFileIndex = 0; nFileIndex < nFileCount; nFileIndex++)
            {
                szFieldName = "File" + nFileIndex.ToString();

                // The same buffer is reused on every pass; each call writes either the value or
                // the empty default into it, so an absent key shows as empty rather than as the
                // previous value.
                Form1.GetPrivateProfileString(
                    szKeyName,              // section name
                    szFieldName,            // key name
                    "",                     // default string
                    szReturnedString,       // destination buffer
                    1024,                   // size of destination buffer
                    szIniFileName);         // initialization file name

                listBox_IniFile.Items.Add(szFieldName + "=" + szReturnedString.ToString());
            }

            return nFileCount;
        }

        /// <summary>
        /// Rebuilds the whole list from one INI file: the [Info] and [Distribution] keys in a fixed
        /// order, then each file-type section. The order of the calls is the order of the lines
        /// shown.
        /// </summary>
        void LoadInfoFromIni(string szIniFileName)
        {
            // Clearing first means each newly received file replaces the previous display rather
            // than being appended to it.
            listBox_IniFile.Items.Clear();

            // [Info]
            string szSectionName = "Info";

            listBox_IniFile.Items.Add("[Info]");

            string szValueName = "TerminalName";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "ComputerName";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "UserName";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "PrinterName";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "DocumentName";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "PageWidth_Mm";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "PageHeight_Mm";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "PageWidth_Pixel";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "PageHeight_Pixel";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "Orientation";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "PaperSize";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "PaperWidth";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "PaperLenght";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "Copies";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "PrintQuality";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "XResolution";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "YResolution";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "Color";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "Collate";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "JobPagesPerSide";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "JobId";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "TotalPages";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            /////////////////////////////////////////////////////
            // [Distribution]

            szSectionName = "Distribution";

            // The blank line separates sections in the list, matching the one LoadFilesFromIni
            // adds before each file section.
            listBox_IniFile.Items.Add("");
            listBox_IniFile.Items.Add("[Distribution]");

            szValueName = "TransMode";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "AppFileName";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "TagWndMsgID";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "TagWndClass";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "TagWndTitle";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "ClipboardFormat";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "PrinterName";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            szValueName = "Target HWND";
            LoadValueFromIni(szIniFileName, szSectionName, szValueName);

            /////////////////////////////////////////////////////
            // [PDF]

            szSectionName = "PDF";
            // Each file-type section is read the same way: its FileCount, then that many File
            // entries.
            LoadFilesFromIni(szIniFileName, szSectionName);

            /////////////////////////////////////////////////////
            // [TXT]

            szSectionName = "TXT";
            LoadFilesFromIni(szIniFileName, szSectionName);

            /////////////////////////////////////////////////////
            // [JPG]

            szSectionName = "JPG";
            LoadFilesFromIni(szIniFileName, szSectionName);

            /////////////////////////////////////////////////////
            // [GIF]

            szSectionName = "GIF";
            LoadFilesFromIni(szIniFileName, szSectionName);

            /////////////////////////////////////////////////////
            // [PNG]

            szSectionName = "PNG";
            LoadFilesFromIni(szIniFileName, szSectionName);

            /////////////////////////////////////////////////////
            // [BMP]

            szSectionName = "BMP";
            LoadFilesFromIni(szIniFileName, szSectionName);

            /////////////////////////////////////////////////////
            // [TIF]

            szSectionName = "TIF";
            LoadFilesFromIni(szIniFileName, szSectionName);

            /////////////////////////////////////////////////////
            // [TGA]

            szSectionName = "TGA";
            LoadFilesFromIni(szIniFileName, szSectionName);

            /////////////////////////////////////////////////////
            // [PCX]

            szSectionName = "PCX";
            LoadFilesFromIni(szIniFileName, szSectionName);

            /////////////////////////////////////////////////////
            // [EMF]

            szSectionName = "EMF";
            LoadFilesFromIni(szIniFileName, szSectionName);

            /////////////////////////////////////////////////////
            // [SPL]

            szSectionName = "SPL";
            LoadFilesFromIni(szIniFileName, szSectionName);

            // Moves the form to the front of the z-order so the newly loaded data is visible.
            this.BringToFront();
        }

        /// <summary>
        /// Mirrors the Win32 COPYDATASTRUCT. The field order and the pointer-sized dwData and
        /// lpData must stay as they are for GetLParam to marshal it correctly.
        /// </summary>
        public struct COPYDATASTRUCT
        {
            public UIntPtr dwData;
            public uint cbData;
            public System.IntPtr lpData;
        }

        /// <summary>
        /// Access right that SetEvent needs on the handle returned by OpenEvent.
        /// </summary>
        public const int EVENT_MODIFY_STATE = 2;
        public const int WM_CLOSE = 0x0010;
        public const int SW_SHOWNORMAL = 1;
        public const int WM_COPYDATA = 0x004A;
        /// <summary>
        /// The constructor sets the form's title to this value.
        /// </summary>
        public const string def_TagWndTitle = "Your Virtual Printer Example Title";   // Just for test
        /// <summary>
        /// Serves both as a custom window message number and as the dwData tag that a WM_COPYDATA
        /// must carry.
        /// </summary>
        public const int def_TagWndMsgID = 0x8000;
        /// <summary>
        /// Name of the registered clipboard format that holds the INI path for message
        /// def_TagWndMsgID.
        /// </summary>
        public const string def_ClipboardFormat = "Your Virtual Printer Example Clipboard Format";   // Just for test

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParam, string lpDirectory,
            int nShowCmd);

        /// <summary>
        /// CharSet.Auto picks the Unicode entry points on current Windows, so strings marshal as
        /// UTF-16 and the StringBuilder capacity is counted in characters.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Auto)]
        public static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, int nSize, string lpFileName);
        [DllImport("kernel32", CharSet = CharSet.Auto)]
        public static extern int GetPrivateProfileInt(string lpAppName, string lpKeyName, int nDefault, string lpFileName);

        [DllImport("kernel32", CharSet = CharSet.Auto)]
        public static extern IntPtr OpenEvent(uint dwDesiredAccess, bool bInheritHandle, string lpName);

        [DllImport("kernel32", CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32", CharSet = CharSet.Auto)]
        public static extern bool SetEvent(IntPtr hEvent);

        [DllImport("user32", CharSet = CharSet.Auto)]
        public static extern bool PostMessage(IntPtr hWnd, uint Msg, uint wParam, uint lParam);

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Disposes the designer's components container only when called from Dispose(), then lets
        /// the base class release the window.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if ((disposing) && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void butt_Clear_Click(object sender, EventArgs e)
        {
            // Only empties the display; the next notification reloads it from its INI file.
            listBox_IniFile.Items.Clear();
        }

        private void butt_SetupPrinter_Click(object sender, EventArgs e)
        {
        }
    }
}
