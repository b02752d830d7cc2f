/*
 * Runs the program's DocuSign send end to end. Each test writes a Docusign.ini that points the
 * program at a local DocuSignServer and at a document in its own temporary folder. It then calls
 * frmMainProgram.docusign and reads the docusign.out left in the temporary directory. The
 * assertions compare that output with the envelopes the server holds and with the success or error
 * log written under the folder's logs directory.
 */
using System;
using System.IO;
using System.Linq;
using WindowsFormsDocusignDemo;
using Xunit;

namespace WindowsFormsDocusignDemo.Tests
{
    /// <summary>
    /// The program's send, as Program starts it, against the stand-in DocuSign server. Run under xvfb-run with MONO_IOMAP=all.
    /// </summary>
    public class SendTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own server on a free
        /// port with no envelopes, and Dispose stops it.
        /// </summary>
        private readonly DocuSignServer.DocuSignServer server = new DocuSignServer.DocuSignServer();
        private readonly string folder = Path.Combine(Path.GetTempPath(), "DocusignTests" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The test expects sender-password to match a user in the server's data.json and any other
        /// value to fail authentication. The document argument names the file FilePath points to,
        /// and only Contract.txt is ever created.
        /// </summary>
        private string Run(string password, string document = "Contract.txt")
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Contract.txt"), "The contract.");
            File.WriteAllText(Path.GetTempPath() + @"\Docusign.ini", string.Join("\n",
                "[MyCredential]", "UserName=sender@example.com", "Password=" + password, $"ApiClient={server.BaseUrl}/restapi", "TemplateId=template-1",
                "[DocuSignIni]", "IntegratorKey=demo-integrator-key", "Template_role=Signer", "Receipent_Name=Alice", "Receipent_Email=alice@example.com",
                "Template_role3=Witness", "Receipent_Name3=Walter", "Receipent_Email3=walter@example.com",
                "FilePath=" + Path.Combine(folder, document), "Filename=Contract.txt", "logpath=" + Path.Combine(folder, "logs")));
            using (frmMainProgram form = new frmMainProgram())
            {
                form.docusign();
            }
            return File.ReadAllText(Path.GetTempPath() + "docusign.out");
        }

        [Fact]
        public void SendsTheDocumentToTheConfiguredRoles()
        {
            string output = Run("sender-password");

            var envelope = Assert.Single(server.Envelopes.Values);
            Assert.Contains("AcknoledgmentKey=" + envelope["envelopeId"], output);
            Assert.Equal("template-1", (string)envelope["templateId"]);
            // The two roles of the ini, Template_role and Template_role3, must arrive as signers
            // in that order.
            Assert.Equal(new[] { "Signer", "Witness" }, envelope["recipients"]["signers"].Select(s => (string)s["roleName"]));
            // The server stores the document as base64, so it is decoded before it is compared
            // with the text written to Contract.txt.
            Assert.Equal("The contract.", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String((string)envelope["documents"][0]["documentBase64"])));
            string log = Assert.Single(Directory.GetFiles(Path.Combine(folder, "logs"), "DocusignlogResult_Success_*.txt"));
            Assert.Equal(output, File.ReadAllText(log));
        }

        [Fact]
        public void AWrongPasswordWritesTheErrorLogWithTheWholeProgress()
        {
            string output = Run("wrong");

            Assert.Empty(server.Envelopes);
            Assert.StartsWith("Error=Yes", output);
            // The progress lines must appear one right after another, each ended by
            // Environment.NewLine.
            Assert.Contains("Reading Ini File" + Environment.NewLine + "Making connection to DocuSign" + Environment.NewLine + "Failure while connecting to DocuSign", output);
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "logs"), "DocusignlogResult_Error_*.txt"));
        }

        [Fact]
        public void AMissingDocumentWritesTheErrorLog()
        {
            string output = Run("sender-password", "Missing.txt");

            Assert.Empty(server.Envelopes);
            Assert.StartsWith("Error=Yes", output);
            Assert.Contains("Reading Document Failed:" + Path.Combine(folder, "Missing.txt"), output);
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "logs"), "DocusignlogResult_Error_*.txt"));
        }
    }
}
