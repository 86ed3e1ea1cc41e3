using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using org.pelravio.dmplight.watchComm.business;
using org.pelravio.dmplight.watchComm.impl;
using org.pelravio.dmplight.watchComm.impl.printpoint;

namespace org.pelravio.dmplight.watchComm.api
{
    /// <summary>
    /// Talks to a PrintPoint watch through an IComm. Each call sends one packet and waits for the
    /// answer; lists are built with the Add* calls and sent by the matching Include/Exclude/Send call.
    /// Long answers come in pages: the Inquiry* call returns the first, each ConfirmationReceipt* call
    /// confirms the page in hand and returns the next, or null after the last.
    /// A responsible CPF (Inmetro models) goes with each change as 6 bytes BCD, zeros when not given.
    /// </summary>
    public class WatchComm
    {
        public delegate void MonitoringSendReceiveMessage(MonitoringSendReceiveType monitoringSendReceiveType, String monitoring);

        /// <summary>Each packet sent and received, as hex text.</summary>
        public event MonitoringSendReceiveMessage MonitoringSendReceiveMessageEvent;

        private const int CPF_SIZE = 6;
        private const int EMPLOYEE_RECORD_SIZE = 61;
        private const int MRP_RECORD_SIZE = 18;

        private readonly WatchProtocolType _protocolType;
        private readonly IComm _comm;
        private readonly byte _address;
        private readonly String _password;
        private readonly WatchConnectionType _connectionType;
        private readonly String _version;
        private readonly String _rsaModulus;
        private readonly String _rsaExponent;
        private readonly String _login;
        private readonly String _loginPassword;

        private readonly List<PrintPointEmployee> _employees = new List<PrintPointEmployee>();
        private readonly MemoryStream _credentials = new MemoryStream();
        private int _credentialCount;
        private readonly List<MasterWithCpf> _masters = new List<MasterWithCpf>();
        private readonly MemoryStream _settings = new MemoryStream();
        private int _settingCount;
        private String _settingsCpf;

        #region Constructors

        public WatchComm(WatchProtocolType protocolType, IComm comm, int address, String password, WatchConnectionType connectionType, String version)
        {
            _protocolType = protocolType;
            _comm = comm;
            _address = (byte)address;
            _password = password;
            _connectionType = connectionType;
            _version = version;
        }

        /// <summary>
        /// For INMETRO_REP: the RSA public key's modulus and exponent (hex), and the login and password
        /// OpenConnection sends encrypted with it.
        /// </summary>
        public WatchComm(WatchProtocolType protocolType, IComm comm, int address, String password, WatchConnectionType connectionType, String version,
                         String rsaModulus, String rsaExponent, String login, String loginPassword)
            : this(protocolType, comm, address, password, connectionType, version)
        {
            _rsaModulus = rsaModulus;
            _rsaExponent = rsaExponent;
            _login = login;
            _loginPassword = loginPassword;
        }

        #endregion

        #region Connection

        /// <summary>
        /// Opens the link; INMETRO_REP then logs in. A refused login closes the link again and throws
        /// the watch's InvalidMessageException.
        /// </summary>
        public void OpenConnection()
        {
            _comm.Open();
            if (_protocolType == WatchProtocolType.INMETRO_REP)
            {
                try
                {
                    Login();
                }
                catch
                {
                    _comm.Close();
                    throw;
                }
            }
        }

        public void CloseConnection()
        {
            _comm.Close();
        }

        /// <summary>
        /// Sends login, a zero byte and password (UTF-8), encrypted with the RSA public key (PKCS#1 v1.5).
        /// </summary>
        private void Login()
        {
            RSAParameters key = new RSAParameters();
            key.Modulus = Util.HexToBytes(_rsaModulus);
            key.Exponent = Util.HexToBytes(_rsaExponent);
            byte[] cipher;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(key);
                cipher = rsa.Encrypt(Encoding.UTF8.GetBytes(_login + "\0" + _loginPassword), false);
            }
            Exchange(PrintPointFunction.Login, cipher);
        }

        #endregion

        #region Status, employer, date and settings

        public PrintPointStatusMessage GetPrintPointStatus()
        {
            return new PrintPointStatusMessage(Inquiry(PrintPointFunction.StatusInquiry, null));
        }

        public PrintPointEmployerMessage InquiryEmployeer()
        {
            return new PrintPointEmployerMessage(Inquiry(PrintPointFunction.EmployerInquiry, null));
        }

