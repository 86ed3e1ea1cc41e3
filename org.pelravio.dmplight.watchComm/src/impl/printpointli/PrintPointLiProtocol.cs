/*
 * Adapts the abstract protocol operations to two device SDK families, chosen by the protocol type
 * given at construction. The PrintPointLi type calls the comm's zkemkeeper object through the
 * IZKEM interface, and the PrintPointLiINMETRO type calls the comm's bz900 object. Nearly every
 * operation runs the same loop: call the SDK, and on failure read the SDK's last error through
 * GetErrorCode. A connection error leads to Reconnect and another try, up to three failed
 * attempts, while any other error goes to VerifyError, which turns known codes into exceptions.
 * All methods share the comm object and its one device connection, and Reconnect drops and reopens
 * that connection for every later call.
 */
#region Imports

using org.pelravio.dmplight.watchComm.api;
using org.pelravio.dmplight.watchComm.business;
using org.pelravio.dmplight.watchComm.impl.printpoint;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;


#endregion

namespace org.pelravio.dmplight.watchComm.impl.printpointli
{
    /// <summary>
    /// Defines the adapter used to manipulate the PrintPointLi protocol
    /// </summary>
    class PrintPointLiProtocol : ConcreteProtocol
    {

        #region Attributes

        /// <summary>
        /// Last-error value read through GetErrorCode that marks a lost connection. It is the only
        /// code that sends the retry loops to Reconnect instead of straight to VerifyError, and
        /// VerifyError maps it to DeviceConnectionException.
        /// </summary>
        const Int16 CONNECTION_ERROR = -2;
        /// <summary>
        /// MRP_WRITE_ERROR, INVALID_UNLOCK_PASSWORD and WITHOUT_PASSWORD are last-error values that
        /// VerifyError turns into exceptions with their own messages.
        /// </summary>
        const Int16 MRP_WRITE_ERROR = 102;
        const Int16 INVALID_UNLOCK_PASSWORD = 103;
        const Int16 WITHOUT_PASSWORD = 104;

        /// <summary>
        /// Device info index written by both Set1To1 and Set1ToN; the two methods differ only in
        /// the value sent with it, 1 versus COMMOM_EMPLOYEE.
        /// </summary>
        const Int16 SET_DEVICE_INFO_1_TO_1 = 35;
        /// <summary>
        /// Privilege values. A user read with privilege MASTER_EMPLOYEE is flagged IsMaster, and on
        /// upload IsMaster is sent as MASTER_EMPLOYEE and a non-master as COMMOM_EMPLOYEE.
        /// </summary>
        const int MASTER_EMPLOYEE = 2;
        const int COMMOM_EMPLOYEE = 0;
        #endregion Attributes

        /// <summary>
        /// Stores the comm and, for the two known protocol types, sets exactly one of the comm's
        /// two SDK flags to true and the other to false. For any other type both flags keep their
        /// previous values. The address is passed as the machine number in every SDK call, and the
        /// stored type picks the branch in every method.
        /// </summary>
        public PrintPointLiProtocol(IComm comm, int address, WatchProtocolType protocolType)
        {
            this.Comm = comm;
            if (protocolType == WatchProtocolType.PrintPointLi) {
                Comm.Zkemkeeper =true;
                Comm.Zkemkeeperbz900 =false;
            } else if(protocolType == WatchProtocolType.PrintPointLiINMETRO) {
                Comm.Zkemkeeper =false;
                Comm.Zkemkeeperbz900 =true;
            }
            
            this.watchAddress = address;
            this.type = protocolType;
        }

        /// <summary>
        /// Asks the SDK matching the protocol type for the unlock code of lockCode. It builds a
        /// fresh SDK object for this call instead of using the comm's connected object. For any
        /// other protocol type the empty string set at the start is returned.
        /// </summary>
        public override String GetUnlockCode(String lockCode)
        {
            String unlockCode = "";
            if (type == WatchProtocolType.PrintPointLi) {            
                zkemkeeper.CZKEM zkemkeeperObject = new zkemkeeper.CZKEMClass();
                // The first SDK hands the code back through a ref parameter, the bz900 SDK through
                // an out parameter.
                zkemkeeperObject.GetUnlockPwd(lockCode, ref unlockCode);
            } else if(type == WatchProtocolType.PrintPointLiINMETRO) {
                zkemkeeperbz900.CBZ900 zkemkeeperObject = new zkemkeeperbz900.CBZ900Class();
                zkemkeeperObject.GetUnlockPwd(lockCode, out unlockCode);
            }
            return unlockCode;
        }

        #region<IConcreteProtocolFactoryAndObserver Method>

