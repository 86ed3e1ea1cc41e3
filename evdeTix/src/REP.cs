/*
 * Defines JSON data contracts and a small client for a device's HTTP API. Login builds the base
 * URL from address and port, posts a ConnectRequest through RestJSON and keeps the returned
 * session. ExtractTemplate posts a bitmap's bytes with that session and gets back a template and
 * quality, and Logout ends the session. ExtractTemplate depends on URL and Session, which only
 * Login sets. Failures are not thrown to callers but reported through Status and return values.
 */
using System;
using System.Runtime.Serialization;
using System.Drawing;

namespace evdeTix
{
    [DataContract]
    public abstract class SessionRequest
    {
        [DataMember(Name = "session")]
        public string Session { get; set; }
    }

    [DataContract(Name = "login")]
    public class ConnectRequest
    {
        [DataMember(Name = "login")]
        public string Login { get; set; }
        [DataMember(Name = "password")]
        public string Password { get; set; }
    }
    /// <summary>
    /// The JSON member "error" maps to Status and "code" to Codigo; ConnectResult and
    /// TemplateResult inherit both.
    /// </summary>
    [DataContract]
    public class StatusResult
    {
        [DataMember(Name = "error")]
        public string Status;
        [DataMember(Name = "code")]
        public int Codigo;
    }

    [DataContract]
    public class ConnectResult : StatusResult
    {
        /// <summary>
        /// When null this member is omitted on serialization, and Login treats a null Session as a
        /// failed login.
        /// </summary>
        [DataMember(Name = "session", EmitDefaultValue = false)]
        public string Session { get; set; }
    }

    [DataContract(Name = "logout")]
    public class LogoutRequest
    {
        [DataMember(Name = "session")]
        public string Session { get; set; }
    }

    [DataContract]
    public class TemplateResult : StatusResult
    {
        [DataMember(Name = "quality")]
        public int Qualidade;
        [DataMember(Name = "template")]
        public string Template;
    }

    class REP
   {
       private String URL;
       private String Session;

       public String Status { get; private set; }

       public bool Login(String ipREP, int porta, bool isIP, String user = "admin", String pass = "7070")
       {
            try
            {
                String ipNormal = "";             
                if (isIP)
                {
                    bool testIp = true;
                    for (int i = 0; i < ipREP.Length; i++)
                    {
                        if ((testIp) && (i < ipREP.Length - 1))
                        {
                            if (ipREP[i] == '0')
                            {
                                continue;
                            }
                            else
                            {
                                testIp = false;
                                if (ipREP[i] == '.')
                                {
                                    ipNormal += "0.";
                                    testIp = true;
                                }
                                else
                                {
                                    ipNormal += ipREP[i];
                                }
                            }
                        }
                        else
                        {
                            ipNormal += ipREP[i];
                            if (ipREP[i] == '.')
                            {
                                testIp = true;
                            }
                        }
                    }
                }
                else
                {
                    ipNormal = ipREP.Trim();
                }
                if ((porta > 0) && (porta != 443) && (porta != 1818))
                {
                    ipNormal += ":" + porta;
                }

                String url = "https://" + ipNormal + "/";
                if (porta == 80)
                {
                    url = "http://" + ipNormal + "/";
                }

                // The lower-cased URL is assigned inside the call, so it is kept even when the
                // login then fails.
                ConnectResult log = RestJSON.Send<ConnectResult>(this.URL = url.ToLower(), new ConnectRequest { Login = user, Password = pass });
                if (log.Session == null)
                {
                    this.Status = "Erro ao Conetar: " + (log.Status ?? "?");
                    return false;
                }
                this.Session = log.Session;
                this.Status = "Equipamento Conectado";                
                return true;
            }
            catch (Exception E)
            {
                this.Status = E.Message;
                return false;
            }
        }      

        /// <summary>
        /// quality is -1 when no session or bitmap exists and nothing is sent, and -2 after an
        /// exception, whose message goes to Status. Otherwise it is the value the device returned.
        /// </summary>
        public String ExtractTemplate(Bitmap digital, out int quality)
        {
            try
            {
                quality = -1;
                if ((this.Session == null) || (digital == null))
                {
                    return null;
                }
                TemplateResult temp = RestJSON.Send<TemplateResult>(URL + "template_extract.fcgi?session=" + this.Session + "&width=" + digital.Width + "&height=" + digital.Height, RestJSON.GetBytes(digital));
                quality = temp.Qualidade;
                return temp.Template;
            }
            catch (Exception E)
            {
                quality = -2;
                this.Status = E.Message;
                return null;
            }
        }

        /// <summary>
        /// Ends any open session when the object is finalized; Logout swallows its own errors, so
        /// nothing escapes the finalizer.
        /// </summary>
        ~REP()
        {
            this.Logout();
        }

        /// <summary>
        /// Sends logout only while a session exists and clears it even if the request failed, so a
        /// second call sends nothing.
        /// </summary>
        public void Logout()
        {          
            try
            {
                if (this.Session != null)
                {
                    RestJSON.Send<LogoutRequest>(URL + "logout.fcgi?session=" + this.Session,null);
                }
            }
            catch
            {
            }
            try
            {
                this.Session = null;            
            }
            catch
            {
            }
        }
   }
}