        public void SetDateTime(DateTime dateTime)
        {
            SetDateTime(dateTime, "");
        }

        /// <summary>Date and time as 7 bytes BCD ddMMyyyyHHmmss.</summary>
        public void SetDateTime(DateTime dateTime, String responsibleCpf)
        {
            MemoryStream data = new MemoryStream();
            Write(data, Util.ToBCD(dateTime.ToString("ddMMyyyyHHmmss", CultureInfo.InvariantCulture), 7));
            Write(data, Util.ToBCD(responsibleCpf, CPF_SIZE));
            Exchange(PrintPointFunction.SetDateTime, data.ToArray());
        }

        public void AddParcialConfiguration(ParcialConfigurationType type, DateTime start, DateTime end)
        {
            AddParcialConfiguration(type, start, end, "");
        }

        /// <summary>DST start and end, 4 bytes BCD ddMMyyyy each.</summary>
        public void AddParcialConfiguration(ParcialConfigurationType type, DateTime start, DateTime end, String responsibleCpf)
        {
            CheckSettingType(type, ParcialConfigurationType.DST);
            byte[] item = new byte[8];
            Array.Copy(Util.ToBCD(start.ToString("ddMMyyyy", CultureInfo.InvariantCulture), 4), 0, item, 0, 4);
            Array.Copy(Util.ToBCD(end.ToString("ddMMyyyy", CultureInfo.InvariantCulture), 4), 0, item, 4, 4);
            AddSetting(type, item);
            _settingsCpf = responsibleCpf;
        }

        public void AddParcialConfiguration(ParcialConfigurationType type, EPrintPointAdvanceSizeType advanceSize)
        {
            CheckSettingType(type, ParcialConfigurationType.AUTO_ADVANCE_LINE);
            AddSetting(type, new byte[] { (byte)advanceSize });
        }

        public void AddParcialConfiguration(ParcialConfigurationType type, EPrintPointCutType cut)
        {
            CheckSettingType(type, ParcialConfigurationType.AUTO_CUT);
            AddSetting(type, new byte[] { (byte)cut });
        }

        private static void CheckSettingType(ParcialConfigurationType type, ParcialConfigurationType expected)
        {
            if (type != expected)
            {
                throw new ArgumentException("The value given does not fit the setting " + type + ".");
            }
        }

        private void AddSetting(ParcialConfigurationType type, byte[] value)
        {
            _settings.WriteByte((byte)type);
            Write(_settings, value);
            _settingCount++;
        }

        /// <summary>
        /// Sends the settings added since the last send: count (1 byte), then each type byte and value,
        /// then the responsible CPF given with the DST.
        /// </summary>
        public void SendParcialSettings()
        {
            try
            {
                MemoryStream data = new MemoryStream();
                data.WriteByte((byte)_settingCount);
                Write(data, _settings.ToArray());
                Write(data, Util.ToBCD(_settingsCpf, CPF_SIZE));
                Exchange(PrintPointFunction.ParcialSettings, data.ToArray());
            }
            finally
            {
                _settings.SetLength(0);
                _settingCount = 0;
                _settingsCpf = null;
            }
        }

        #endregion

        #region Employees, credentials and masters

        public void AddEmployee(String pis, String name, String password)
        {
            PrintPointEmployee employee = new PrintPointEmployee();
            employee.Pis = pis;
            employee.Name = name;
            employee.Password = password;
            _employees.Add(employee);
        }

        /// <summary>Adds a PIS for ExcludeEmployeesList.</summary>
        public void AddEmployee(String pis)
        {
            AddEmployee(pis, "", "");
        }

        /// <summary>
        /// Sends the employees added: flags (1 byte: 1 replaces an employee the watch already has,
        /// 2 empties the watch's list first), count (2 bytes BCD), then per employee PIS (6 bytes BCD),
        /// name (52 characters) and password (3 bytes BCD). Without the replace flag a PIS the watch
        /// already has is left as it is.
        /// </summary>
        public void IncludeEmployeesList(Boolean replaceExisting, Boolean clearList, String responsibleCpf)
        {
            try
            {
                MemoryStream data = new MemoryStream();
                data.WriteByte((byte)((replaceExisting ? 1 : 0) | (clearList ? 2 : 0)));
                Write(data, Util.ToBCD(_employees.Count.ToString(), 2));
                foreach (PrintPointEmployee employee in _employees)
                {
                    Write(data, Util.ToBCD(employee.Pis, 6));
                    Write(data, Util.ToText(employee.Name, 52));
                    Write(data, Util.ToBCD(employee.Password, 3));
                }
                Write(data, Util.ToBCD(responsibleCpf, CPF_SIZE));
                Exchange(PrintPointFunction.IncludeEmployees, data.ToArray());
            }
            finally
            {
                _employees.Clear();
            }
        }

