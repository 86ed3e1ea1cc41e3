// Stands in for a MADIS / PrintPoint clock's memory: kept in a tab-separated data file (see Save for its lines) and an RSA key pair.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PrintPointClock
{
    class Employee { public string Pis, Password, Name; }
    class Credential { public string Number, Pis; public int Type; }
    class Master { public string Cpf, Card, Password, ResponsibleCpf; public int Permissions; }
    class FingerPrint { public string Pis, Template; public int FingerOne, FingerTwo, Sensor; public bool Confirmed; }
    class Punch { public long Nsr; public DateTime When; public string Pis; }

    class ClockMemory
    {
        public static readonly string[] PaperStates = { "NOT_INSTALLED", "INSTALLED", "INSTALLED_WITH_COUNTER", "FEW" };

        public string Serial = "00000000000000001";
        public string Firmware = "01.00.0000";
        public string Login = "login";
        public string Password = "senha";
        public string EmployerId = "00000000000000";
        public string EmployerCei = "000000000000";
        public string EmployerName = "";
        public double TimeOffsetSeconds;
        public DateTime DstStart = DateTime.MinValue;
        public DateTime DstEnd = DateTime.MinValue;
        /// <summary>
        /// The paper state is only what the data file sets. This stub prints nothing, so the state
        /// never changes as receipts are printed, the way a real clock's roll runs out.
        /// </summary>
        public int Paper = 1;
        public int Advance;
        public int Cut;
        public List<Employee> Employees = new List<Employee>();
        public List<Credential> Credentials = new List<Credential>();
        public List<Master> Masters = new List<Master>();
        public List<FingerPrint> FingerPrints = new List<FingerPrint>();
        /// <summary>
        /// Punches come only from the data file. Nothing in this stub adds one, whereas on a real
        /// clock each employee's punch adds a record with the next NSR.
        /// </summary>
        public List<Punch> Punches = new List<Punch>();
        public RSACryptoServiceProvider Rsa;

        private string file;

        /// <summary>Reads the data file (a missing one starts empty), makes the key pair if it has none, and saves.</summary>
        public static ClockMemory Load(string file)
        {
            ClockMemory m = new ClockMemory();
            m.file = file;
            string key = null;
            if (File.Exists(file))
            {
                foreach (string line in File.ReadAllLines(file, Latin1))
                {
                    string[] f = line.Split('\t');
                    switch (f[0])
                    {
                        case "serial": m.Serial = f[1]; break;
                        case "firmware": m.Firmware = f[1]; break;
                        case "login": m.Login = f[1]; break;
                        case "password": m.Password = f[1]; break;
                        case "employer": m.EmployerId = f[1]; m.EmployerCei = f[2]; m.EmployerName = f[3]; break;
                        case "timeoffset": m.TimeOffsetSeconds = double.Parse(f[1], CultureInfo.InvariantCulture); break;
                        case "dst": m.DstStart = Day(f[1]); m.DstEnd = Day(f[2]); break;
                        case "paper": m.Paper = Array.IndexOf(PaperStates, f[1]); break;
                        case "advance": m.Advance = int.Parse(f[1]); break;
                        case "cut": m.Cut = int.Parse(f[1]); break;
                        case "employee": m.Employees.Add(new Employee { Pis = f[1], Password = f[2], Name = f[3] }); break;
                        case "credential": m.Credentials.Add(new Credential { Number = f[1], Pis = f[2], Type = int.Parse(f[3]) }); break;
                        case "master": m.Masters.Add(new Master { Cpf = f[1], Card = f[2], Password = f[3], Permissions = Convert.ToInt32(f[4], 2), ResponsibleCpf = f[5] }); break;
                        case "fingerprint":
                            m.FingerPrints.Add(new FingerPrint { Pis = f[1], FingerOne = int.Parse(f[2]), FingerTwo = int.Parse(f[3]), Sensor = int.Parse(f[4]), Confirmed = f[5] == "1", Template = f[6] });
                            break;
                        case "punch":
                            m.Punches.Add(new Punch { Nsr = long.Parse(f[1]), When = DateTime.ParseExact(f[2], "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), Pis = f[3] });
                            break;
                        case "rsakey": key = f[1]; break;
                    }
                }
            }
            m.Rsa = new RSACryptoServiceProvider(1024);
            if (key != null)
            {
                m.Rsa.FromXmlString(key);
            }
            m.Save();
            return m;
        }

        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        static DateTime Day(string s)
        {
            return s == "" ? DateTime.MinValue : DateTime.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        static string Day(DateTime d)
        {
            return d == DateTime.MinValue ? "" : d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One record a line, fields separated by tabs:
        /// serial, firmware, login, password (the Inmetro login the clock accepts), employer (CNPJ/CPF, CEI, name),
        /// timeoffset (seconds the clock runs ahead of this machine), dst (start, end; yyyy-MM-dd), paper (state name),
        /// advance, cut, employee (PIS, password, name), credential (number, PIS, type), master (CPF, card, password,
        /// permission bits, responsible CPF), fingerprint (PIS, finger one, finger two, sensor, confirmed 0/1, template text),
        /// punch (NSR, yyyy-MM-dd HH:mm, PIS), rsakey (the key pair as XML).
        /// </summary>
        public void Save()
        {
            List<string> l = new List<string>();
            l.Add("serial\t" + Serial);
            l.Add("firmware\t" + Firmware);
            l.Add("login\t" + Login);
            l.Add("password\t" + Password);
            l.Add("employer\t" + EmployerId + "\t" + EmployerCei + "\t" + EmployerName);
            l.Add("timeoffset\t" + TimeOffsetSeconds.ToString(CultureInfo.InvariantCulture));
            l.Add("dst\t" + Day(DstStart) + "\t" + Day(DstEnd));
            l.Add("paper\t" + PaperStates[Paper]);
            l.Add("advance\t" + Advance);
            l.Add("cut\t" + Cut);
            l.AddRange(Employees.Select(e => "employee\t" + e.Pis + "\t" + e.Password + "\t" + e.Name));
            l.AddRange(Credentials.Select(c => "credential\t" + c.Number + "\t" + c.Pis + "\t" + c.Type));
            l.AddRange(Masters.Select(m => "master\t" + m.Cpf + "\t" + m.Card + "\t" + m.Password + "\t" + Convert.ToString(m.Permissions, 2).PadLeft(4, '0') + "\t" + m.ResponsibleCpf));
            l.AddRange(FingerPrints.Select(f => "fingerprint\t" + f.Pis + "\t" + f.FingerOne + "\t" + f.FingerTwo + "\t" + f.Sensor + "\t" + (f.Confirmed ? "1" : "0") + "\t" + f.Template));
            l.AddRange(Punches.Select(p => "punch\t" + p.Nsr + "\t" + p.When.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + "\t" + p.Pis));
            if (Rsa != null)
            {
                l.Add("rsakey\t" + Rsa.ToXmlString(true));
            }
            File.WriteAllLines(file + ".tmp", l, Latin1);
            if (File.Exists(file))
            {
                File.Delete(file);
            }
            File.Move(file + ".tmp", file);
        }

        /// <summary>CHAVE&lt;serial&gt;.txt: public modulus and exponent (hex), then the login and password, one a line.</summary>
        public void WriteKeyFile(string folder)
        {
            RSAParameters p = Rsa.ExportParameters(false);
            File.WriteAllLines(Path.Combine(folder, "CHAVE" + Serial + ".txt"),
                new[] { BitConverter.ToString(p.Modulus).Replace("-", ""), BitConverter.ToString(p.Exponent).Replace("-", ""), Login, Password });
        }
    }
}
