using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Configuration;
using System.Net.Mail;

namespace ObnovikWeb
{
    /// <summary>
    /// The alerts not mailed yet, mailed to their alert type's address
    /// </summary>
    public class ASP_Window_Alerts
    {
        private List<Obnovik_Alert_BO> alerts = new List<Obnovik_Alert_BO>();

        // The window's arguments: the services pass empty values, nothing here reads them
        public ASP_Window_Alerts(string name, string user, string filter, object session, object page)
        {
        }

        public void Update_Alerts()
        {
            alerts.Clear();
            foreach (object[] row in Obnovik_Object_List_BO.SQL.Read("SELECT code, description, alert_type, object_code, creation_date FROM alert WHERE sent_date IS NULL ORDER BY rowid"))
            {
                Obnovik_Alert_BO alert = new Obnovik_Alert_BO((string)row[0], (string)row[1]);
                alert.Alert_Type = (Obnovik_Alert_Type_BO)Obnovik_Object_List_BO.Get_Object(Obnovik_Type.Alert_Type, (string)row[2]);
                alert.Object_Code = (string)row[3];
                alert.Creation_Date = Convert.ToDateTime(row[4]);
                alerts.Add(alert);
            }
        }

        /// <summary>
        /// Mails each alert with the program's mail settings and records that it was sent
        /// </summary>
        public void Send_Alert_Emails()
        {
            SmtpSection smtp = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
            using (SmtpClient client = new SmtpClient())
            {
                // Mono's SmtpClient takes only the network settings from the config file
                client.DeliveryMethod = smtp.DeliveryMethod;
                client.PickupDirectoryLocation = smtp.SpecifiedPickupDirectory.PickupDirectoryLocation;
                foreach (Obnovik_Alert_BO alert in alerts.ToArray())
                {
                    try
                    {
                        client.Send(new MailMessage(smtp.From, alert.Alert_Type.Email, "Obnovik alert " + alert.Code + ": " + alert.Description,
                            alert.Description + Environment.NewLine + "Object: " + alert.Object_Code + Environment.NewLine + "Created: " + alert.Creation_Date));
                        Obnovik_Object_List_BO.SQL.Execute("UPDATE alert SET sent_date = @p0 WHERE code = @p1", DateTime.Now, alert.Code);
                        alerts.Remove(alert);
                    }
                    catch (Exception e)
                    {
                        Obnovik_Log.WriteLine("Send_Alert_Emails Error: alert " + alert.Code, e);
                    }
                }
            }
        }
    }
}
