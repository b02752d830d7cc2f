/*
 * Sends one DocuSign envelope built from a server-side template, with signers and document taken
 * from Docusign.ini in the temp folder. DocuSign reads the settings, calls loginApi to
 * authenticate and find the default account, builds the envelope and creates it through
 * EnvelopesApi. Each step is echoed to the caller's RichTextBox and appended to the caller's text,
 * and the method stops at the first failure. An empty return string means success, with the
 * envelope ID placed in AcknoledgmentKey; any other return is the failing step's message.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using DocuSign.eSign.Api;
using DocuSign.eSign.Client;
using DocuSign.eSign.Model;
using WindowsFormsDocusignDemo.Properties;
using System.IO;
using System.Data;
using System.Configuration;
using System.Windows.Forms;

namespace WindowsFormsDocusignDemo

{
    public class DocusignLogin
    {
        /// <summary>
        /// Read once when the object is created; both methods look up their settings here.
        /// </summary>
        Ini Inifile = new Ini(Path.GetTempPath() + @"\Docusign.ini");

        public string DocuSign(string path, string recipientName, string recipientEmail, ref RichTextBox txtMemo, ref string text, ref string AcknoledgmentKey)
        {

            // Credentials and the template ID come from the MyCredential section, recipients and
            // file details from DocuSignIni; missing keys read as empty strings.
            string username = Inifile.GetValue("UserName", "MyCredential");
            string password = Inifile.GetValue("Password", "MyCredential");
            string apiClient = Inifile.GetValue("ApiClient", "MyCredential");

            string TemplateRole = Inifile.GetValue("Template_role", "DocuSignIni");
            string Sender_Name = Inifile.GetValue("Sender_Name", "DocuSignIni");
            string Receipent_Name = Inifile.GetValue("Receipent_Name", "DocuSignIni");
            string Receipent_Email = Inifile.GetValue("Receipent_Email", "DocuSignIni");
            string TemplateRole2 = Inifile.GetValue("Template_role2", "DocuSignIni");
            string Receipent_Name2 = Inifile.GetValue("Receipent_Name2", "DocuSignIni");
            string Receipent_Email2 = Inifile.GetValue("Receipent_Email2", "DocuSignIni");
            string TemplateRole3 = Inifile.GetValue("Template_role3", "DocuSignIni");
            string Receipent_Name3 = Inifile.GetValue("Receipent_Name3", "DocuSignIni");
            string Receipent_Email3 = Inifile.GetValue("Receipent_Email3", "DocuSignIni");
            string templateName = Inifile.GetValue("Template", "DocuSignIni");
            string DeclinedDateTime = Inifile.GetValue("DeclinedDateTime", "DocuSignIni");
            string filePath = Inifile.GetValue("FilePath", "DocuSignIni");
            string filename = Inifile.GetValue("Filename", "DocuSignIni");

            // The caller's text gathers the same messages as the memo, so the caller can write
            // them to its log.
            txtMemo.AppendText("Making connection to DocuSign" + Environment.NewLine);
            txtMemo.SelectionColor = System.Drawing.Color.Green;
            txtMemo.Update();
            text = text + "Making connection to DocuSign" + Environment.NewLine;


            string loginMessage = "Start login:" +username;
            string apiAccountId = "";
            try
            {
                // Any exception from login, such as a network or authentication error, ends the
                // method and returns 'Start login:' plus the user name as the failure message.
                apiAccountId = loginApi(username, password, apiClient);
            }
            catch (Exception)
            {
                txtMemo.SelectionColor = System.Drawing.Color.Red;
                txtMemo.AppendText("Failure while connecting to DocuSign" + Environment.NewLine);
                txtMemo.Update();
                text = text + "Failure while connecting to DocuSign" + Environment.NewLine;
                return loginMessage;
            }

            txtMemo.AppendText("connection to DocuSign Successful" + Environment.NewLine);
            txtMemo.Update();
            txtMemo.SelectionColor = System.Drawing.Color.Green;
            text = text + "connection to DocuSign Successful" + Environment.NewLine;

            var envDef = new DocuSign.eSign.Model.EnvelopeDefinition();
            // The first role is always added, even when its settings are empty.
            var role = new DocuSign.eSign.Model.TemplateRole
            {
                Email = Receipent_Email,
                Name = Receipent_Name,
                RoleName = TemplateRole
            };
            
            var templateRoles = new List<DocuSign.eSign.Model.TemplateRole> {role};
            txtMemo.AppendText("Using Role " + TemplateRole + Environment.NewLine);
            txtMemo.Update();
            txtMemo.SelectionColor = System.Drawing.Color.Green;
            
            // GetValue returns an empty string for a missing Template_role2, so its length is 0
            // and the second role is skipped; the third role follows the same rule.
            var Receipent2SignHere = TemplateRole2.Length;
            if (Receipent2SignHere > 0)
            {
                var role2 = new DocuSign.eSign.Model.TemplateRole
                {
                    Email = Receipent_Email2,
                    Name = Receipent_Name2,
                    RoleName = TemplateRole2
                };
                templateRoles.Add(role2);
                txtMemo.AppendText("Adding Role " + TemplateRole2 + Environment.NewLine);
                txtMemo.Update();
                txtMemo.SelectionColor = System.Drawing.Color.Green;
            }

            var Receipent3SignHere = TemplateRole3.Length;
            if (Receipent3SignHere > 0)
            {
                var role3 = new DocuSign.eSign.Model.TemplateRole
                {
                    Email = Receipent_Email3,
                    Name = Receipent_Name3,
                    RoleName = TemplateRole3
                };

                templateRoles.Add(role3);
                txtMemo.AppendText("Adding Role " + TemplateRole3 + Environment.NewLine);
                txtMemo.Update();
                txtMemo.SelectionColor = System.Drawing.Color.Green;
            }
            txtMemo.AppendText("Using Template " + templateName + " (read from ini file)" + Environment.NewLine);
            txtMemo.Update();
            txtMemo.SelectionColor = System.Drawing.Color.Green;
            text = text + "Using Template " + templateName + " (read from ini file)" + Environment.NewLine;

            // Recipients are matched to the template's roles by RoleName.
            envDef.TemplateRoles = templateRoles;
            String templateId = Inifile.GetValue("TemplateId", "MyCredential");
            envDef.TemplateId = templateId;
            //upload document
            byte[] fileBytes;
            String readMessage = "Reading Document Failed:" + filePath;
            try
            {
                // A missing or unreadable file returns 'Reading Document Failed:' with the path,
                // before anything is sent.
                fileBytes = File.ReadAllBytes(filePath);
            }
            catch (Exception)
            {
                txtMemo.SelectionColor = System.Drawing.Color.Red;
                txtMemo.AppendText(readMessage + Environment.NewLine);
                txtMemo.Update();
                text = text + readMessage + Environment.NewLine;
                return readMessage;
            }
            var doc1 = new DocuSign.eSign.Model.Document();
            // The file travels inline as Base64 under document ID 1, with Filename as its display
            // name.
            string base64Doc = Convert.ToBase64String(fileBytes);
            doc1.DocumentBase64 = base64Doc;
            doc1.Name = filename;
            doc1.DocumentId = "1";

            envDef.Documents = new List<DocuSign.eSign.Model.Document>();
            envDef.Documents.Add(doc1); 

            envDef.Recipients = new Recipients() ;
            // The signer list stays empty; the template roles above supply the recipients.
            envDef.Recipients.Signers = new List<Signer>();

            Notification notification = new Notification();
            Reminders reminders = new Reminders();
            // The SDK model takes these settings as strings, so the flag becomes 'True' and the
            // counts '5', '3', '10' and '1': reminders start after 5 and repeat every 3, and the
            // envelope expires after 10 with a warning 1 before.
            reminders.ReminderEnabled = Convert.ToString(true);
            reminders.ReminderDelay = Convert.ToString(5);
            reminders.ReminderFrequency = Convert.ToString(3);
            Expirations expires = new Expirations();
            expires.ExpireEnabled = Convert.ToString(true);
            expires.ExpireAfter = Convert.ToString(10);
            expires.ExpireWarn = Convert.ToString(1);
            notification.Reminders = reminders;
            notification.Expirations = expires;
            envDef.Notification = notification;

            envDef.DeclinedDateTime = DeclinedDateTime;
            envDef.EmailSubject = "These Document Sent From "+Sender_Name;
            // SentDateTime is the local time in the current culture's default format.
            envDef.SentDateTime = Convert.ToString(DateTime.Now);
            // Status 'sent' asks DocuSign to send the envelope at once rather than keep it as a
            // draft.
            envDef.Status = "sent";

            txtMemo.AppendText("Uploading Document(documents name read from ini)" + Environment.NewLine);
            txtMemo.SelectionColor = System.Drawing.Color.Green;
            text = text + "Uploading Document(documents name read from ini)" + Environment.NewLine;

            // This API object takes Configuration.Default, which the last ApiClient made in loginApi
            // set: the account's base URL and the login header.
            var envelopesApi = new EnvelopesApi();
            EnvelopeSummary envelopeSummary = null;
            String uploadMessage = "Uploading Document Template:" + templateId;
            try
            {
                // Uses the account ID from loginApi; any exception here returns the upload message
                // naming the template ID.
                envelopeSummary = envelopesApi.CreateEnvelope(apiAccountId, envDef);
            }
            catch (Exception)
            {
                txtMemo.SelectionColor = System.Drawing.Color.Red;
                txtMemo.AppendText("Upload Failed " + uploadMessage + " " + System.Environment.NewLine);
                txtMemo.Update();
                txtMemo.SelectionColor = System.Drawing.Color.Red;
                text = text + "Upload Failed " + uploadMessage + " " + System.Environment.NewLine;
                return uploadMessage;
            }
            txtMemo.AppendText("Upload Successful" + System.Environment.NewLine);
            txtMemo.Update();
            txtMemo.SelectionColor = System.Drawing.Color.Green;
            text = text + "Upload Successful" + System.Environment.NewLine;
            // The envelope ID is returned with a trailing newline, which the caller writes into
            // its result files as is.
            AcknoledgmentKey = envelopeSummary.EnvelopeId + Environment.NewLine;

            return "";
        }

        public string loginApi(string usr, string pwd, string client)
        {
            // Authenticates with a header holding a JSON object of user name, password and the
            // IntegratorKey from the ini file, sent on every call of the first client. Returns the
            // ID of the account whose IsDefault is the string 'true', or null when no account
            // carries that flag. Exceptions from Login are not caught here; DocuSign catches them.
            string integratorKey = Inifile.GetValue("IntegratorKey", "DocuSignIni");
            var apiClient = new ApiClient(client);
            String authHeader =
            "{\"Username\":\"" + usr + "\", " +
            "\"Password\":\"" + pwd + "\", " +
            "\"IntegratorKey\":\"" + integratorKey + "\"}";
            apiClient.Configuration.AddDefaultHeader("X-DocuSign-Authentication", authHeader);

            // we will retrieve this from the login() results
            var authApi = new AuthenticationApi(apiClient.Configuration);
            LoginInformation loginInfo = authApi.Login();
            string accountId = null;
            foreach (LoginAccount loginAcct in loginInfo.LoginAccounts)
            {
                if (loginAcct.IsDefault == "true")
                {
                    accountId = loginAcct.AccountId;
                    // The base URL is cut at "/v2" to keep only the host part. The new client makes
                    // itself Configuration.Default's client, which the envelope API then uses.
                    apiClient = new ApiClient(loginAcct.BaseUrl.Split(new string[] { "/v2" }, StringSplitOptions.RemoveEmptyEntries)[0]);
                    break;
                }
            }
            String BaseUrl = loginInfo.LoginAccounts[0].BaseUrl;
            return accountId;
           
        }
    }
}
