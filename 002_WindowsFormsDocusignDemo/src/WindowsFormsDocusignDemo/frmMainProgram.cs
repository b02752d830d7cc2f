/*
 * Runs a single DocuSign send as soon as the window is first shown, and records the outcome in
 * files. Shown calls docusign on the UI thread with the Exit button hidden, so progress appears
 * only through the memo's Update calls. docusign passes recipient and file settings to
 * DocusignLogin.DocuSign, then writes a timestamped log in the ini's logpath folder and a
 * docusign.out file in the temp folder; success closes the application, failure leaves it open
 * with Exit visible.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Threading;

namespace WindowsFormsDocusignDemo
{
    public partial class frmMainProgram : Form
    {
        public frmMainProgram()
        {
            InitializeComponent();
        }

        private void frmMainProgram_Load(object sender, EventArgs e)
        {
            btnexit.Visible = false;
        }

        private void frmMainProgram_Shown(object sender, EventArgs e)
        {
            btnexit.Visible = false;
            docusign();
            btnexit.Visible = true;
        }
        private void btnexit_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        public void docusign()
        {
            txtMemo.SelectionColor = Color.Green;

            string Receipent, Receipentmail, filepath;
            string text;

            
            text = "Start Applicaion " + Environment.NewLine;

            txtMemo.AppendText("Reading Ini File" + Environment.NewLine);
            txtMemo.Update();
            txtMemo.SelectionColor = Color.Green;
            text = text + "Reading Ini File" + Environment.NewLine;
            // The same ini file DocusignLogin reads; it is parsed again here.
            Ini Inifile = new Ini(Path.GetTempPath() + @"\Docusign.ini");
            Receipent = Inifile.GetValue("Receipent_Name", "DocuSignIni");
            Receipentmail = Inifile.GetValue("Receipent_Email", "DocuSignIni");
            filepath = Inifile.GetValue("FilePath", "DocuSignIni");
            
            DocusignLogin user = new DocusignLogin();
            string AcknoledgmentKey="";
            string outFilePath = Path.GetTempPath()  + "docusign.out";

            string result = user.DocuSign(filepath, Receipent, Receipentmail, ref txtMemo, ref text, ref AcknoledgmentKey);
            // An empty result is the only success signal from DocuSign.
            if (result == "")
            {
                string logPath = Inifile.GetValue("logpath", "DocuSignIni");
                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }

                DateTime now = DateTime.Now;

                text = text + Environment.NewLine;
                // Result files hold key=value lines: Error=No, an empty ErrorMessage, and the
                // envelope ID, whose trailing newline leaves an empty line after it.
                string filetext = "Error=No " + Environment.NewLine + "ErrorMessage =" + Environment.NewLine + "AcknoledgmentKey="+ AcknoledgmentKey + Environment.NewLine;
                text = text + filetext + Environment.NewLine;
                // The 14-digit year-to-second stamp keeps log names apart unless two runs finish
                // in the same second.
                String stamp = now.ToString("yyyyMMddHHmmss");
                //write log result
                File.WriteAllText(logPath + @"\DocusignlogResult_Success_" + stamp + ".txt", filetext);

                text = text + " Closing Application " + Environment.NewLine;
                txtMemo.AppendText("Closing Application " + Environment.NewLine);
                txtMemo.FindForm();
                txtMemo.Update();
                
                File.WriteAllText(outFilePath, filetext);
                // The pause keeps the final memo line on screen for a second before the
                // application exits.
                Thread.Sleep(1000);

                Application.Exit();
            }
            else
            {
                txtMemo.SelectionColor = Color.Red;
                txtMemo.AppendText("Closing Application " + Environment.NewLine);
                // ErrorMessage carries the whole progress text gathered so far, across several
                // lines, ending with the failing step's message.
                string filetext = "Error=Yes " + Environment.NewLine + "ErrorMessage =" + text + Environment.NewLine;
                text = text + filetext + Environment.NewLine;

                DateTime now = DateTime.Now;
                text = text + Environment.NewLine;
                String stamp = now.ToString("yyyyMMddHHmmss");
                //write log result
                string logPath = Inifile.GetValue("logpath", "DocuSignIni");
                // check log directory exits
                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }
                text = text + Environment.NewLine;
                txtMemo.SelectionColor = Color.Red;
                txtMemo.AppendText(text);
                txtMemo.Update();
                File.WriteAllText(logPath + @"\DocusignlogResult_Error_" + stamp + ".txt", filetext);

                // On failure the application stays open, and Exit becomes visible once Shown
                // resumes.
                File.WriteAllText(outFilePath, filetext);

            }

        }

    }

}