        public void ExcludeEmployeesList()
        {
            ExcludeEmployeesList("");
        }

        /// <summary>
        /// Removes the PIS added from the watch, with their credentials and fingerprints: count (2 bytes
        /// BCD), then each PIS (6 bytes BCD).
        /// </summary>
        public void ExcludeEmployeesList(String responsibleCpf)
        {
            try
            {
                MemoryStream data = new MemoryStream();
                Write(data, Util.ToBCD(_employees.Count.ToString(), 2));
                foreach (PrintPointEmployee employee in _employees)
                {
                    Write(data, Util.ToBCD(employee.Pis, 6));
                }
                Write(data, Util.ToBCD(responsibleCpf, CPF_SIZE));
                Exchange(PrintPointFunction.ExcludeEmployees, data.ToArray());
            }
            finally
            {
                _employees.Clear();
            }
        }

        /// <summary>Credential (10 bytes BCD), PIS (6 bytes BCD) and type (1 byte).</summary>
        public void AddCredential(String credential, String pis, byte credentialType)
        {
            Write(_credentials, Util.ToBCD(credential, 10));
            Write(_credentials, Util.ToBCD(pis, 6));
            _credentials.WriteByte(credentialType);
            _credentialCount++;
        }

        /// <summary>
        /// Sends the credentials added: flags (1 byte: 2 empties the watch's list first), count (2 bytes
        /// BCD), the records. A credential the watch has already moves to the PIS given.
        /// </summary>
        public void IncludeCredentialList(Boolean clearList, String responsibleCpf)
        {
            try
            {
                MemoryStream data = new MemoryStream();
                data.WriteByte((byte)(clearList ? 2 : 0));
                Write(data, Util.ToBCD(_credentialCount.ToString(), 2));
                Write(data, _credentials.ToArray());
                Write(data, Util.ToBCD(responsibleCpf, CPF_SIZE));
                Exchange(PrintPointFunction.IncludeCredentials, data.ToArray());
            }
            finally
            {
                _credentials.SetLength(0);
                _credentialCount = 0;
            }
        }

        public void ClearClockCredentialsList()
        {
            ClearClockCredentialsList("");
        }

        public void ClearClockCredentialsList(String responsibleCpf)
        {
            Exchange(PrintPointFunction.ClearCredentials, Util.ToBCD(responsibleCpf, CPF_SIZE));
        }

        public void AddMaster(String cpf, String card, String password, Boolean techniquesProgramming, Boolean dataAndTime, Boolean penDriveProgramming, Boolean bobbinChange)
        {
            AddMaster(cpf, card, password, techniquesProgramming, dataAndTime, penDriveProgramming, bobbinChange, "");
        }

        public void AddMaster(String cpf, String card, String password, Boolean techniquesProgramming, Boolean dataAndTime, Boolean penDriveProgramming, Boolean bobbinChange, String responsibleCpf)
        {
            MasterWithCpf master = new MasterWithCpf();
            master.Cpf = cpf;
            master.Card = card;
            master.Password = password;
            master.HasTechniquesProgrammingPermission = techniquesProgramming;
            master.HasDataAndTimePermission = dataAndTime;
            master.HasPenDriveProgrammingPermission = penDriveProgramming;
            master.HasBobbinChangePermission = bobbinChange;
            master.ResponsibleCPF = responsibleCpf;
            _masters.Add(master);
        }

        /// <summary>
        /// Sends the masters added: count (2 bytes BCD), then per master CPF (6 bytes BCD), card
        /// (10 bytes BCD), password (3 bytes BCD), permissions (1 byte: 1 techniques programming, 2 date
        /// and time, 4 pen drive programming, 8 bobbin change) and responsible CPF (6 bytes BCD).
        /// </summary>
        public void SendMasterList()
        {
            try
            {
                MemoryStream data = new MemoryStream();
                Write(data, Util.ToBCD(_masters.Count.ToString(), 2));
                foreach (MasterWithCpf master in _masters)
                {
                    Write(data, Util.ToBCD(master.Cpf, 6));
                    Write(data, Util.ToBCD(master.Card, 10));
                    Write(data, Util.ToBCD(master.Password, 3));
                    data.WriteByte((byte)((master.HasTechniquesProgrammingPermission ? 1 : 0) | (master.HasDataAndTimePermission ? 2 : 0)
                                        | (master.HasPenDriveProgrammingPermission ? 4 : 0) | (master.HasBobbinChangePermission ? 8 : 0)));
                    Write(data, Util.ToBCD(master.ResponsibleCPF, CPF_SIZE));
                }
                Exchange(PrintPointFunction.SendMasters, data.ToArray());
            }
            finally
            {
                _masters.Clear();
            }
        }

