/*
 * Sends one plain-text, high-priority message over SMTP on port 587 with SSL to one recipient and
 * an optional copy. It reports "Ok", or the exception message if sending fails.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;

namespace alvoFen {
    abstract class MyMail {
        /// <summary>
        /// The send blocks the calling thread; the result is only wrapped with Task.FromResult. An
        /// invalid address makes the MailAddress constructor throw before the try, so that error
        /// propagates instead of being returned as text.
        /// </summary>
        public static async Task<string> EnviarEMAILAsync(string subject, string body, string email, string copia) {
            string rst = "Ok";
            SmtpClient smtpClient = new SmtpClient("mail.empresa.example", 587);
            smtpClient.EnableSsl = true;
            NetworkCredential credentials = new NetworkCredential("contato@empresa.example", "<SMTP_PASSWORD>");
            smtpClient.Credentials = credentials;

            MailMessage mailMessage = new MailMessage();
            mailMessage.Sender = new MailAddress("contato@empresa.example", "Velvatia");
            mailMessage.From = new MailAddress("contato@empresa.example", "Velvatia");
            mailMessage.To.Add(new MailAddress(email, email));
            // A copy is added only for a non-empty copia; null and "" are both skipped.
            if (copia != null && copia.Length > 0) {
                mailMessage.CC.Add(new MailAddress(copia, copia));
            }
            mailMessage.Subject = subject;
            mailMessage.Body = body;
            mailMessage.IsBodyHtml = false;
            mailMessage.Priority = MailPriority.High;

            try{
                smtpClient.Send(mailMessage);
            }
            catch(Exception exMsg){
                rst = exMsg.Message;
            }
            finally{
                // Both objects are disposed whether the send succeeded or not.
                mailMessage.Dispose();
                smtpClient.Dispose();
                mailMessage = null;
            }
            return await Task.FromResult(rst);
        }
    }
}
