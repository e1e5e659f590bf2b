/*
 * Queues outgoing e-mails and sends them over SMTP on a single background thread. When a
 * WM33_Message definition exists, each message is also logged as a WM33_Message record. The public
 * SendMail overloads build a mailItem, whose constructor writes the log row. PrepareMessage then
 * builds the MailMessage, UpdateContacts links the recipients to contacts, and the item joins the
 * static queue. The queue lock also guards the worker thread reference, so a worker starts only
 * when none is running, and the worker clears that reference before exiting on an empty queue.
 * Failed sends stay queued and are retried with a growing delay until their retry count passes
 * nine, with each status written back through SaveDB.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Net.Configuration;
using System.Net;
using DynamicObjects;
using EvnoTia;
using System.ComponentModel;

namespace StormCMS
{
    /// <summary>
    /// Holds only static state and static methods; the instance constructor is empty, so callers
    /// work through the static SendMail overloads and RemoveNewsletter.
    /// </summary>
    public class MailHelper
    {
        /// <summary>
        /// One queued e-mail with its send state: the MailMessage built by PrepareMessage, the
        /// retry count and last attempt time read by the worker loop, and the id of its log row.
        /// Dispose releases the attachment files once the item leaves the queue.
        /// </summary>
        protected class mailItem : IDisposable
        {
            #region Constructors
            public mailItem(string sender, string recipient, string bcc, string subject, string text, bool isHtml, String[] files, bool allowMultiRecipients, int l_id, String contactModuleKey)
            {
                this.sender = sender;
                this.recipient = recipient;
                this.bcc = bcc;
                this.subject = subject;
                this.text = text; 
                this.isHtml = isHtml;
                this.files = files;
                this.allowMultiRecipients = allowMultiRecipients;
                this.L_id = l_id;
                this.moduleKey = contactModuleKey;

                // The message is logged only when a WM33_Message definition is registered;
                // otherwise msgId stays at -1, and UpdateContacts and SaveDB skip all database
                // work for this item.
                DObject msgDb = null;
                if (StormCMSSystem.Binder.Definition.DefinitionByName("WM33_Message") != null)
                {
                    msgDb = StormCMSSystem.Binder.NewObject("WM33_Message");
                    msgDb["Date"].Value = DateTime.Now;
                    msgDb["Type"].Value = 1; // Email
                    msgDb["Subject"].Value = subject;
                    // With attachments, the stored message text is the body, a blank line, then
                    // one File[i] entry per file string, so the log shows what was attached.
                    if (files != null && files.Length > 0)
                    {
                        StringBuilder filesSb = new StringBuilder();
                        filesSb.AppendLine(text);
                        filesSb.AppendLine();
                        for (int i = 0; i < files.Length; i++)
                        {
                            filesSb.AppendFormat("File[{0}] = '{1}\n'", i, files[i]);
                        }
                        msgDb["Message"].Value = filesSb.ToString();
                    }
                    else
                    {
                        msgDb["Message"].Value = text;
                    }

                    // An L_id below zero leaves the field unset.
                    if (L_id > -1)
                    {
                        msgDb["L_id"].Value = L_id;
                    }

                    // A failed save is swallowed and leaves msgId at -1, so the mail is still sent
                    // but nothing further is recorded for it.
                    try
                    {
                        msgDb.Save();
                        this.msgId = (int)msgDb.PrimaryKey;
                    }
                    catch
                    {
                        this.msgId = -1;
                    }
                }
            }
            #endregion

            #region Fields
            private String sender;
            private String recipient;
            private String bcc;
            private String subject;
            private String text;
            private bool isHtml;
            private String[] files;
            private bool allowMultiRecipients;
            private String moduleKey = "";
            private int L_id;
            #endregion

            #region Properties
            /// <summary>
            /// Time the last SMTP attempt began; the worker measures the retry delay from it. It
            /// stays at MinValue until the first attempt.
            /// </summary>
            internal DateTime lastSend = DateTime.MinValue; 
            /// <summary>
            /// Raised only by SaveDB(true, ...) after a failed send that should be retried; zero
            /// means the item has never failed and is picked without delay.
            /// </summary>
            internal int retryCount;
            internal int msgId = -1;
            private MailMessage msg;
            #endregion

            #region Methods
            public void UpdateContacts()
            {
                UpdateContacts(moduleKey);
            }

            /// <summary>
            /// Must run after PrepareMessage succeeds, because it reads the To and Bcc lists of
            /// msg. Each address goes through StormCMSSystem.AddContact, and addresses for which it
            /// returns null are skipped.
            /// </summary>
            public void UpdateContacts(String moduleKey)
            {
                if (msgId > -1)
                {

                    DObject msgDb = StormCMSSystem.Binder.GetObject("WM33_Message", msgId);
                    List<DObject> contacts = new List<DObject>();

                    // seznam veech prijemcu
                    foreach (MailAddress to in msg.To)
                    {
                        DObject contact = StormCMSSystem.AddContact(to.Address, moduleKey, false);
                        if (contact != null)
                        {
                            contacts.Add(contact);
                        }
                    }
                    foreach (MailAddress to in msg.Bcc)
                    {
                        DObject contact = StormCMSSystem.AddContact(to.Address, moduleKey, false);
                        if (contact != null)
                        {
                            contacts.Add(contact);
                        }
                    }

                        // na kazdy kontakt si vytvorim kopii
                        for(int i=0;i<contacts.Count;i++)
                        {
                            DObject ctr = contacts[i];

                            // When a WM37_ContactMessages definition exists, the single message
                            // row gets one slave row per contact. Without it, the first contact is
                            // written onto the original message row and each further contact gets
                            // a full copy of that row, so three recipients give three WM33_Message
                            // rows.
                            if (StormCMSSystem.Binder.Definition.DefinitionByName("WM37_ContactMessages") != null)
                            {
                                DObject cMsgDb = msgDb.Slaves.NewObject("WM37_ContactMessages", "", true);

                                cMsgDb["WM16_id"].Value = ctr.PrimaryKey;

                                cMsgDb.Save();
                            }
                            else
                            {

                                DObject m;
                                if (i == 0)
                                {
                                    m = msgDb;
                                }
                                else
                                {
                                    m = StormCMSSystem.Binder.NewObject("WM33_Message");

                                    m.CopyFrom(msgDb);
                                }

                                m["WM16_id"].Value = ctr.PrimaryKey;

                                m.Save();
                            }

                        }


                }
            }

            /// <summary>
            /// Writes the status, retry time, retry count and the whole error log onto the message
            /// row. addRetry raises retryCount before the msgId check, so the retry delay still
            /// grows for items with no log row. endMsg marks the message finished by setting Sended
            /// and sends any collected errors to the exception log. A failing save is logged and
            /// not rethrown.
            /// </summary>
            public void SaveDB(bool addRetry, bool endMsg, String status)
            {
                if (addRetry)
                {
                    retryCount++;
                }

                if (msgId > -1)
                {
                    try
                    {
                        DObject msgDb = StormCMSSystem.Binder.GetObject("WM33_Message", msgId);
                        msgDb["Status"].Value = status;
                        msgDb["LastRetry"].Value = DateTime.Now;
                        msgDb["RetryCount"].Value = retryCount;
                        String errorsStr = errors.ToString();
                        msgDb["Error"].Value = errorsStr;
                        if (endMsg)
                        {
                            msgDb["Sended"].Value = DateTime.Now;
                            if (!String.IsNullOrEmpty(errorsStr))
                            {
                                StormCMSSystem.LogException(new Exception(errorsStr));
                            }
                        }
                        msgDb.Save();
                    }
                    catch (Exception ex)
                    {
                        StormCMSSystem.LogException(new Exception(String.Format("Chyba uložení stavu mailu '{0}' id mailu: '{1}'", status, msgId), ex));
                    }
                }
            }

            /// <summary>
            /// Timestamped error lines gathered over all attempts; every SaveDB stores the full
            /// text, not only the latest line.
            /// </summary>
            internal StringBuilder errors = new StringBuilder();

            /// <summary>
            /// Pripravi mail na rozeslani
            /// </summary>
            /// <returns>Vraci jestli mail je pripraven na odelslani - jestli neni nejaka chyba</returns>
            public bool PrepareMessage()
            {
                try
                {
                    if (allowMultiRecipients)
                    {
                        msg = new MailMessage();
                        msg.From = new MailAddress(sender);
                        foreach (String r in recipient.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                        {
                            try
                            {
                                msg.To.Add(new MailAddress(r));
                            }
                            catch (Exception ex)
                            {
                                StormCMSSystem.LogException(new Exception(String.Format("Chyba adresy příjemce: '{0}'", r), ex));
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            msg = new MailMessage(sender, recipient);
                        }
                        catch (Exception ex)
                        {
                            StormCMSSystem.LogException(new Exception(String.Format("Chyba adresy příjemce: '{0}'", recipient), ex));
                            return false;
                        }
                    }

                    // Bcc addresses follow the same split-and-skip rule in both modes.
                    if (!String.IsNullOrEmpty(bcc))
                    {
                        foreach (String r in bcc.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                        {
                            try
                            {
                                msg.Bcc.Add(new MailAddress(r));
                            }
                            catch (Exception ex)
                            {
                                StormCMSSystem.LogException(new Exception(String.Format("Chyba adresy bcc: '{0}'", r), ex));
                            }
                        }
                    }

                    msg.Subject = subject;
                    msg.Body = text;
                    msg.IsBodyHtml = isHtml;

                    if (files != null)
                    {
                        foreach (String f in files)
                        {
                            // An entry in name=path form attaches the file named by the second
                            // '='-separated part under the display name given by the first. For
                            // example, 'offer.pdf=C:\data\1.pdf' attaches 1.pdf shown as
                            // offer.pdf. Other entries are taken as a plain file path.
                            if (f.Contains("="))
                            {
                                Attachment a = new Attachment(f.Split('=')[1]);
                                a.Name = f.Split('=')[0];
                                msg.Attachments.Add(a);
                            }
                            else
                            {
                                msg.Attachments.Add(new Attachment(f));
                            }
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    // Any other failure, such as a bad sender address or a missing attachment
                    // file, ends the message. The error is recorded, the row is marked Error with
                    // Sended set, and the caller does not queue the item.
                    String errMsg = String.Format("Chyba přípravy mailu '{0}' na adresu '{1}' bcc({2})", subject, recipient, bcc);
                    StormCMSSystem.LogException(new Exception(errMsg, ex));
                    errors.AppendFormat("{0:dd.MM.yyyy HH:mm:ss} - {1} \n", DateTime.Now, errMsg);

                    SaveDB(false, true, "Error");

                    return false;
                }
            }

            /// <summary>
            /// Returns true when the item is finished and can leave the queue, and false when it
            /// should be tried again later.
            /// </summary>
            public bool SendMail()
            {
                try
                {
                    SmtpClient smtpClient = new SmtpClient(StormCMSSystem.Settings[CMSSettings.SettingsType.SMTPHost]);
                    // Credentials are set only when an SMTP user is configured; otherwise the
                    // client sends without credentials.
                    if (StormCMSSystem.Settings[CMSSettings.SettingsType.SMTPUser] != "")
                    {
                        smtpClient.Credentials = new NetworkCredential(StormCMSSystem.Settings[CMSSettings.SettingsType.SMTPUser], StormCMSSystem.Settings[CMSSettings.SettingsType.SMTPPassword]);
                    }

                    // Set before Send, so the retry delay counts from the start of this attempt
                    // even when Send throws.
                    lastSend = DateTime.Now;
                    smtpClient.Send(msg);

                    SaveDB(false, true, "OK");
                    return true;
                }
                catch (Exception ex)
                {
                    // A rejected recipient is treated as final: the message is marked Warning and
                    // true is returned, so the worker removes it instead of retrying.
                    if (ex is SmtpFailedRecipientException)
                    {
                        errors.AppendFormat("{0:dd.MM.yyyy HH:mm:ss} - {1} \n", DateTime.Now, ex.Message);

                        SaveDB(false, true, "Warning");

                        return true;
                    }
                    else
                    {
                        String inMsg;
                        // The error detail uses the inner exception message when there is one, and
                        // the stack trace otherwise.
                        if (ex.InnerException != null)
                        {
                            inMsg = ex.InnerException.Message;
                        }
                        else
                        {
                            inMsg = ex.StackTrace;
                        }

                        String errMsg = String.Format("Chyba odeslání mailu ({3}) '{0}' na adresu '{1}' bcc({2}) \n {4}", subject, recipient, bcc, ex.Message, inMsg);
                        errors.AppendFormat("{0:dd.MM.yyyy HH:mm:ss} - {1} \n", DateTime.Now, errMsg);

                        // Raises retryCount without ending the message, so the row shows Retry and
                        // the worker keeps the item for a later attempt.
                        SaveDB(true, false, "Retry");

                        return false;
                    }
                }
            }
            #endregion

            #region IDisposable Members

            /// <summary>
            /// Disposes each attachment, then the collection and the message, so the attached files
            /// are released. Clearing msg makes a second call do nothing.
            /// </summary>
            public void Dispose()
            {
                if (msg != null)
                {
                    foreach (Attachment msgFile in msg.Attachments)
                    {
                        msgFile.Dispose();
                    }

                    msg.Attachments.Dispose();
                    msg.Dispose();
                    msg = null;
                }
            }

            #endregion
        }

        #region Fields
        /// <summary>
        /// Shared by the calling threads and the worker. Its lock also guards mailThread, so adding
        /// an item and starting a worker cannot interleave with the worker deciding to exit.
        /// </summary>
        protected static List<mailItem> mailQueue = new List<mailItem>();
        protected static BackgroundWorker mailWorker = null;
        protected static Thread mailThread = null;
        /// <summary>
        /// Module key under which contacts are created when the caller gives none.
        /// </summary>
        public static String BlankModuleKey = "mail";

        #endregion

        #region Constructors

        public MailHelper()
        { 
        }

        #endregion

        #region Methods

        public static void SendMail(String sender, String recipient, String bcc, String subject, String templateFile, DObject obj, bool isHtml, String[] files, bool allowMultiRecipients, int L_id)
        {
            // Loads the template file, fills it from obj for the current page, and queues the
            // result under the default module key.
            String text = CMSHelper.GetFileTemplate(templateFile);
            text = StormCMSSystem.FormatTemplate(UrlHelper.CurrentPage, text, obj);
            MailHelper.SendMail(sender, recipient, bcc, subject, text, isHtml, files, allowMultiRecipients, L_id,  MailHelper.BlankModuleKey);
        }

        /// <summary>
        /// Pošle mail s připraveným textem, pomocí XSLT šablon
        /// </summary>
        /// <param name="sender">Odesílatel</param>
        /// <param name="recipient">Příjemce</param>
        /// <param name="bcc">Bcc</param>
        /// <param name="subject">Předmět</param>
        /// <param name="templateFile">Cesta k šabloně mailu</param>
        /// <param name="obj">Data pro šablonu</param>
        /// <param name="isHtml">Jestli je mail html</param>
        /// <param name="files">Přiložené soubory</param>
        /// <param name="allowMultiRecipients">Jestli se zpracuje více adres</param>
        public static void SendMail(String sender, String recipient, String bcc, String subject, String templateFile, DObject obj, bool isHtml, String[] files, bool allowMultiRecipients, int L_id, String moduleKey)
        {
            // Same as the overload above, except that contacts are created under the given
            // moduleKey.
            String text = CMSHelper.GetFileTemplate(templateFile);
            text = StormCMSSystem.FormatTemplate((UrlHelper.CurrentPage), text, obj);
            MailHelper.SendMail(sender, recipient, bcc, subject, text, isHtml, files, allowMultiRecipients, L_id, moduleKey);
        }

        public static void SendMail(String sender, String recipient, String bcc, String subject, String text, bool isHtml, String[] files, bool allowMultiRecipients, int L_id)
        {
            MailHelper.SendMail(sender, recipient, bcc, subject, text, isHtml, files, allowMultiRecipients, L_id , MailHelper.BlankModuleKey);
        }

        public static void SendMail(String sender, String recipient, String bcc, String subject, String text, bool isHtml, String[] files, bool allowMultiRecipients, int L_id,String moduleKey)
        {
            // Creating the item writes its log row at once, so a message whose preparation fails
            // still has a row. Only prepared items get contacts and join the queue.
            mailItem item = new mailItem(sender, recipient, bcc, subject, text, isHtml, files, allowMultiRecipients, L_id, moduleKey);

            if (StormCMSSystem.Debug)
            {
                StormSystem.LogMessage(LogType.Info, String.Format("Odelání mailu '{1}' na {0}", recipient, subject), String.Format("Odeslání mailu pro: {0}, bcc: {1}, text: {2}", recipient, bcc, text));
            }

            if(item.PrepareMessage()){
                item.UpdateContacts();

                lock (mailQueue)
                {
                    mailQueue.Add(item);
                    // A new worker starts only when none is running. The worker nulls this field
                    // under the same lock before exiting, so an item added here always has a
                    // worker to send it.
                    if(mailThread == null){
                        mailThread = new Thread(new ThreadStart(MailHelper.mailThreadDoWork));
                        mailThread.Start();
                    }
                }
 
            }
        }

        /// <summary>
        /// Runs until it finds the queue empty. Each pass picks at most one item, tries to send it,
        /// then sleeps five seconds, so the queue drains at about one message per five seconds plus
        /// send time.
        /// </summary>
        private static void mailThreadDoWork()
        {
            while(true)
            {
        mailItem item = null;
            try
            {
                lock (mailQueue)
                {
                        if (mailQueue.Count == 0)
                        {
                            mailThread = null;
                            break;
                        }

                    // Picks the first item in queue order that has never failed or whose retry
                    // delay has run out.
                    foreach (mailItem itm in mailQueue)
                    {
                        if (itm.retryCount == 0)
                        {
                            item = itm;
                            break;
                        }

                        // The wait doubles with each failure at 7.5 × 2^retryCount seconds: 15 s
                        // after the first failure, 30 s after the second, and 3840 s after the
                        // ninth. An item still waiting stays queued and is checked again on the
                        // next pass.
                        if (DateTime.Now.Subtract(itm.lastSend) > TimeSpan.FromSeconds(7.5 * Math.Pow(2, itm.retryCount)))
                        {
                            item = itm;
                            break;
                        }
                    }
                }

                if (item != null)
                {
                    if (item.SendMail())
                    {
                        lock (mailQueue)
                        {
                            mailQueue.Remove(item);
                        }
                        item.Dispose();
                    }
                    else if (item.retryCount > 9)
                    {
                        // retryCount passes nine only after the tenth failed attempt. The message
                        // is then closed as Error, removed from the queue and disposed.
                        item.SaveDB(false, true, "Error");

                        lock (mailQueue)
                        {
                            mailQueue.Remove(item);
                        }

                        item.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception in a pass is logged and the loop goes on after the sleep, so the
                // worker keeps running and any item it had not removed stays queued.
                StormCMSSystem.LogException(new Exception("Error in mail procession loop", ex));
            }
            System.Threading.Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Odstraní newslettera
        /// </summary>
        /// <param name="email">Email, lze zadat odebrání pro více mailů oddělených ';'</param>
        public static void RemoveNewsletter(String email)
        {
            if (String.IsNullOrEmpty(email))
            {
                return;
            }
            
            // The argument is compared as one trimmed, upper-cased value against each contact's
            // trimmed, upper-cased WM16_Email, so matching ignores case and surrounding spaces.
            // Matching contacts are disabled, not deleted.
            foreach (DObject con in StormCMSSystem.Binder["WM16_Contact"].Where("LTRIM(RTRIM(UPPER(WM16_Email))) = {0}", email.ToUpper().Trim()).Objects)
            {
                con["Enabled"].Value = 0;
                con.Save();
            
            }
        }
        #endregion
    }
}