        public void ClearMasterList()
        {
            Exchange(PrintPointFunction.ClearMasters, null);
        }

        /// <summary>
        /// Employee list, first page: page number and count (1 byte BCD each), the employees as
        /// PrintPointInquiryEmployeeListResponse reads them, then the credentials of those employees:
        /// count (1 byte BCD) and per credential PIS (6 bytes BCD) and credential (10 bytes BCD).
        /// </summary>
        public PrintPointEmployee[] InquiryEmployeeList()
        {
            return ReadEmployeePage(Exchange(PrintPointFunction.EmployeeListInquiry, null));
        }

        public PrintPointEmployee[] ConfirmationReceiptEmployeeList()
        {
            return ReadEmployeePage(Exchange(PrintPointFunction.EmployeeListConfirmation, null));
        }

        private static PrintPointEmployee[] ReadEmployeePage(PrintPointPacket answer)
        {
            if (answer.Function == PrintPointFunction.OK)
            {
                return null;
            }
            byte[] data = answer.Data;
            List<PrintPointEmployee> employees = new PrintPointInquiryEmployeeListResponse(data).Employees;
            int index = 2 + employees.Count * EMPLOYEE_RECORD_SIZE;
            int qty = Util.BCDtoInt32(new byte[] { data[index++] });
            for (int i = 0; i < qty; i++, index += 16)
            {
                String pis = Util.FromBCD(data, index, 6);
                PrintPointEmployee employee = employees.Find(e => e.Pis == pis);
                if (employee != null)
                {
                    PrintPointCredential credential = new PrintPointCredential();
                    credential.Credential = Util.FromBCD(data, index + 6, 10);
                    employee.Credentials.Add(credential);
                }
            }
            return employees.ToArray();
        }

        #endregion

        #region Fingerprints

        /// <summary>
        /// Sends one employee's template text with its two fingers and sensor: PIS (6 bytes BCD), the
        /// fingers and sensor (1 byte each), responsible CPF, then the text (ASCII) to the end. It
        /// replaces the fingerprints the watch has for this PIS.
        /// </summary>
        public void IncludeFingerPrint(String pis, String fingerPrint, EFingerPrintType fingerOne, EFingerPrintType fingerTwo, EfingerPrintSensor sensor, String responsibleCpf)
        {
            MemoryStream data = new MemoryStream();
            Write(data, Util.ToBCD(pis, 6));
            data.WriteByte((byte)fingerOne);
            data.WriteByte((byte)fingerTwo);
            data.WriteByte((byte)sensor);
            Write(data, Util.ToBCD(responsibleCpf, CPF_SIZE));
            Write(data, Encoding.ASCII.GetBytes(fingerPrint));
            Exchange(PrintPointFunction.IncludeFingerPrint, data.ToArray());
        }

        public void ExcludeFingerPrintList()
        {
            ExcludeFingerPrintList("");
        }

        /// <summary>Removes every fingerprint from the watch.</summary>
        public void ExcludeFingerPrintList(String responsibleCpf)
        {
            Exchange(PrintPointFunction.ExcludeFingerPrints, Util.ToBCD(responsibleCpf, CPF_SIZE));
        }

        /// <summary>The first fingerprint record of the kind asked for, or null when there is none.</summary>
        public PrintPointFingerPrintMessage InquiryFingerPrint(InquiryFingerPrintType type)
        {
            return ReadFingerPrint(Exchange(PrintPointFunction.FingerPrintInquiry, new byte[] { (byte)type }));
        }

        /// <summary>Confirms the record in hand (the watch marks it received) and returns the next.</summary>
        public PrintPointFingerPrintMessage ConfirmationReceiptFingerPrint()
        {
            return ReadFingerPrint(Exchange(PrintPointFunction.FingerPrintConfirmation, null));
        }

        private static PrintPointFingerPrintMessage ReadFingerPrint(PrintPointPacket answer)
        {
            return answer.Function == PrintPointFunction.OK ? null : new PrintPointFingerPrintMessage(answer.Data);
        }

