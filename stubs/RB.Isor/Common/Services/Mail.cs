// Stand-in for the bank's common services library, mail (RB.Isor.Common.Services.Mail): a mail to
// an ISR user (RM_USER.EMAIL) handed on to System.Net.Mail.SmtpClient, which delivers it into the
// pickup folder named by the host's appSetting "MailPickupDirectory" (sender: appSetting
// "MailFrom"). A failure comes back in the out parameter, not as an exception.
using System;
using System.Configuration;
using System.Net.Mail;
using cz.belletix.db;

namespace RB.Isor.Common.Services
{
    public static class Mail
    {
        public static void SendEmail(DBLib aDb, string aSubject, string aBody, long aIdUserTo, out Exception aError)
        {
            aError = null;
            try
            {
                ParameterCollection lPars = new ParameterCollection(aDb);
                lPars.AddLong("ID", aIdUserTo);
                string lTo = aDb.GetResult("SELECT EMAIL FROM RM_USER WHERE IDUSER = @ID", lPars);
                if (string.IsNullOrEmpty(lTo))
                    throw new InvalidOperationException("User " + aIdUserTo + " has no e-mail address.");
                string lPickup = Setting("MailPickupDirectory");
                if (string.IsNullOrEmpty(lPickup))
                    throw new ConfigurationErrorsException("The appSetting MailPickupDirectory is missing.");
                using (MailMessage lMessage = new MailMessage(Setting("MailFrom") ?? "isr@localhost", lTo, aSubject, aBody))
                using (SmtpClient lClient = new SmtpClient())
                {
                    lClient.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                    lClient.PickupDirectoryLocation = lPickup;
                    lClient.Send(lMessage);
                }
            }
            catch (Exception x)
            {
                aError = x;
            }
        }

        /// <summary>The host's appSetting: the web configuration's, else the program's own file.</summary>
        private static string Setting(string aKey)
        {
            string lValue = ConfigurationManager.AppSettings[aKey];
            if (lValue == null)
            {
                KeyValueConfigurationElement lElement = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[aKey];
                lValue = lElement == null ? null : lElement.Value;
            }
            return lValue;
        }
    }
}