        /// <summary>
        /// Calls UnlockREP on the device, retrying on connection errors. With a protocol type
        /// outside the two branches, success stays false, GetErrorCode returns 0, VerifyError
        /// returns without throwing and the method ends quietly.
        /// </summary>
        public override void Activation()
        {
            bool success = false;
            short reconnections = 0;
            int errorCode = 0;
            // A success breaks out. An error other than CONNECTION_ERROR goes to VerifyError and
            // stops. A connection error reconnects and tries again. Trace: fail, count 1,
            // reconnect; fail, count 2, reconnect; fail, count 3, VerifyError. So there are at
            // most three calls and two reconnects.
            while (true)
            {
                if (type == WatchProtocolType.PrintPointLi)
                {
                    // The comm holds the connected object as a general reference, so each call
                    // casts it to IZKEM.
                    success = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).UnlockREP(watchAddress);
                }
                else if (type == WatchProtocolType.PrintPointLiINMETRO)
                {
                    success = comm.Zkemkeeperbz900Object.UnlockREP(watchAddress);
                }
                

                if (success)
                {
                    break;
                }
                else
                {
                    // The last error is read here to choose the branch; VerifyError reads it again
                    // from the SDK before deciding what to throw.
                    errorCode = GetErrorCode();
                    if (errorCode != CONNECTION_ERROR)
                    {
                        // VerifyError throws for every nonzero code, so this break is reached only
                        // when the SDK reports error 0. The failure then ends without an exception
                        // and the caller gets no sign of it.
                        VerifyError();
                        break;
                    }
                    else
                    {
                        reconnections++;
                        // Reaching 3 means the third failed attempt. VerifyError then throws
                        // DeviceConnectionException if the SDK's last error is still the
                        // connection code.
                        if (reconnections == 3)
                        {
                            VerifyError();
                            break;
                        }
                        else
                        {
                            // Reconnect pauses, drops and reopens the network link; the loop then
                            // repeats the same SDK call.
                            this.Reconnect();
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Writes serialNumber to the device option ~SerialNumber, with the same three-attempt
        /// retry rules as Activation.
        /// </summary>
        public override void SendSerialNumber(String serialNumber)
        {
            bool success = false;
            short reconnections = 0;
            int errorCode = 0;
            while (true)
            {
                if (type == WatchProtocolType.PrintPointLi)
                {
                    // The option name is passed as text; the same name is read back by
                    // InquirySerialNumber.
                    success = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetSysOption(watchAddress, "~SerialNumber", serialNumber);
                }
                else if (type == WatchProtocolType.PrintPointLiINMETRO)
                {
                    success = comm.Zkemkeeperbz900Object.SetSysOption(watchAddress, "~SerialNumber", serialNumber);
                }
                

                if (success)
                {
                    break;
                }
                else
                {
                    errorCode = GetErrorCode();
                    if (errorCode != CONNECTION_ERROR)
                    {
                        VerifyError();
                        break;
                    }
                    else
                    {
                        reconnections++;
                        if (reconnections == 3)
                        {
                            VerifyError();
                            break;
                        }
                        else
                        {
                            this.Reconnect();
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Reads the ~SerialNumber option from the device. A successful read returns the device
        /// value at once. Every path that leaves the loop by break returns the empty string, so an
        /// empty result can also mean a failure whose error code was 0.
        /// </summary>
        public override String InquirySerialNumber()
        {
            String serialNumber= String.Empty;
            bool success = false;
            short reconnections = 0;
            int errorCode = 0;

            while (true)
            {
                if (type == WatchProtocolType.PrintPointLi)
                {
                    // serialNumber is an out argument, so each attempt overwrites it even when the
                    // read fails.
                    success = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetSysOption(watchAddress, "~SerialNumber", out serialNumber);
                }
                else if (type == WatchProtocolType.PrintPointLiINMETRO)
                {
                    success = comm.Zkemkeeperbz900Object.GetSysOption(watchAddress, "~SerialNumber", out serialNumber);
                }

                if (success)
                {
                    return serialNumber;
                }
                else
                {
                    errorCode = GetErrorCode();
                    if (errorCode != CONNECTION_ERROR)
                    {
                        VerifyError();
                        break;
                    }
                    else
                    {
                        reconnections++;
                        if (reconnections == 3)
                        {
                            VerifyError();
                            break;
                        }
                        else
                        {
                            this.Reconnect();
                        }
                    }
                }


            }
            return "";
        }

        /// <summary>
        /// Writes the employer name, type, CPF/CNPJ, CEI and address to the device, converting the
        /// type only for the first SDK family. The three-attempt retry rules of Activation apply.
        /// </summary>
        public override void ChangeEmployer(EmployeerType employerType, String cpf_cnpj, String cei, String name, String address, String responsibleCPF)
        {
            Int16 reconnections = 0;
            int errorCode = 0;
            bool success = false;
            while (true)
            {
                if (type == WatchProtocolType.PrintPointLi)
                {
                    // The first family expects different employer-type codes. CNPJ is sent as the
                    // matrix/branch CNPJ selector, and every other type is sent as the CPF
                    // selector. The parameter stays as given, so a retry pass maps the same value.
                    EmployeerType mappedType = employerType == EmployeerType.CNPJ ? EmployeerType.Selecionar_CNPJ_Matriz_Filial : EmployeerType.Selecionar_CPF;
                    success = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetEmployer(watchAddress, name, (int)mappedType, cpf_cnpj, cei, address);
                    
                }
                else if (type == WatchProtocolType.PrintPointLiINMETRO)
                {
                    // The bz900 SDK receives the caller's employer type unchanged, as its integer
                    // value.
                    success =comm.Zkemkeeperbz900Object.SetEmployer(watchAddress, name, (int)employerType, cpf_cnpj, cei, address);
                }
                

                if (success)
                {
                    break;
                }
                else
                {
                    errorCode = GetErrorCode();
                    if (errorCode != CONNECTION_ERROR)
                    {
                        VerifyError();
                        break;
                    }
                    else
                    {
                        reconnections++;
                        if (reconnections == 3)
                        {
                            VerifyError();
                            break;
                        }
                        else
                        {
                            this.Reconnect();
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Reads the employer record into a new PrintPointEmployerMessage. The text fields are
        /// copied from the out values after every attempt, so the returned message holds the last
        /// attempt's values even when that attempt failed.
        /// </summary>
        public override PrintPointEmployerMessage InquiryEmployeer()
        {
            Int16 reconnections = 0;
            int errorCode = 0;
            bool success = false;

            // Created for the first family; the bz900 branch replaces it with a message of its own
            // protocol type on each pass.
            PrintPointEmployerMessage employerMessage = new PrintPointEmployerMessage(WatchProtocolType.PrintPointLi);

            String name = String.Empty, employerType = String.Empty, cpf_cnpj = String.Empty, cei = String.Empty, address = String.Empty;
            while (true)
            {
                if (type == WatchProtocolType.PrintPointLi)
                {
                    success = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetEmployer(watchAddress, out name, out employerType, out cpf_cnpj, out cei, out address);
                    // The SDK returns the type as text; it is parsed only when the read succeeded.
                    if (success)
                    {
                        // Parses the text as Int16 and casts it to the enum; text that is not a
                        // number makes Int16.Parse throw FormatException. The next line passes the
                        // parsed value through the same CNPJ test as ChangeEmployer: CNPJ becomes
                        // the matrix/branch selector and any other value the CPF selector.
                        employerMessage.EmployerType = (EmployeerType)Int16.Parse(employerType);
                        employerMessage.EmployerType = employerMessage.EmployerType == EmployeerType.CNPJ ? EmployeerType.Selecionar_CNPJ_Matriz_Filial : EmployeerType.Selecionar_CPF;
                    }
                }
                else if (type == WatchProtocolType.PrintPointLiINMETRO)
                {
                    employerMessage = new PrintPointEmployerMessage(WatchProtocolType.PrintPointLiINMETRO);
                    // The bz900 type is parsed the same way but kept as read, with no mapping.
                    success = comm.Zkemkeeperbz900Object.GetEmployer(watchAddress, out name, out employerType, out cpf_cnpj, out cei, out address);
                    if (success)
                        employerMessage.EmployerType = (EmployeerType)Int16.Parse(employerType);
                }

                employerMessage.Name = name;
                employerMessage.CPF_CNPJ = cpf_cnpj;
                employerMessage.CEI = cei;
                employerMessage.Address = address;

                // The fields above are already filled, so a break here or after VerifyError still
                // returns a populated message.
                if (success)
                {
                    break;
                }
                else
                {
                    errorCode = GetErrorCode();
                    if (errorCode != CONNECTION_ERROR)
                    {
                        VerifyError();
                        break;
                    }
                    else
                    {
                        reconnections++;
                        if (reconnections == 3)
                        {
                            VerifyError();
                            break;
                        }
                        else
                        {
                            this.Reconnect();
                        }
                    }
                }

            }

            return employerMessage;
        }

        /// <summary>
        /// Turns on daylight saving on the device and sends its period as two MMDDhhmm strings,
        /// then calls RefreshOptions. The year and seconds of both dates are not sent.
        /// </summary>
        public override void SetDST(DateTime dstBegin, DateTime dstEnd)
        {
            bool success = false;
            Int16 reconnections = 0;
            int errorCode = 0;
            while (true)
            {
                if (type == WatchProtocolType.PrintPointLi)
                {
                    // The &= operator always evaluates its right side, so all four SDK calls run
                    // even after one fails. The pass counts as a success only if all four succeed,
                    // and a retry repeats all four.
                    success = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetSysOption(watchAddress, "~DSTF", "1");
                    success &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetSysOption(watchAddress, "DaylightSavingTimeOn", "1");
                    // Each part is zero-padded to two digits. A begin of 5 March at 02:00 gives
                    // 03050200, and an end of 29 October at 03:00 gives 10290300.
                    success &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetDaylight(watchAddress, 1,
                                                                                    dstBegin.Month.ToString().PadLeft(2, char.Parse("0"))
                                                                                    + dstBegin.Day.ToString().PadLeft(2, char.Parse("0"))
                                                                                    + dstBegin.Hour.ToString().PadLeft(2, char.Parse("0"))
                                                                                    + dstBegin.Minute.ToString().PadLeft(2, char.Parse("0")),
                                                                                    dstEnd.Month.ToString().PadLeft(2, char.Parse("0"))
                                                                                    + dstEnd.Day.ToString().PadLeft(2, char.Parse("0"))
                                                                                    + dstEnd.Hour.ToString().PadLeft(2, char.Parse("0"))
                                                                                    + dstEnd.Minute.ToString().PadLeft(2, char.Parse("0"))
                                                                                    );
                    success &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).RefreshOptions(watchAddress);
                }
                else if (type == WatchProtocolType.PrintPointLiINMETRO)
                {
                    // Same four-step sequence through the bz900 object, with identical option
                    // names and string format.
                    success = comm.Zkemkeeperbz900Object.SetSysOption(watchAddress, "~DSTF", "1");
                    success &= comm.Zkemkeeperbz900Object.SetSysOption(watchAddress, "DaylightSavingTimeOn", "1");
                    success &= comm.Zkemkeeperbz900Object.SetDaylight(watchAddress, 1,
                                                                                    dstBegin.Month.ToString().PadLeft(2, char.Parse("0"))
                                                                                    + dstBegin.Day.ToString().PadLeft(2, char.Parse("0"))
                                                                                    + dstBegin.Hour.ToString().PadLeft(2, char.Parse("0"))
                                                                                    + dstBegin.Minute.ToString().PadLeft(2, char.Parse("0")),
                                                                                    dstEnd.Month.ToString().PadLeft(2, char.Parse("0"))
                                                                                    + dstEnd.Day.ToString().PadLeft(2, char.Parse("0"))
                                                                                    + dstEnd.Hour.ToString().PadLeft(2, char.Parse("0"))
                                                                                    + dstEnd.Minute.ToString().PadLeft(2, char.Parse("0"))
                                                                                    );
                    success &= comm.Zkemkeeperbz900Object.RefreshOptions(watchAddress);
                }
              

                if (success)
                {
                    break;
                }
                else
                {
                    errorCode = GetErrorCode();
                    if (errorCode != CONNECTION_ERROR)
                    {
                        VerifyError();
                        break;
                    }
                    else
                    {
                        reconnections++;
                        if (reconnections == 3)
                        {
                            VerifyError();
                            break;
                        }
                        else
                        {
                            this.Reconnect();
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Sets DaylightSavingTimeOn to 0 and calls RefreshOptions; the ~DSTF option and the stored
        /// period are left as they are.
        /// </summary>
        public override void RemoveDST()
        {
            bool success = false;
            Int16 reconnections = 0;
            int errorCode = 0;
            while (true)
            {
                if (type == WatchProtocolType.PrintPointLi)
                {
                    // Both calls run on every pass because of &=, and a retry repeats both.
                    success = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetSysOption(watchAddress, "DaylightSavingTimeOn", "0");
                    success &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).RefreshOptions(watchAddress);
                }
                else if (type == WatchProtocolType.PrintPointLiINMETRO)
                {
                    success = comm.Zkemkeeperbz900Object.SetSysOption(watchAddress, "DaylightSavingTimeOn", "0");
                    success &= comm.Zkemkeeperbz900Object.RefreshOptions(watchAddress);
                }
                

                if (success)
                {
                    break;
                }
                else
                {
                    errorCode = GetErrorCode();
                    if (errorCode != CONNECTION_ERROR)
                    {
                        VerifyError();
                        break;
                    }
                    else
                    {
                        reconnections++;
                        if (reconnections == 3)
                        {
                            VerifyError();
                            break;
                        }
                        else
                        {
                            this.Reconnect();
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Sends the date to the device as separate year, month, day, hour, minute and second
        /// integers. A null date throws InvalidOperationException at the cast, before any device
        /// call is made.
        /// </summary>
        public override void SetDateTime(DateTime? date, String responsibleCPF)
        {
            DateTime dateTime = (DateTime)date;
            bool success = false;
            Int16 reconnections = 0;
            int errorCode = 0;
            while (true)
            {
                if (type == WatchProtocolType.PrintPointLi)
                {
                    // Only whole seconds reach the device; milliseconds of the DateTime are
                    // dropped.
                    success = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetDeviceTime2(watchAddress, dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second);

                }
                else if (type == WatchProtocolType.PrintPointLiINMETRO)
                {
                    success = comm.Zkemkeeperbz900Object.SetDeviceTime2(watchAddress, dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second);                    
                }
                
                if (success)
                {
                    break;
                }
                else
                {
                    errorCode = GetErrorCode();
                    if (errorCode != CONNECTION_ERROR)
                    {
                        VerifyError();
                        break;
                    }
                    else
                    {
                        reconnections++;
                        if (reconnections == 3)
                        {
                            VerifyError();
                            break;
                        }
                        else
                        {
                            this.Reconnect();
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Writes COMMOM_EMPLOYEE as the value of device info SET_DEVICE_INFO_1_TO_1, with the
        /// common retry rules.
        /// </summary>
        public override void Set1ToN()
        {            
            bool success = false;
            Int16 reconnections = 0;
            int errorCode = 0;
            while (true)
            {
                if (type == WatchProtocolType.PrintPointLi)
                {
                    // Same index as Set1To1; only the value differs.
                    success = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetDeviceInfo(watchAddress, SET_DEVICE_INFO_1_TO_1, COMMOM_EMPLOYEE);
                }
                else if (type == WatchProtocolType.PrintPointLiINMETRO)
                {
                    success = comm.Zkemkeeperbz900Object.SetDeviceInfo(watchAddress, SET_DEVICE_INFO_1_TO_1, COMMOM_EMPLOYEE);
                }

                if (success)
                {
                    break;
                }
                else
                {
                    errorCode = GetErrorCode();
                    if (errorCode != CONNECTION_ERROR)
                    {
                        VerifyError();
                        break;
                    }
                    else
                    {
                        reconnections++;
                        if (reconnections == 3)
                        {
                            VerifyError();
                            break;
                        }
                        else
                        {
                            this.Reconnect();
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Calls ClearAdministrators on the device, with the common three-attempt retry rules.
        /// </summary>
        public override void CleanMasterList()
        {
            bool success = false;
            Int16 reconnections = 0;
            int errorCode = 0;
            while (true)
            {
                if (type == WatchProtocolType.PrintPointLi)
                {
                    success = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).ClearAdministrators(watchAddress);
                }
                else if (type == WatchProtocolType.PrintPointLiINMETRO)
                {
                    success = comm.Zkemkeeperbz900Object.ClearAdministrators(watchAddress);
                }
                

                if (success)
                {
                    break;
                }
                else
                {
                    errorCode = GetErrorCode();
                    if (errorCode != CONNECTION_ERROR)
                    {
                        VerifyError();
                        break;
                    }
                    else
                    {
                        reconnections++;
                        if (reconnections == 3)
                        {
                            VerifyError();
                            break;
                        }
                        else
                        {
                            this.Reconnect();
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Writes the value 1 to device info SET_DEVICE_INFO_1_TO_1, with the common retry rules.
        /// </summary>
        public override void Set1To1()
        {
            bool success = false;
            Int16 reconnections = 0;
            int errorCode = 0;
            while (true)
            {
                if (type == WatchProtocolType.PrintPointLi)
                {
                    success = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetDeviceInfo(watchAddress, SET_DEVICE_INFO_1_TO_1, 1);
                }
                else if (type == WatchProtocolType.PrintPointLiINMETRO)
                {
                    success = comm.Zkemkeeperbz900Object.SetDeviceInfo(watchAddress, SET_DEVICE_INFO_1_TO_1, 1);
                }
                if (success)
                {
                    break;
                }
                else
                {
                    errorCode = GetErrorCode();
                    if (errorCode != CONNECTION_ERROR)
                    {
                        VerifyError();
                        break;
                    }
                    else
                    {
                        reconnections++;
                        if (reconnections == 3)
                        {
                            VerifyError();
                            break;
                        }
                        else
                        {
                            this.Reconnect();
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Fills a PrintPointLiStatus from device status counters, the firmware version, the device
        /// clock and, for the first family, the MRP version. All reads of one pass are combined
        /// into one success flag, and a failed pass goes through the common retry rules.
        /// </summary>
        public override PrintPointLiStatus GetPrintPointLiStatus()
        {
            PrintPointLiStatus watchStatus = new PrintPointLiStatus();
            bool success = true;
            Int16 reconnections = 0;
            int errorCode = 0;
            int currentValue = 0;
            String firmwareVersion = "";
            String mrpVersion = "";

            int year = 0;
            int month = 0;
            int day = 0;
            int hour = 0;
            int minute = 0;
            int second = 0;

            while (true)
            {
                // Reset at the start of each pass, so a failure in an earlier pass does not carry
                // over into the retry.
                success = true;
                if (type == WatchProtocolType.PrintPointLi)
                {
                     // One currentValue is reused for every status read, so a failed call leaves
                     // the previous read's value in the next property. Status index 9 goes to
                     // RecordsCapacity, 7 to FingerprintCapacity, 8 to UsersCapacity, and so on
                     // down the list.
                     success &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetDeviceStatus(watchAddress, 9, ref currentValue);
                    watchStatus.RecordsCapacity = currentValue;
                    success &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetDeviceStatus(watchAddress, 7, ref currentValue);
                    watchStatus.FingerprintCapacity = currentValue;
                    success &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetDeviceStatus(watchAddress, 8, ref currentValue);
                    watchStatus.UsersCapacity = currentValue;
                    success &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetDeviceStatus(watchAddress, 1, ref currentValue);
                    watchStatus.MasterOccupation = currentValue;
                    success &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetDeviceStatus(watchAddress, 4, ref currentValue);
                    watchStatus.PasswordOccupation = currentValue;
                    success &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetDeviceStatus(watchAddress, 3, ref currentValue);
                    watchStatus.FingerprintOccupation = currentValue;
                    success &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetDeviceStatus(watchAddress, 2, ref currentValue);
                    watchStatus.UserOccupation = currentValue;
                    success &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetDeviceStatus(watchAddress, 6, ref currentValue);
                    watchStatus.RecordsTotal = currentValue;
                    success &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetFirmwareVersion(watchAddress, ref firmwareVersion);
                    watchStatus.FirmwareVersion = firmwareVersion;
                    success &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetSysOption(watchAddress, "mrpversion", out mrpVersion);
                    // Normalises the version text. For example, 'Ver 1.05 ' is upper-cased to 'VER
                    // 1.05 ', 'VER' is removed and the spaces are trimmed, giving '1.05'. Only
                    // this branch reads mrpversion, so MRPVersion is set only for the first
                    // family.
                    watchStatus.MRPVersion = mrpVersion.ToUpper().Replace("VER", "").Trim();
                    success &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetDeviceTime(watchAddress, ref year, ref month, ref day, ref hour, ref minute, ref second);
                    // A failed time read leaves year, month and day at 0, so the date is built only
                    // when every read succeeded and the retry logic below runs otherwise.
                    if (success)
                        watchStatus.DeviceDateTime = new DateTime(year, month, day, hour, minute, second);
                }
                else if (type == WatchProtocolType.PrintPointLiINMETRO)
                {
                    // Same index-to-property mapping as the first family, without the MRP version
                    // read.
                    success &= comm.Zkemkeeperbz900Object.GetDeviceStatus(watchAddress, 9, ref currentValue);
                    watchStatus.RecordsCapacity = currentValue;
                    success &= comm.Zkemkeeperbz900Object.GetDeviceStatus(watchAddress, 7, ref currentValue);
                    watchStatus.FingerprintCapacity = currentValue;
                    success &= comm.Zkemkeeperbz900Object.GetDeviceStatus(watchAddress, 8, ref currentValue);
                    watchStatus.UsersCapacity = currentValue;
                    success &= comm.Zkemkeeperbz900Object.GetDeviceStatus(watchAddress, 1, ref currentValue);
                    watchStatus.MasterOccupation = currentValue;
                    success &= comm.Zkemkeeperbz900Object.GetDeviceStatus(watchAddress, 4, ref currentValue);
                    watchStatus.PasswordOccupation = currentValue;
                    success &= comm.Zkemkeeperbz900Object.GetDeviceStatus(watchAddress, 3, ref currentValue);
                    watchStatus.FingerprintOccupation = currentValue;
                    success &= comm.Zkemkeeperbz900Object.GetDeviceStatus(watchAddress, 2, ref currentValue);
                    watchStatus.UserOccupation = currentValue;
                    success &= comm.Zkemkeeperbz900Object.GetDeviceStatus(watchAddress, 6, ref currentValue);
                    watchStatus.RecordsTotal = currentValue;
                    success &= comm.Zkemkeeperbz900Object.GetFirmwareVersion(watchAddress, ref firmwareVersion);
                    watchStatus.FirmwareVersion = firmwareVersion;
                    // As in the first branch, the date is built only when every read of the pass
                    // succeeded, since a failed time read would leave zeros that DateTime rejects.
                    success &= comm.Zkemkeeperbz900Object.GetDeviceTime(watchAddress, ref year, ref month, ref day, ref hour, ref minute, ref second);
                    if (success)
                        watchStatus.DeviceDateTime = new DateTime(year, month, day, hour, minute, second);

                    
                }
                

                // On success the filled status is returned at once. After a break, the final
                // return gives the same object with whatever the last pass stored.
                if (success)
                {
                    return watchStatus;
                }
                else
                {
                    errorCode = GetErrorCode();
                    if (errorCode != CONNECTION_ERROR)
                    {
                        VerifyError();
                        break;
                    }
                    else
                    {
                        reconnections++;
                        if (reconnections == 3)
                        {
                            VerifyError();
                            break;
                        }
                        else
                        {
                            this.Reconnect();
                        }
                    }
                }
            }
            return watchStatus;
        }

        /// <summary>
        /// Reads attendance records starting at startNSR and returns them as an array.
        /// errorOccurredInProcess is set from the SDK's last error once reading ends. A non-numeric
        /// startNSR makes Int32.Parse throw FormatException.
        /// </summary>
        public override MRPRecord_RegistrationMarkingPoint[] InquiryMRPRecords(string startNSR, ref bool errorOccurredInProcess)
        {

            List<MRPRecord_RegistrationMarkingPoint> pointRecords = new List<MRPRecord_RegistrationMarkingPoint>();
            Int16 reconnections = 0;
            int errorCode = 0;
            int year, month, day, hour, minute;
            String NSR, PIS;
            int i = 0;
            DateTime beginDate;
            MRPRecord_RegistrationMarkingPoint auxMRPRecord;
            // Each branch first drops and reopens the network connection. It calls
            // Application.DoEvents between steps so pending Windows messages are handled during
            // these blocking calls.
            if (type == WatchProtocolType.PrintPointLi)
            {
                ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).Disconnect();
                Application.DoEvents();
                ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).Connect_Net(comm.IPAddress, comm.IPPort);
                Application.DoEvents();

                ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetSeekPosition(watchAddress, Int32.Parse(startNSR));
                while (true)
                {

                    // Start of a timed pass. A pass that reads nothing and ends within one second
                    // is taken as an empty log rather than a lost connection.
                    beginDate = DateTime.Now;
                    // GetAttLogs returns true once per record, and the loop drains records until
                    // it returns false. No seconds value is returned, so each timestamp is built
                    // with second 0.
                    while (((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetAttLogs(watchAddress, out NSR, out PIS, out year, out month, out day, out hour, out minute, out i))
                    {
                        auxMRPRecord = new MRPRecord_RegistrationMarkingPoint();
                        auxMRPRecord.NSR = NSR;
                        auxMRPRecord.Pis = PIS;
                        auxMRPRecord.DateTimeMarkingPoint = new DateTime(year, month, day, hour, minute, 0);
                        pointRecords.Add(auxMRPRecord);
                        // DoEvents runs on every tenth record: with 25 records it runs after the
                        // 10th and the 20th.
                        if (pointRecords.Count % 10 == 0)
                        {
                            Application.DoEvents();
                        }
                    }
                    // Only an empty pass counts as a failure. Any record read ends the outer loop,
                    // even if reading stopped on an error.
                    if (pointRecords.Count == 0)
                    {
                        errorCode = GetErrorCode();
                        if (errorCode != CONNECTION_ERROR)
                        {
                            VerifyError();
                            break;
                        }
                        else
                        {
                            reconnections++;
                            // reconnections is counted before this check, but the quick-empty path
                            // leaves the loop at once without using it.
                            if ((DateTime.Now.Subtract(beginDate)).TotalSeconds < 1)
                            {
                                break;
                            }
                            else if (reconnections == 3)
                            {
                                VerifyError();
                                break;
                            }
                            else
                            {
                                // After reconnecting, the seek position is set again from startNSR
                                // so the next pass starts from the same record number.
                                this.Reconnect();
                                ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetSeekPosition(watchAddress, Int32.Parse(startNSR));
                            }
                        }
                    }
                    else
                    {
                        break;
                    }

                }
                errorCode = GetErrorCode();
                // Codes 0 and 1 count as no error. Any other value, including CONNECTION_ERROR,
                // sets errorOccurredInProcess to true, while the records read so far are still
                // returned.
                errorOccurredInProcess = errorCode == 0 || errorCode == 1 ? false : true;
            }
            else if (type == WatchProtocolType.PrintPointLiINMETRO)
            {
                // Same reconnect, seek and drain sequence through the bz900 object and its own log
                // call.
                comm.Zkemkeeperbz900Object.Disconnect();
                Application.DoEvents();
                comm.Zkemkeeperbz900Object.Connect_Net(comm.IPAddress, comm.IPPort);
                Application.DoEvents();

                comm.Zkemkeeperbz900Object.SetSeekPosition(watchAddress, Int32.Parse(startNSR));
                while (true)
                {

                    beginDate = DateTime.Now;
                    // The bz900 record call fills the same values as the first family's call.
                    while (comm.Zkemkeeperbz900Object.GetAttLogs_BZ900(watchAddress, out NSR, out PIS, out year, out month, out day, out hour, out minute, out i))
                    {
                        auxMRPRecord = new MRPRecord_RegistrationMarkingPoint();
                        auxMRPRecord.NSR = NSR;
                        auxMRPRecord.Pis = PIS;
                        auxMRPRecord.DateTimeMarkingPoint = new DateTime(year, month, day, hour, minute, 0);
                        pointRecords.Add(auxMRPRecord);
                        if (pointRecords.Count % 10 == 0)
                        {
                            Application.DoEvents();
                        }
                    }
                    if (pointRecords.Count == 0)
                    {
                        errorCode = GetErrorCode();
                        if (errorCode != CONNECTION_ERROR)
                        {
                            VerifyError();
                            break;
                        }
                        else
                        {
                            reconnections++;
                            if ((DateTime.Now.Subtract(beginDate)).TotalSeconds < 1)
                            {
                                break;
                            }
                            else if (reconnections == 3)
                            {
                                VerifyError();
                                break;
                            }
                            else
                            {
                                this.Reconnect();
                                comm.Zkemkeeperbz900Object.SetSeekPosition(watchAddress, Int32.Parse(startNSR));
                            }
                        }
                    }
                    else
                    {
                        break;
                    }

                }
                errorCode = GetErrorCode();
                errorOccurredInProcess = errorCode == 0 || errorCode == 1 ? false : true;
            }


            // With a protocol type outside the two branches, nothing is read and an empty array
            // returns with errorOccurredInProcess left as the caller passed it.
            return pointRecords.ToArray();
        }

        /// <summary>
        /// PUT writes the template text for the given finger; every other action type deletes that
        /// finger's template. The template is keyed by the employee ID as text and the finger's
        /// enum value, and the common retry rules apply.
        /// </summary>
        public override void HandlesFingerPrint(CredentialListActionType fingerPrintHandlesType, Int32 employeeID, EFingerPrintType fingerPrintType, String fingerPrint)
        {
            bool success = false;
            Int16 reconnections = 0;
            int errorCode = 0;
            while (true)
            {
                if (type == WatchProtocolType.PrintPointLi)
                {
                    if (fingerPrintHandlesType == CredentialListActionType.PUT)
                    {
                        // The constant 1 is passed unchanged to both families' write calls.
                        success = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetUserTmpExStr_BZ400(watchAddress, employeeID.ToString(), (int)fingerPrintType, 1, fingerPrint);
                    }
                    else
                    {
                        success = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SSR_DelUserTmpExt(watchAddress, employeeID.ToString(), (int)fingerPrintType);
                    }
                }
                else if (type == WatchProtocolType.PrintPointLiINMETRO)
                {
                    if (fingerPrintHandlesType == CredentialListActionType.PUT)
                    {
                        success = comm.Zkemkeeperbz900Object.SetUserTmpExStr_BZ900(watchAddress, employeeID.ToString(), (int)fingerPrintType, 1, fingerPrint);
                    }
                    else
                    {
                        success = comm.Zkemkeeperbz900Object.SSR_DelUserTmpExt(watchAddress, employeeID.ToString(), (int)fingerPrintType);
                    }
                }
                

                if (success)
                {
                    break;
                }
                else
                {
                    errorCode = GetErrorCode();
                    if (errorCode != CONNECTION_ERROR)
                    {
                        VerifyError();
                        break;
                    }
                    else
                    {
                        reconnections++;
                        if (reconnections == 3)
                        {
                            VerifyError();
                            break;
                        }
                        else
                        {
                            this.Reconnect();
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Tries to read one template for each value of EFingerPrintType and keeps only those whose
        /// read returns true. Fingers without a template are simply left out of the list.
        /// </summary>
        public override List<PrintPointLiFingerPrint> InquiryFingerPrint(Int32 employeeID)
        {
            List<PrintPointLiFingerPrint> fingerPrintList = new List<PrintPointLiFingerPrint>();
            Int16 reconnections = 0;
            int errorCode = 0;
            while (true)
            {
                DateTime beginDate = DateTime.Now;

                // Enum.GetValues lists every enum member, so the number of device reads per pass
                // equals the number of EFingerPrintType members.
                foreach (EFingerPrintType fingerPrintType in Enum.GetValues(typeof(EFingerPrintType)))
                {
                    if (type == WatchProtocolType.PrintPointLi)
                    {
                        int valid, length;
                        string fingerPrint;
                        if (((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetUserTmpExStr_BZ400(watchAddress, employeeID.ToString(), (int)fingerPrintType, out valid, out fingerPrint, out length))
                        {
                            PrintPointLiFingerPrint print = new PrintPointLiFingerPrint();
                            print.FingerPrintType = fingerPrintType;
                            print.FingerPrint = fingerPrint;
                            print.EmployeeID = employeeID;
                            fingerPrintList.Add(print);
                        }
                    }
                    else if (type == WatchProtocolType.PrintPointLiINMETRO)
                    {
                        int valid, length;
                        string fingerPrint;
                        if (comm.Zkemkeeperbz900Object.GetUserTmpExStr_BZ900(watchAddress, employeeID.ToString(), (int)fingerPrintType, out valid, out fingerPrint, out length))
                        {
                            PrintPointLiFingerPrint print = new PrintPointLiFingerPrint();
                            print.FingerPrintType = fingerPrintType;
                            print.FingerPrint = fingerPrint;
                            print.EmployeeID = employeeID;
                            fingerPrintList.Add(print);
                        }
                    }
                    

                }


                // An empty list means no finger could be read. The error path then chooses between
                // a real failure, a quick empty result and a reconnect. A retry pass appends to
                // the same list, which is still empty at that point.
                if (fingerPrintList.Count == 0)
                {
                    errorCode = GetErrorCode();
                    if (errorCode != CONNECTION_ERROR)
                    {
                        VerifyError();
                        break;
                    }
                    else
                    {
                        reconnections++;
                        // A pass that took under a second without reading anything is taken as an
                        // employee with no templates, and an empty list is returned without an
                        // exception.
                        if ((DateTime.Now.Subtract(beginDate)).TotalSeconds < 1)
                        {
                            break;
                        }
                        else if (reconnections == 3)
                        {
                            VerifyError();
                            break;
                        }
                        else
                        {
                            this.Reconnect();
                        }
                    }
                }
                else
                {
                    break;
                }

            }

            return fingerPrintList;
        }


        /// <summary>
        /// Reads every user record from the device into PrintPointLiEmployee objects. It uses the
        /// same empty-pass timing rule as the other list reads.
        /// </summary>
        public override List<PrintPointEmployee> InquiryEmployeeList()
        {
            List<PrintPointEmployee> employeeList = new List<PrintPointEmployee>();
            bool success;
            Int16 reconnections = 0;
            int errorCode = 0;
            while (true)
            {
                DateTime beginDate = DateTime.Now;
                if (type == WatchProtocolType.PrintPointLi)
                {
                    ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).ReadAllUserID(watchAddress);
                    // The timer restarts after ReadAllUserID, so the one-second check measures
                    // only the enumeration loop.
                    beginDate = DateTime.Now;
                    while (((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SSR_GetAllUserInfoEx(watchAddress, out String EmployeeID, out String Name, out String Password, out int Privilege, out success, out String PIS, out String CPF))
                    {
                        PrintPointLiEmployee employee = new PrintPointLiEmployee();
                        // Int64.Parse throws FormatException for a non-numeric ID; the bz900
                        // branch parses with Int32.Parse instead.
                        employee.EmployeeID = Int64.Parse(EmployeeID);
                        employee.Name = Name;
                        employee.Password = Password;
                        employee.IsMaster = Privilege == MASTER_EMPLOYEE ? true : false;
                        employee.Pis = PIS;
                        employee.Cpf = CPF;
                        
                        // This family does not return the card in the user call. It is read from
                        // CardNumber at index 0 right after each user record, so this read must
                        // stay after the call that fetched the user.
                        employee.Credential = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).get_CardNumber(0).ToString();
                        employeeList.Add(employee);

                    }
                    
                }
                else if (type == WatchProtocolType.PrintPointLiINMETRO)
                {
                    comm.Zkemkeeperbz900Object.ReadAllUserID(watchAddress);
                    beginDate = DateTime.Now;
                    // The bz900 call returns the credential directly as an out value, so no
                    // separate card read is needed.
                    while (comm.Zkemkeeperbz900Object.SSR_GetAllUserInfoEx_BZ900(watchAddress, out String EmployeeID, out String Name, out String Password, out int Privilege, out String PIS, out String CPF, out String Credential))
                    {
                        PrintPointLiEmployee employee = new PrintPointLiEmployee();
                        employee.EmployeeID = Int32.Parse(EmployeeID);
                        employee.Name = Name;
                        employee.Password = Password;
                        employee.IsMaster = Privilege == MASTER_EMPLOYEE ? true : false;
                        employee.Pis = PIS;
                        employee.Cpf = CPF;
                        employee.Credential = Credential;
                        employeeList.Add(employee);

                    }
                }

                // A device with no users gives an empty list. If that pass is quick, the list is
                // returned as is; otherwise the last error decides between an exception and a
                // reconnect.
                if (employeeList.Count == 0)
                {
                    errorCode = GetErrorCode();
                    if (errorCode != CONNECTION_ERROR)
                    {
                        VerifyError();
                        break;
                    }
                    else
                    {
                        reconnections++;
                        if ((DateTime.Now.Subtract(beginDate)).TotalSeconds < 1)
                        {
                            break;
                        }
                        else if (reconnections == 3)
                        {
                            VerifyError();
                            break;
                        }
                        else
                        {
                            this.Reconnect();
                        }
                    }
                }
                else
                {
                    break;
                }
            }

            return employeeList;
        }

        /// <summary>
        /// Sends or deletes each employee of the queue in order, with its own retry loop, and
        /// raises a progress event after each one.
        /// </summary>
        public override void HandlesCardList(EmployeeListActionType employeeListActionType, Queue<PrintPointLiEmployee> cardQueue)
        {
            int transmitedNumber = 0;
            int errorCode = 0;
            // foreach does not dequeue, so cardQueue keeps every employee and cardQueue.Count
            // stays the total used in the progress events.
            foreach (PrintPointLiEmployee employee in cardQueue)
            {
                bool success = false;
                // The reconnection count starts again for each employee of the queue.
                Int16 reconnections = 0;
                // Counted before the transfer, so the progress event reports this employee
                // whatever the outcome of its attempts.
                transmitedNumber++;
                
                while (true)
                {
                    if (type == WatchProtocolType.PrintPointLi)
                    {
                        if (employeeListActionType == EmployeeListActionType.PUT)
                        {
                            // The card number is set in its own call before the user record is
                            // written. Both results are combined, so either one failing makes the
                            // pass fail and a retry repeats both calls.
                            success = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetStrCardNumber(employee.Credential);
                            success &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SSR_SetUserInfoEx(watchAddress, employee.EmployeeID.ToString(), employee.Name, employee.Password, employee.IsMaster ? MASTER_EMPLOYEE : COMMOM_EMPLOYEE, true, employee.Pis, employee.Cpf);
                            
                        }
                        else
                        {
                            // The value 12 is passed through unchanged, as in the bz900 branch.
                            success = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SSR_DeleteEnrollDataExt_BZ400(watchAddress, employee.EmployeeID.ToString(), 12);
                        }
                    }
                    else if (type == WatchProtocolType.PrintPointLiINMETRO)
                    {
                        if (employeeListActionType == EmployeeListActionType.PUT)
                        {
                            
                            // The bz900 call takes the credential as an argument, so no separate
                            // card call is needed.
                            success = comm.Zkemkeeperbz900Object.SSR_SetUserInfoEx_BZ900(watchAddress, employee.EmployeeID.ToString(), employee.Name, employee.Password, employee.IsMaster ? MASTER_EMPLOYEE : COMMOM_EMPLOYEE,  employee.Pis, employee.Cpf, employee.Credential);
                        }
                        else
                        {
                            success = comm.Zkemkeeperbz900Object.SSR_DeleteEnrollDataExt_BZ900(watchAddress, employee.EmployeeID.ToString(), 12);
                        }
                    }

                    // A success moves on to the progress event for this employee and then to the
                    // next one.
                    if (success)
                    {
                        break;
                    }
                    else
                    {
                        errorCode = GetErrorCode();
                        if (errorCode != CONNECTION_ERROR)
                        {
                            VerifyError();
                            break;
                        }
                        else
                        {
                            reconnections++;
                            if (reconnections == 3)
                            {
                                VerifyError();
                                break;
                            }
                            else
                            {
                                this.Reconnect();
                            }
                        }
                    }
                    
                }

                // Raised once per employee after its retry loop: a queue of 5 reports (5, 1) up to
                // (5, 5). An exception from VerifyError leaves the method before this event, and
                // the rest of the queue is not sent.
                base.EmployeesListTransmissionProgressRaiseEvent(cardQueue.Count, transmitedNumber, employeeListActionType, ConvertToStringArray(new PrintPointEmployee[] { employee }));
            }
        }

        #endregion</IConcreteProtocolFactoryAndObserver Method>
     

        #region<ReconnectionMethods>
        
        /// <summary>
        /// Waits 500 ms, disconnects, waits 250 ms and connects again to the comm's IP address and
        /// port, so each reconnect takes at least 750 ms. The result of Connect_Net is not checked
        /// here; the next SDK call in the caller's loop shows whether it worked.
        /// </summary>
        private void Reconnect()
        {
            System.Threading.Thread.Sleep(500);
            if (type == WatchProtocolType.PrintPointLi)
            {
                ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).Disconnect();
                System.Threading.Thread.Sleep(250);
                ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).Connect_Net(comm.IPAddress, comm.IPPort);
            }
            else if (type == WatchProtocolType.PrintPointLiINMETRO)
            {
                comm.Zkemkeeperbz900Object.Disconnect();
                System.Threading.Thread.Sleep(250);
                comm.Zkemkeeperbz900Object.Connect_Net(comm.IPAddress, comm.IPPort);
            }
        }

        #endregion</ReconnectionMethods>

        #region<ProtocolErrorVerify>

        /// <summary>
        /// Reads the SDK's last error for the active family. It returns 0 when GetLastError leaves
        /// the value at 0, and for any protocol type other than the two handled.
        /// </summary>
        private int GetErrorCode()
        {
            int errorCode = 0;
            
            
            if (type == WatchProtocolType.PrintPointLi)
            {
                ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetLastError(ref errorCode);
            }
            else if (type == WatchProtocolType.PrintPointLiINMETRO)
            {
                comm.Zkemkeeperbz900Object.GetLastError(ref errorCode);
            }

            return errorCode;
        }

        /// <summary>
        /// Reads the last error again and maps it to an exception. Callers call it only after a
        /// failed SDK call, so code 0 there means a failure the SDK did not report.
        /// </summary>
        private void VerifyError()
        {
            int errorCode = 0;        

            errorCode = GetErrorCode();


            // CONNECTION_ERROR gets DeviceConnectionException, so callers can catch a lost
            // connection separately from other failures. Code 0 returns without throwing, and
            // every other value, positive or negative, throws the generic exception.
            switch (errorCode)
            {
                case MRP_WRITE_ERROR:
                    throw new Exception("MRP Write Error.");
                case INVALID_UNLOCK_PASSWORD:
                    throw new Exception("The unlock password is invalid.");

                case WITHOUT_PASSWORD:
                    throw new Exception("Please enter your password on-screen of clock.");

                case CONNECTION_ERROR:
                    throw new DeviceConnectionException("Connection Error.");

                case 0:
                    break;
                default:
                    throw new Exception("An unexpected error occurred.");


            }

           
        }

        #endregion</ProtocolErrorVerify>
    }
}