        #endregion

        #region MRP records

        /// <summary>The next MRP inquiry starts at this NSR (9 digits, sent as 5 bytes BCD).</summary>
        public void RepositioningMRPRecordsPointer(String nsr)
        {
            Exchange(PrintPointFunction.RepositionMRPPointer, Util.ToBCD(nsr, 5));
        }

        public MRPRecord[] InquiryMRPRecords(Boolean headerRecords, Boolean employerRecords, Boolean markingPointRecords, Boolean dateTimeRecords)
        {
            return InquiryMRPRecords(headerRecords, employerRecords, markingPointRecords, dateTimeRecords, false);
        }

        /// <summary>
        /// First page of the MRP records of the types asked for (AFD types 1 to 5, one flag bit each),
        /// from the pointer on: count (1 byte BCD), then per record type (1 byte), NSR (5 bytes BCD),
        /// date and time (6 bytes BCD ddMMyyyyHHmm) and PIS (6 bytes BCD).
        /// </summary>
        public MRPRecord[] InquiryMRPRecords(Boolean headerRecords, Boolean employerRecords, Boolean markingPointRecords, Boolean dateTimeRecords, Boolean employeeRecords)
        {
            byte types = (byte)((headerRecords ? 1 : 0) | (employerRecords ? 2 : 0) | (markingPointRecords ? 4 : 0)
                              | (dateTimeRecords ? 8 : 0) | (employeeRecords ? 16 : 0));
            return ReadMRPPage(Exchange(PrintPointFunction.MRPRecordsInquiry, new byte[] { types }));
        }

        /// <summary>Confirms the page in hand (the pointer moves past it) and returns the next.</summary>
        public MRPRecord[] ConfirmationReceiptMRPRecords()
        {
            return ReadMRPPage(Exchange(PrintPointFunction.MRPRecordsConfirmation, null));
        }

        private static MRPRecord[] ReadMRPPage(PrintPointPacket answer)
        {
            if (answer.Function == PrintPointFunction.OK)
            {
                return null;
            }
            byte[] data = answer.Data;
            int qty = Util.BCDtoInt32(new byte[] { data[0] });
            MRPRecord[] records = new MRPRecord[qty];
            for (int i = 0; i < qty; i++)
            {
                int index = 1 + i * MRP_RECORD_SIZE;
                if (data[index] == 3)
                {
                    MRPRecord_RegistrationMarkingPoint record = new MRPRecord_RegistrationMarkingPoint();
                    DateTime when;
                    record.NSR = Util.FromBCD(data, index + 1, 5).Substring(1);
                    record.IsValid = DateTime.TryParseExact(Util.FromBCD(data, index + 6, 6), "ddMMyyyyHHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out when);
                    record.DateTimeMarkingPoint = when;
                    record.Pis = Util.FromBCD(data, index + 12, 6);
                    records[i] = record;
                }
                else
                {
                    records[i] = new MRPRecord();
                }
            }
            return records;
        }

        #endregion

        #region Packets

        private byte[] Inquiry(PrintPointFunction function, byte[] data)
        {
            return Exchange(function, data).Data;
        }

        /// <summary>
        /// Sends one packet and returns the answer. An INVALID answer (code, field and record number,
        /// one byte each) is thrown as InvalidMessageException.
        /// </summary>
        private PrintPointPacket Exchange(PrintPointFunction function, byte[] data)
        {
            byte[] packet = new PrintPointPacket(_address, function, data).GetPacket();
            Monitor(MonitoringSendReceiveType.SEND, packet);
            _comm.Send(packet);
            PrintPointPacket answer = PrintPointPacket.Receive(_comm, out packet);
            Monitor(MonitoringSendReceiveType.RECEIVE, packet);
            if (answer.Function == PrintPointFunction.Invalid)
            {
                throw new InvalidMessageException((InvalidMessageType)answer.Data[0], answer.Data[1], answer.Data[2]);
            }
            if (answer.Function != PrintPointFunction.OK && answer.Function != function)
            {
                throw new InvalidMessageException(InvalidMessageType.REP_NON_STANDARD_MESSAGE, 0, 0);
            }
            return answer;
        }

        private void Monitor(MonitoringSendReceiveType type, byte[] packet)
        {
            MonitoringSendReceiveMessage handler = MonitoringSendReceiveMessageEvent;
            if (handler != null)
            {
                handler(type, Util.ToHex(packet));
            }
        }

        private static void Write(MemoryStream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        #endregion
    }
}
