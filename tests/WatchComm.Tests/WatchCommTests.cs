/*
 * Drives WatchComm over TCPComm against the clock process that ClockFixture starts. xUnit creates
 * that fixture once for the class, so every test talks to the same process and the same data file.
 * Each test opens its own connection through Open and closes it in a finally block. Lists are read
 * in pages: an Inquiry call returns the first page, and a ConfirmationReceipt call returns the
 * next one, until null comes back. Expected values follow the fixture's data: a serial, an
 * employer, DST dates, the paper state and punches NSR 1 to 25.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using org.pelravio.dmplight.watchComm.api;
using org.pelravio.dmplight.watchComm.business;
using org.pelravio.dmplight.watchComm.impl;
using org.pelravio.dmplight.watchComm.impl.printpoint;
using Xunit;

namespace WatchCommTests
{
    /// <summary>WatchComm as PollingMADIS drives it, against the PrintPoint clock stand-in.</summary>
    public class WatchCommTests : IClassFixture<ClockFixture>
    {
        /// <summary>
        /// Sent as the last argument of each write command in these tests.
        /// </summary>
        private const string Cpf = "12345678909";
        private readonly ClockFixture clock;

        public WatchCommTests(ClockFixture clock)
        {
            this.clock = clock;
        }

        /// <summary>
        /// Builds a connection to the fixture's port and opens it, and the caller must close it.
        /// </summary>
        private WatchComm Open(WatchProtocolType type = WatchProtocolType.PRINTPOINT_MRP)
        {
            TCPComm tcpComm = new TCPComm("127.0.0.1", clock.Port);
            tcpComm.SetTimeOut(15000);
            WatchComm rep = new WatchComm(type, tcpComm, 1, "", WatchConnectionType.NEW_PROCESS, "01.00.0000");
            rep.OpenConnection();
            return rep;
        }

        [Fact]
        public void SendToAClockThatDroppedTheLinkFails()
        {
            // Port 0 lets the OS pick a free port for this test's own listener, apart from the
            // clock.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var comm = new TCPComm("127.0.0.1", ((System.Net.IPEndPoint)listener.LocalEndpoint).Port);
            comm.Open();
            using (var clockSide = listener.AcceptSocket())
                clockSide.LingerState = new System.Net.Sockets.LingerOption(true, 0); // the clock resets the link
            listener.Stop();
            // This gives the reset time to reach the client socket.
            System.Threading.Thread.Sleep(200);
            // The first send can still be buffered locally, so two sends are made and an exception
            // from either one passes.
            Assert.Throws<DeviceConnectionException>(() => { comm.Send(new byte[16]); comm.Send(new byte[16]); });
            comm.Close();
        }

        [Fact]
        public void StatusAndEmployer()
        {
            WatchComm rep = Open();
            try
            {
                PrintPointStatusMessage status = rep.GetPrintPointStatus();
                Assert.Equal(ClockFixture.Serial, status.SerialNumber);
                // The fixture writes punches 1 to 25, so the last NSR is 25.
                Assert.Equal(25, status.FinallyNSR);
                Assert.Equal(new DateTime(2026, 10, 18), status.DSTStart);
                Assert.Equal(new DateTime(2027, 2, 21), status.DSTEnd);
                Assert.Equal(BobbinStateType.FEW, status.BobbinState);

                PrintPointEmployerMessage employer = rep.InquiryEmployeer();
                Assert.Equal("12345678000199", employer.CPF_CNPJ);
                // The name is compared after Trim, so trailing spaces in the returned field don't
                // count.
                Assert.Equal("EMPRESA MODELO LTDA", employer.Name.Trim());
            }
            finally
            {
                rep.CloseConnection();
            }
        }

        [Fact]
        public void EmployeesCredentialsAndFingerprintsSentAndReadBack()
        {
            // 12 employees, so the list comes back in two pages of the clock's ten.
            string template = "10" + "00112233445566778899AABBCCDDEEFF" + "00";
            WatchComm rep = Open();
            try
            {
                for (int i = 1; i <= 12; i++)
                {
                    // For i = 7 this gives 20000000007, padded to "020000000007"; the password
                    // becomes "000017" and the credential 5007.
                    string pis = (20000000000L + i).ToString("000000000000");
                    rep.AddEmployee(pis, "FUNCIONARIO " + i, "0000" + (10 + i));
                    // Each AddEmployee is followed by its Include call, and the same goes for each
                    // AddCredential.
                    rep.IncludeEmployeesList(true, false, Cpf);
                    rep.AddCredential((5000 + i).ToString(), pis, 0x00);
                    rep.IncludeCredentialList(false, Cpf);
                }
                rep.IncludeFingerPrint("020000000007", template, (EFingerPrintType)1, (EFingerPrintType)0, EfingerPrintSensor.NIT3500, Cpf);

                List<PrintPointEmployee> read = new List<PrintPointEmployee>();
                for (PrintPointEmployee[] page = rep.InquiryEmployeeList(); page != null; page = rep.ConfirmationReceiptEmployeeList())
                {
                    read.AddRange(page);
                }
                PrintPointEmployee seventh = read.Single(e => e.Pis == "020000000007");
                Assert.Equal("FUNCIONARIO 7", seventh.Name.Trim());
                Assert.Equal("000017", seventh.Password);
                Assert.Equal(5007, Int64.Parse(seventh.Credentials[0].Credential));
                // Only PIS values starting with "0200" are counted, so other employees the clock
                // may hold are left out.
                Assert.Equal(12, read.Count(e => e.Pis.StartsWith("0200")));

                PrintPointFingerPrintMessage fingerPrint = rep.InquiryFingerPrint(InquiryFingerPrintType.ALL);
                // Fingerprints are walked until employee 7's record turns up; null means the list
                // ran out, and the NotNull below then fails.
                while (fingerPrint != null && fingerPrint.PIS != "020000000007")
                {
                    fingerPrint = rep.ConfirmationReceiptFingerPrint();
                }
                Assert.NotNull(fingerPrint);
                Assert.Equal(template, fingerPrint.FingerPrint);
                Assert.Equal(1, (Int16)fingerPrint.FingerprintTypeOne);
            }
            finally
            {
                rep.CloseConnection();
            }
        }

        [Fact]
        public void PunchesFromAGivenNsrAcrossPages()
        {
            WatchComm rep = Open();
            try
            {
                // With the pointer moved to NSR 5, the read should give NSR 5 to 25, which is the
                // 21 values of Range(5, 21).
                rep.RepositioningMRPRecordsPointer("000000005");
                List<MRPRecord_RegistrationMarkingPoint> punches = new List<MRPRecord_RegistrationMarkingPoint>();
                for (MRPRecord[] page = rep.InquiryMRPRecords(false, false, true, false); page != null; page = rep.ConfirmationReceiptMRPRecords())
                {
                    // Invalid records are dropped, and Cast throws if any valid record is not a
                    // marking-point record.
                    punches.AddRange(page.Where(r => r.IsValid).Cast<MRPRecord_RegistrationMarkingPoint>());
                }
                Assert.Equal(Enumerable.Range(5, 21).Select(n => n.ToString("000000000")), punches.Select(p => p.NSR));
                // Punch 25 was written as 2026-12-01 08:25 with PIS "0" + (12000000000 + 25) =
                // "012000000025".
                Assert.Equal(new DateTime(2026, 12, 1, 8, 25, 0), punches.Last().DateTimeMarkingPoint);
                Assert.Equal("012000000025", punches.Last().Pis);
            }
            finally
            {
                rep.CloseConnection();
            }
        }

        [Fact]
        public void InmetroLoginWithTheKeyFile()
        {
            // The fixture's clock process writes this key file into the temp folder, and its first
            // four lines are passed to the WatchComm constructor.
            string[] key = File.ReadAllLines(Path.Combine(clock.Folder, "CHAVE" + ClockFixture.Serial + ".txt"));

            WatchComm wrong = new WatchComm(WatchProtocolType.INMETRO_REP, new TCPComm("127.0.0.1", clock.Port), 1, "", WatchConnectionType.NEW_PROCESS, "01.00.0000", key[0], key[1], key[2], "errada");
            // With a wrong fourth value, login is refused while the connection opens, not at a
            // later command.
            InvalidMessageException refused = Assert.Throws<InvalidMessageException>(() => wrong.OpenConnection());
            Assert.Equal(InvalidMessageType.LOGIN_NOT_AUTHORIZED, refused.InvalidMessageType);

            WatchComm right = new WatchComm(WatchProtocolType.INMETRO_REP, new TCPComm("127.0.0.1", clock.Port), 1, "", WatchConnectionType.NEW_PROCESS, "01.00.0000", key[0], key[1], key[2], key[3]);
            right.OpenConnection();
            try
            {
                // A write command is sent over the accepted login to show the session can be used.
                right.SetDateTime(DateTime.Now, Cpf);
            }
            finally
            {
                right.CloseConnection();
            }
        }
    }
}
