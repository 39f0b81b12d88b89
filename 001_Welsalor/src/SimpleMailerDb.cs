/*
 * Queues the mail by inserting one row into an emails table over SQL Server instead of delivering
 * it. Send flattens the To, Cc and Bcc lists into ';'-separated strings and resolves the sender.
 * It then writes these with the subject, body, application id, priority and the two receipt
 * addresses as SQL parameters. Reply-To addresses and attachments are not stored.
 */
using System;
using System.Data.SqlClient;
using System.Linq;

namespace Welsalor
{
    public class SimpleMailerDb : SimpleMailerBase
    {
        protected override MODE Mode { get => MODE.DB; }

        public string ConnectionString { get; set; }
        public int ApplicationId { get; set; }

        public string ReturnReceiptTo { get; set; }
        public string DispositionNotificationTo { get; set; }

        /// <summary>
        /// Has the same name as the base Priority, so inside this class Priority is this int
        /// (default 10) and that value goes into the row; GetWelsalorEmailMessage still uses the
        /// base enum Priority.
        /// </summary>
        public int Priority { get; set; } = 10;

        public SimpleMailerDb()
        {

        }

        public SimpleMailerDb(string connectionString, int applicationId)
        {
            this.ConnectionString = connectionString;
            this.ApplicationId = applicationId;
        }

        public override bool Send()
        {
            try
            {
                // Each address is turned into text through ToMailAddress().ToString() and the
                // results are joined with ';'. An empty list gives an empty string.
                string To = string.Join(";", this.ToRecipients.Select(x => x.ToMailAddress().ToString()));
                string CC = string.Join(";", this.CcRecipients.Select(x => x.ToMailAddress().ToString()));
                string BCC = string.Join(";", this.BccRecipients.Select(x => x.ToMailAddress().ToString()));

                var from = this.FromAddress;
                var sender = this.SenderAddress;
                // Either address stands in for the other, and only the resolved sender is written
                // to the row.
                if (from == null)
                    from = sender;

                if (sender == null)
                    sender = from;

                using (var connection = new SqlConnection())
                {
                    connection.ConnectionString = ConnectionString;
                    connection.Open();
                    using (SqlCommand command = new SqlCommand("INSERT INTO emails (statusId, sender, recipient, subject, body, applicationId, priority, cc, bcc, returnReceiptTo, dispositionNotificationTo) " +
                                                               "VALUES (1, @sender, @recipient, @subject, @body, @applicationId, @priority, @cc, @bcc, @returnReceiptTo, @dispositionNotificationTo)", connection))
                    {
                        command.Parameters.Add(new SqlParameter("sender", sender.ToMailAddress().ToString()));
                        command.Parameters.Add(new SqlParameter("recipient", To));
                        command.Parameters.Add(new SqlParameter("subject", Subject));
                        command.Parameters.Add(new SqlParameter("body", Body));
                        command.Parameters.Add(new SqlParameter("applicationId", ApplicationId));
                        command.Parameters.Add(new SqlParameter("priority", Priority));
                        command.Parameters.Add(new SqlParameter("cc", CC));
                        command.Parameters.Add(new SqlParameter("bcc", BCC));
                        // A null or empty receipt address is stored as an empty string, never as a
                        // database null.
                        command.Parameters.Add(new SqlParameter("returnReceiptTo", string.IsNullOrEmpty(ReturnReceiptTo) ? "" : ReturnReceiptTo));
                        command.Parameters.Add(new SqlParameter("dispositionNotificationTo", string.IsNullOrEmpty(DispositionNotificationTo) ? "" : DispositionNotificationTo));
                        command.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Connection, command and insert failures all end here, after the using blocks
                // have disposed the command and the connection.
                LastException = ex;
                return false;
            }
        }
    }
}
