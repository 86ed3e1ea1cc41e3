/*
 * BioLiteProtocol carries out the ConcreteProtocol operations for a biometric clock through the
 * zkemkeeper SDK object held by the IComm, casting comm.ZkemkeeperObject to IZKEM for every call
 * and passing watchAddress as the machine number. Most operations follow each SDK call with
 * VerifyError, which reads the SDK's last error code and turns it into an exception, so a failure
 * usually stops the operation at the step where it happened. User, template and log operations
 * branch on IsTFTMachine: the non-TFT path uses integer enrollment numbers with the plain calls,
 * and the TFT path uses the SSR_ calls with string enrollment numbers. The punch reads and
 * RemoveItemCardList instead go through the inherited SendReceiveData with a list of accepted
 * reply types. Operations this device lacks throw NotSupportedException or NotImplementedException
 * before any device call.
 */
using System;
using System.Collections;
using org.pelravio.dmplight.watchComm.api;
using zkemkeeper;
using org.pelravio.dmplight.watchComm.business;
using org.pelravio.dmplight.watchComm.writeTag;
using org.pelravio.dmplight.watchComm.impl.biolite;

namespace  org.pelravio.dmplight.watchComm.impl.biopoint {
	/// <summary>
	/// Each instance serves one IComm and one device address for its whole life; no method changes
	/// watchAddress or comm after the constructor.
	/// </summary>
	internal class BioLiteProtocol: ConcreteProtocol{
        /// <summary>
        /// SDK last-error value that counts as a lost connection. VerifyError maps it to
        /// DeviceConnectionException, and the fingerprint methods also compare against it directly
        /// so they can decide whether to run RefreshData or call VerifyError at all.
        /// </summary>
        private const short CONNECTION_ERROR = -2;

        #region Constructor

        /// <summary>
        /// Nothing is sent to the device here. The SDK object is only used later, through
        /// comm.ZkemkeeperObject, by the operation methods.
        /// </summary>
        public BioLiteProtocol( IComm comm, int address ) {
            this.Comm = comm;
            // Flags the IComm for zkemkeeper use before any operation runs, since every SDK call
            // below goes through comm.ZkemkeeperObject.
            this.Comm.Zkemkeeper = true;
            this.watchAddress = address;
            // This type value is what RemoveItemCardList passes to ConcreteFactory.CreatePacket,
            // so the factory builds a BioLite packet.
            this.type = WatchProtocolType.BioLite;
        }

        #endregion

        /// <summary>
        /// The snapshot is filled in a fixed order: eight GetDeviceStatus counters, then the
        /// firmware text, then the clock. A connection error or unknown error code stops the method
        /// at the failing read, so later fields are never reached and no partial status is
        /// returned.
        /// </summary>
        public override BioLiteStatus GetBioLiteStatus() {
            
            BioLiteStatus status = new BioLiteStatus();
            // Starts true and is combined with &= after every call, so one false return anywhere
            // keeps it false until the final check.
            bool operationResult = true;
            int parameter1 = 0;
            // Filled only by GetFirmwareVersion, so unlike parameter1 it is not shared between
            // reads.
            string parameter2 = "";
            int year = 0, month = 0, day = 0, hour = 0, minute = 0, second = 0;

            // Each numeric status code chooses which counter GetDeviceStatus returns; the mapping
            // to fields comes from the assignments below. parameter1 is reused, so keep each read
            // immediately before its assignment.
            operationResult &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetDeviceStatus(watchAddress, 9, ref parameter1);
            // parameter1 is overwritten by every status read, so each value must be copied to its
            // field before the next call.
            status.RecordsCapacity = parameter1;
            VerifyError();

            operationResult &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetDeviceStatus(watchAddress, 6, ref parameter1);
            status.RecordsOccupation = parameter1;
            VerifyError();

            operationResult &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetDeviceStatus(watchAddress, 7, ref parameter1);
            status.FingerprintCapacity = parameter1;
            VerifyError();

            operationResult &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetDeviceStatus(watchAddress, 3, ref parameter1);
            status.FingerprintOccupation = parameter1;
            VerifyError();

            operationResult &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetDeviceStatus(watchAddress, 8, ref parameter1);
            status.UsersCapacity = parameter1;
            VerifyError();

            operationResult &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetDeviceStatus(watchAddress, 2, ref parameter1);
            status.UsersOccupation = parameter1;
            VerifyError();

            operationResult &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetDeviceStatus(watchAddress, 1, ref parameter1);
            status.MasterOccupation = parameter1;
            VerifyError();

            operationResult &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetDeviceStatus(watchAddress, 4, ref parameter1);
            status.PasswordOccupation = parameter1;
            VerifyError();

            operationResult &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetFirmwareVersion(watchAddress, ref parameter2);
            status.FirmwareVersion = parameter2;
            VerifyError();

            // The device error is checked before the date is built from what the read left.
            operationResult &= ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetDeviceTime(watchAddress, ref year, ref month, ref day, ref hour, ref minute, ref second);
            VerifyError();
            // DateTime's constructor checks every part against calendar ranges, so a month of 0 or
            // a day of 31 in a 30-day month raises ArgumentOutOfRangeException here, before the
            // operationResult check.
            status.DeviceDateTime = new DateTime(year, month, day, hour, minute, second);

            // Every call above is also followed by VerifyError, so this catches a false return
            // that left an accepted error code of 0 or 1.
            if( !operationResult ) {
                throw new Exception( "An unexpected error occurred." );
            }

            // Reached only when every read returned true and VerifyError accepted every error
            // code.
            return status;
        }

        #region Not Supported

        /// <summary>
        /// The clock is written first and checked both by VerifyError and by its return value, so a
        /// rejected time throws before any DST option is touched. RefreshOptions runs last, after
        /// either SetDaylight branch.
        /// </summary>
        public override void SetDateTimeAndDST( DateTime? date, DateTime? dstBegin, DateTime? dstEnd ) {
            bool operationResult = false;

            // A missing date throws before any device call, so the clock and DST settings stay as
            // they were.
            if ( !date.HasValue ) {
                throw new System.ArgumentNullException();
            }

            // Only whole seconds are sent; milliseconds in date are dropped.
            operationResult = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetDeviceTime2(watchAddress, date.Value.Year, date.Value.Month, date.Value.Day, date.Value.Hour, date.Value.Minute, date.Value.Second);
            VerifyError();
            // An error code that VerifyError accepts (0 or 1) can still come with a false return,
            // which this check turns into InvalidOperationException.
            if (!operationResult)
                throw new InvalidOperationException("Watch has returned an Invalid Message response for this attempt");
           
            // dstEnd is only required when dstBegin is set. With no dstBegin, DST is turned off
            // with empty strings.
            if (dstBegin != null)
            {
                // This check runs after the clock has been written, so a missing dstEnd throws
                // with the new time already on the device.
                if (!dstEnd.HasValue)
                {
                    throw new System.ArgumentNullException();
                }

                // DST dates are sent as MMddHHmm text: DST begins at 00:01 on the start day and
                // ends at 23:59 on the end day. For example, 15 March to 20 October gives
                // "03150001" and "10202359". The year is dropped.
                String dateDSTBegin = dstBegin.Value.Month.ToString("00") + dstBegin.Value.Day.ToString("00")+ "0001";
                // Both strings are always eight characters because of the "00" format; 5 January
                // gives "0105" before the suffix.
                String dateDSTEnd = dstEnd.Value.Month.ToString("00") + dstEnd.Value.Day.ToString("00")+"2359";
                operationResult = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetDaylight(watchAddress, 1, dateDSTBegin, dateDSTEnd);
            }
            else
            {
                // The 0 flag with empty begin and end strings is the disabled form of the same
                // SetDaylight call used above.
                operationResult = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetDaylight(watchAddress, 0, "", "");
            }
            ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).RefreshOptions(watchAddress);
        }

        /// <summary>
        /// Unsupported here with NotImplementedException, while other unsupported methods in this
        /// class throw NotSupportedException; a caller catching only one of the two types will not
        /// catch the other.
        /// </summary>
        public override void EnableLogDeniedAccess(bool enable) {
            throw new NotImplementedException("MessageType not supported.");
        }

        public override void ProgramLotterySampleRate(byte rate, byte inout) {
            throw new NotImplementedException("MessageType not supported.");
        }

        #endregion

        #region CollectAll

        /// <summary>
        /// Returns an ArrayList of BioLiteConcretePunchMessage objects. If ReadGeneralLogData
        /// returns false the whole branch is skipped and an empty list is returned with no error
        /// check.
        /// </summary>
        public override ArrayList CollectAll() {
            ArrayList resultCollection = new ArrayList();

            // This load must come before the read loops, which walk the log buffer it fills.
            if (((zkemkeeper.IZKEM)comm.ZkemkeeperObject).ReadGeneralLogData(watchAddress) == true) {
                // Non-TFT and TFT devices use different log APIs. The TFT calls return the
                // enrollment number as a string, while the non-TFT path uses an integer machine
                // number as the ID.
                if( !((zkemkeeper.IZKEM)comm.ZkemkeeperObject).IsTFTMachine(watchAddress)) {
                    // These variables are reused for every record; each loop pass overwrites them
                    // before they are read.
                    int dwTMachineNumber = 0;
				    int dwEnrollNumber = 0;
				    int dwVerifyMode = 0;
				    string sTime = "";

				    // Log reads repeat until the SDK returns false, which marks the end of the
				    // buffer that ReadGeneralLogData has loaded.
				    while (((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetGeneralLogDataStr(WatchAddress, ref dwTMachineNumber, ref dwEnrollNumber, ref dwVerifyMode, ref sTime) == true) {
				        BioLiteConcretePunchMessage punchTempMessage = new BioLiteConcretePunchMessage();

						// Convert.ToDateTime parses sTime with the current culture, so text it
						// cannot read throws FormatException and the list built so far is lost
						// with the exception.
						punchTempMessage.Date = Convert.ToDateTime(sTime);
						// Convert.ToUInt64 throws OverflowException for a negative value, so a
						// negative machine number ends the collection.
						punchTempMessage.ID = Convert.ToUInt64(dwTMachineNumber);
                        // The int is turned into text and parsed back as uint; a negative verify
                        // mode throws OverflowException here.
                        punchTempMessage.WatchEvent = uint.Parse(dwVerifyMode.ToString());
						resultCollection.Add(punchTempMessage);
                        // Each record is added before its error check, but a throw here discards
                        // the whole list, so callers get either every record or an exception.
                        VerifyError();

				    }
                } else
                {
                    // Starts empty and is replaced by the out argument on every successful
                    // SSR_GetGeneralLogData call.
                    string sdwEnrollNumber = "";
                    int idwEMachineMode = 0;
                    int idwVerifyMode = 0;
                    int idwYear = 0, idwMonth = 0, idwDay = 0, idwHour = 0, idwMinute = 0, idwSecond = 0;
                    int idwWorkCode = 0;
                    while (((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SSR_GetGeneralLogData(WatchAddress, out sdwEnrollNumber, out idwVerifyMode, out idwEMachineMode,
                                        out idwYear, out idwMonth, out idwDay, out idwHour, out idwMinute, out idwSecond, ref idwWorkCode) == true)
                    {
                        BioLiteConcretePunchMessage punchTempMessage = new BioLiteConcretePunchMessage();
                        // Built from the SDK's separate date parts, so no culture-dependent
                        // parsing happens on this path; out-of-range parts still throw
                        // ArgumentOutOfRangeException.
                        punchTempMessage.Date = new DateTime(idwYear, idwMonth, idwDay, idwHour, idwMinute, idwSecond);
                        // An enrollment number that is blank or not numeric becomes ID 0, so one
                        // bad record does not stop the collection.
                        try
                        {
                            // For example "00042" becomes ID 42, an all-space number becomes "0",
                            // and text like "A7" reaches the catch.
                            punchTempMessage.ID = Convert.ToUInt64(sdwEnrollNumber.Trim().Equals("") ? "0" : sdwEnrollNumber);
                        }
                        catch
                        {
                            // Any conversion failure, including a value too large for UInt64, ends
                            // here as ID 0.
                            punchTempMessage.ID = 0;
                        }
                        // On TFT devices the event comes from the machine mode (in/out state), not
                        // from the verify mode that the non-TFT path uses.
                        punchTempMessage.WatchEvent = uint.Parse(idwEMachineMode.ToString());
                        resultCollection.Add(punchTempMessage);
                        VerifyError();
                    }

                }
                // Runs once after a read loop ends, so the error code left by the false return
                // that closed the loop decides whether the collected records are returned or an
                // exception is thrown.
                VerifyError();
            }

            return resultCollection;
        }

        #endregion

        #region Punch

        /// <summary>
        /// Sends no request packet (null) and accepts either a Punch or an Empty reply, so the
        /// returned message may be an empty one. It differs from RemoveCurrentPunch only in the
        /// third SendReceiveData argument.
        /// </summary>
        public override AbstractMessage GetCurrentPunch() {
            ArrayList responseFunction = new ArrayList(2);
            responseFunction.Add(MessageType.Punch);
            responseFunction.Add(MessageType.Empty);

            AbstractPacket response = SendReceiveData(null, responseFunction, false);

            return response.Data;
        }

        /// <summary>
        /// Same accepted replies as GetCurrentPunch, but passes true as the third SendReceiveData
        /// argument.
        /// </summary>
        public override AbstractMessage RemoveCurrentPunch() {
            ArrayList responseFunction = new ArrayList(2);
            responseFunction.Add(MessageType.Punch);
            responseFunction.Add(MessageType.Empty);

            AbstractPacket response = SendReceiveData(null, responseFunction, true);

            return response.Data;
        }

        #endregion

        #region Not Supported

        /// <summary>
        /// Throws before any device call, as do the other methods in this region.
        /// </summary>
        public override void ProgramTriggerType(byte type, uint time) {
            throw new NotSupportedException("This protocol type does not support this function.");
        }

        public override void ConfigureCard(uint idLength, bool hasChecking) {
            throw new NotSupportedException("This protocol type does not support this function.");
        }

        public override void ConfigureCard(uint idLenghtMinimum, uint idLenghtMaximum, bool hasChecking, bool way) {
            throw new NotSupportedException("This protocol type does not support this function.");
        }

        #endregion

        #region Activation

        /// <summary>
        /// Only the EnableDevice return value decides success here; VerifyError is not called, so
        /// the last-error code is not read.
        /// </summary>
        public override void Activation(bool active, bool controlled) {
            bool operationResult = false;

            operationResult = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).EnableDevice(watchAddress, active);

            if (!operationResult)
                throw new InvalidOperationException("Watch has returned an Invalid Message response for this attempt");

        }

        #endregion

        #region Not Supported

        public override void ConfigureMessage(TypeMessageConfigurantion TypeMessageSystem, Byte MessageCode, String Description) {
            throw new NotSupportedException("This protocol type does not support this function.");
        }

        public override void ConfigureMessage(TypeMessageConfigurantion TypeMessageSystem, Byte MessageCode, String Description, TypeActionFunction typeFunction) {
            throw new NotSupportedException("This protocol type does not support this function.");
        }

        #endregion

        #region Restart

        /// <summary>
        /// Success is judged only by VerifyError; the boolean return of ClearKeeperData is not
        /// read.
        /// </summary>
        public override void ClearProgramming(TypeClearProgramming ClearProgramming) {
            
            ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).ClearKeeperData(watchAddress);
            VerifyError();

        }

        #endregion

        #region Not Supported

        public override void setHoliday(byte day, byte month) {
            throw new NotSupportedException("This protocol type does not support this function.");
        }

        #endregion

        #region Card

        /// <summary>
        /// In both branches the user record is written first and the template only if that
        /// succeeds, using SetUserTmpExStr with flag 1. A non-numeric or out-of-range myCard.Code
        /// throws from Convert.ToInt32 or int.Parse before the user is written. On the TFT path
        /// int.Parse then ToString turns "007" into "7", so the device stores the normalized
        /// number.
        /// </summary>
        public override void includeFingerPrintBioLite(Card myCard, Template template) {
            // Stays 0 unless a write fails, so the connection check after RefreshData can only
            // fire on the failure path.
            int errorCode = 0;
            bool result = false;

                            // On non-TFT devices, any old template for this finger is deleted
                            // before the user and template are written again.
                            if(!((zkemkeeper.IZKEM)comm.ZkemkeeperObject).IsTFTMachine(watchAddress))
                {
                    ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).DelUserTmp(watchAddress, Convert.ToInt32(myCard.Code), Convert.ToInt32(template.DedoDigital));
                    // A password of 0 is sent as an empty string, any other value as its decimal
                    // text, so 1234 becomes "1234"; MasterCard is passed as its integer value.
                    result = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetUserInfo(watchAddress, Convert.ToInt32(myCard.Code), myCard.Name, myCard.PassWord == 0 ? "" : myCard.PassWord.ToString(), Convert.ToInt32(myCard.MasterCard), true);
                    if (result)
                    {
                        result = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetUserTmpExStr(watchAddress, int.Parse(myCard.Code).ToString(), Convert.ToInt32(template.DedoDigital), 1, template.Digital);
                    }
                }
                else
                {
                    // Same argument rules as the non-TFT call, except the enrollment number is
                    // passed as normalized text.
                    result = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SSR_SetUserInfo(watchAddress, int.Parse(myCard.Code).ToString(), myCard.Name, myCard.PassWord == 0 ? "" : myCard.PassWord.ToString(), Convert.ToInt32(myCard.MasterCard), true);
                    if (result)
                    {
                        result = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetUserTmpExStr(watchAddress, int.Parse(myCard.Code).ToString(),Convert.ToInt32(template.DedoDigital), 1, template.Digital);
                    }
                }

                // Reached when either the user write or the template write returned false.
                if (!result)
                {
                    ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetLastError(ref errorCode);
                    // A connection error (-2) is not thrown here, so RefreshData still runs; it is
                    // thrown after it. Any other error code makes VerifyError throw; if VerifyError
                    // accepts the code, "Template not accepted" is thrown instead.
                    if (errorCode != CONNECTION_ERROR)
                    {
                        VerifyError();
                        throw new Exception("Template not accepted ");
                    }
                }

            ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).RefreshData(watchAddress);
            // Both conditions are needed: a failure with any other error code has already thrown
            // above, so only a connection error reaches this point still failed.
            if (!result && errorCode == CONNECTION_ERROR)
                throw new DeviceConnectionException("Connection Error.");

        }

        /// <summary>
        /// Removes one finger's template for a user by card code. Only the empty string is rejected
        /// before the device is used; on the non-TFT path int.Parse also needs the code to be
        /// numeric, while the TFT path passes cardCode to SSR_DelUserTmp as given.
        /// </summary>
        public override void excludeFingerPrintBioLite(string cardCode, Template template) {
            int errorCode = 0;
            // Checked before IsTFTMachine, so an empty code never reaches the device.
            if (cardCode == "") {
                throw new System.ArgumentNullException("Code not has value.");
            }

            bool result = false;

            if(((zkemkeeper.IZKEM)comm.ZkemkeeperObject).IsTFTMachine(watchAddress))
            {
                result = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SSR_DelUserTmp(watchAddress, cardCode, Convert.ToInt32(template.DedoDigital));
            }
            else
            {
                result = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).DelUserTmp(watchAddress, int.Parse(cardCode), Convert.ToInt32(template.DedoDigital));
            }

            // RefreshData runs only after a successful delete. When the last error is
            // CONNECTION_ERROR the method returns without throwing; when it is 0 or 1, VerifyError
            // also returns, so those failures end without an exception too.
            if (result)
            {
                ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).RefreshData(watchAddress);
            }
            else
            {
                ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetLastError(ref errorCode);
                if (errorCode != CONNECTION_ERROR)
                {
                    VerifyError();
                }
            }
        }

        /// <summary>
        /// Clears a user by overwriting the record with empty name and password and privilege 0
        /// before deleting the enrollment data. None of these SDK return values are read and
        /// VerifyError is not called, so a device failure raises no exception here.
        /// </summary>
        public override void eraseCardList(Card myCard) {

            // Only the empty string is rejected; a non-numeric code throws from int.Parse at the
            // first SDK call instead.
            if (myCard.Code == "") {
                throw new System.ArgumentNullException("Code not has value.");
            }
      
            // The user is overwritten with empty name and password, and then enrollment data index
            // 12 is deleted. ReadAllUserID reloads the user list on the non-TFT path.
            if(!((zkemkeeper.IZKEM)comm.ZkemkeeperObject).IsTFTMachine(watchAddress))
            {
                ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetUserInfo(watchAddress, int.Parse(myCard.Code), "", "", 0, true);
                ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).DeleteEnrollData(watchAddress, Convert.ToInt32(myCard.Code), 1, 12);
                ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).ReadAllUserID(watchAddress);
            }
            else
            {
                ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SSR_SetUserInfo(watchAddress, int.Parse(myCard.Code).ToString(), "", "", 0, true);
                ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SSR_DeleteEnrollDataExt(watchAddress, Convert.ToInt32(myCard.Code).ToString(), 12);
            }
            ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).RefreshData(watchAddress);
        }

        #endregion

        #region Punch

        /// <summary>
        /// Uses the same ClearGLog call as ClearData, but only VerifyError decides success here,
        /// while ClearData also checks the boolean return.
        /// </summary>
        public override void eraseMarkingPoints() {
            ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).ClearGLog(watchAddress);
            VerifyError();
        }

        #endregion

        #region Card

        /// <summary>
        /// Uploads one user with optional card number and templates. Any rejected user or template
        /// throws before RefreshData, so RefreshData runs only when every write was accepted. A
        /// non-numeric myCard.Code throws from Convert.ToInt32 at the user write, after any card
        /// number has already been staged.
        /// </summary>
        public override void setCardList(Card myCard) {
            if (myCard.Code == "") {
                throw new System.ArgumentNullException("Code not has value.");
            }
      
            // Starts false and is reassigned by the user write and then by each template write.
            bool result = false;

                if(!((zkemkeeper.IZKEM)comm.ZkemkeeperObject).IsTFTMachine(watchAddress))
                {
                    // Card number text is staged with SetStrCardNumber first, so the following
                    // SetUserInfo call saves it with the user.
                    if(myCard.Document!=null && !myCard.Document.Equals(""))
                    {
                        ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetStrCardNumber(myCard.Document);
                        // A rejected card number stops the upload here, before the user record is
                        // written.
                        VerifyError();
                    }

                    // Same password and privilege rules as includeFingerPrintBioLite: a password
                    // of 0 is sent as an empty string.
                    result = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetUserInfo(watchAddress, Convert.ToInt32(myCard.Code), myCard.Name, myCard.PassWord == 0 ? "" : myCard.PassWord.ToString(), Convert.ToInt32(myCard.MasterCard), true);
                    if (result)
                    {
                        // When the user has no templates, only the user record and card number are
                        // written.
                        if (myCard.Template.Count() > 0)
                        {
                            // Reused for every template; FPTempConvertStr overwrites it before
                            // each SetUserTmpStr call.
                            string tmpData = "";
                            int tmpLength = 0;

                            // Each finger is handled in turn: its old template is deleted, then
                            // the converted one is written. A failure part way leaves earlier
                            // fingers already replaced on the device.
                            foreach (Template t in myCard.Template)
                            {
                                ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).DelUserTmp(watchAddress, Convert.ToInt32(myCard.Code), Convert.ToInt32(t.DedoDigital));
                                ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).FPTempConvertStr(t.Digital, ref tmpData, ref tmpLength);
                                // Checks the conversion before the write, so a conversion failure
                                // is reported before SetUserTmpStr receives tmpData.
                                VerifyError();
                                // Passes the converted text, not t.Digital directly, unlike the
                                // TFT branch.
                                result = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetUserTmpStr(watchAddress, Convert.ToInt32(myCard.Code), Convert.ToInt32(t.DedoDigital), tmpData);
                                VerifyError();
                                // A rejected template stops the upload, on this path as on the TFT
                                // loop below.
                                if (!result)
                                {
                                    throw new Exception("Template not accepted ");
                                }
                            }
                        }

                    }
                    else
                    {
                        // Thrown when SetUserInfo returns false, before any template work and
                        // without VerifyError, so the error code is not read here.
                        throw new Exception("Card not accepted ");
                    }
                }
                else
                {
                    if (myCard.Document != null && !myCard.Document.Equals(""))
                    {
                        ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetStrCardNumber(myCard.Document);
                        // As on the non-TFT path, a rejected card number stops the upload before
                        // the user is written.
                        VerifyError();
                    }

                    // Convert.ToInt32 then ToString normalizes the code, so "0015" is stored as
                    // "15".
                    result = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SSR_SetUserInfo(watchAddress, Convert.ToInt32(myCard.Code).ToString(), myCard.Name, myCard.PassWord == 0 ? "" : myCard.PassWord.ToString(), Convert.ToInt32(myCard.MasterCard), true);
                    if (result)
                    {
                        if (myCard.Template.Count() > 0)
                        {  

                            foreach (Template t in myCard.Template)
                            {
                                // The TFT path writes t.Digital as given with flag 1, with no
                                // delete and no conversion before it, and it does not call
                                // VerifyError after the write.
                                result = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetUserTmpExStr(watchAddress, Convert.ToInt32(myCard.Code).ToString(), Convert.ToInt32(t.DedoDigital), 1, t.Digital);
                                if (!result)
                                {
                                    throw new Exception("Template not accepted ");
                                }
                            }
                        }
                    }
                    else
                    {
                        // Same outcome as the non-TFT branch when SSR_SetUserInfo returns false.
                        throw new Exception("Card not accepted ");
                    }
                }
                ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).RefreshData(watchAddress);       

        }

        #endregion

        #region Not Supported

        /// <summary>
        /// Throws NotImplementedException without contacting the device.
        /// </summary>
        public override void sendEmptyMessage() {
            throw new NotImplementedException("MessageType not supported.");
        }

        #endregion

        #region ListCard

        /// <summary>
        /// Unlike the other calls, this sends a framed packet through SendReceiveData instead of
        /// using the SDK. Any reply other than OK counts as failure.
        /// </summary>
        public override void RemoveItemCardList(long Code) {
            // OK and Invalid are the two reply types SendReceiveData may accept; anything else is
            // left to SendReceiveData's own handling.
            ArrayList responseFunction = new ArrayList(2);
            responseFunction.Add(MessageType.OK);
            responseFunction.Add(MessageType.Invalid);

            // The factory builds the packet from this protocol's type, and its Data is then cast
            // to GenericRemoveItemCardList, so the factory must return that message type for
            // RemoveItemCardList.
            AbstractPacket request = ConcreteFactory.GetInstance().CreatePacket(this.Type, MessageType.RemoveItemCardList, watchAddress);
            ((GenericRemoveItemCardList)(request.Data)).Code = Code;
            AbstractPacket response = SendReceiveData(request, responseFunction, false);

            // An Invalid reply is accepted by SendReceiveData but turned into an exception here.
            if (response.Function != MessageType.OK) {
                throw new InvalidOperationException("Watch has returned an Invalid Message response for this attempt");
            }
        }

        #endregion

        #region Not Supported

        /// <summary>
        /// Throws before any device call.
        /// </summary>
        public override void UpdateShiftTable(ShiftTableCollection shiftTableCollection) {
            throw new NotSupportedException("This protocol type does not support this function.");
        }

        #endregion

        #region EraseBioLiteWeeklyAlarm

        /// <summary>
        /// Clears one weekly alarm slot by writing an empty value to its WDAutoAlarm option.
        /// SetDeviceInfo(1, 1) follows the option write, and VerifyError checks after both calls.
        /// </summary>
        public override void EraseBioLiteWeeklyAlarm(int idAlarm, AlarmHour.EWeekDay weekDay) {

            // Out-of-range values throw before any device call; 13 would otherwise reach the first
            // slot of the next weekday.
            if (idAlarm < 1 || idAlarm > 12) {
                throw new System.Exception("Each day of week must have 1 to 12 alarms");
            }
            
            // Weekly alarm slots are numbered 12 per weekday, so the slot index is 12 * weekDay +
            // idAlarm; for example weekDay 2, alarm 3 gives slot 27. Keep this formula in step
            // with SetBioLiteWeeklyAlarm.
            int position = (12 * (int)weekDay) + idAlarm;

            ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetSysOption(watchAddress, "WDAutoAlarm" + position, "");
            ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetDeviceInfo(watchAddress, 1, 1);

            VerifyError();

        }

        #endregion

        #region SetBioLiteWeeklyAlarm

        /// <summary>
        /// Writes a weekday's alarms into consecutive WDAutoAlarm slots after setting
        /// SchBellByWeekday to "1". Each slot write is followed by SetDeviceInfo(1, 1) and
        /// VerifyError, so a failure stops the loop with earlier slots already on the device.
        /// </summary>
        public override void SetBioLiteWeeklyAlarm(AlarmHour[] listAlarms, AlarmHour.EWeekDay weekDay) {

            // Reused for every alarm; it is fully reset by the first assignment in each loop pass.
            int idAlarm = 0;

            // The 1 to 12 limit keeps position inside the weekday's own block, so an overflow
            // cannot write into the next day's slots.
            if (listAlarms.Length < 1 || listAlarms.Length > 12) {
                throw new System.Exception("Each day of week must have 1 to 12 alarms");
            }

            ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetSysOption(watchAddress, "SchBellByWeekday", "1");
            ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetDeviceInfo(watchAddress, 1, 1);
            // The mode write is checked before any alarm slot is touched.
            VerifyError();

            // The first alarm of the given weekday goes in slot 12 * weekDay + 1, and each later
            // alarm takes the next slot. The array therefore fills slots 1..Length of that day,
            // and any higher slots already on the device are left untouched.
            int position = 12 * (int)weekDay + 1;
            // Hour and Minute are not range-checked here, unlike in SetBioLiteDailyAlarm; the
            // masks only keep each in one byte, so an hour of 25 is stored as 25.
            for (int i = 0; i < listAlarms.Length; i++) {
                // Alarm time is packed as hour in the high byte and minute in the low byte, then
                // written as a decimal string; 08:30 becomes (8 << 8) | 30 = 2078.
                idAlarm =  (listAlarms[i].Hour & 0xFF) << 8;
                idAlarm |= listAlarms[i].Minute & 0xFF;
                ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetSysOption(watchAddress, "WDAutoAlarm" + position, idAlarm.ToString());

                ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetDeviceInfo(watchAddress, 1, 1);
                // Advanced before the error check, though a throw ends the loop anyway.
                position++;
                VerifyError();
            }
        }

        #endregion 

        #region EraseBioLiteDailyAlarm
        /// <summary>
        /// Clears daily alarm idAlarm by writing an empty AutoAlarm value, followed by
        /// SetDeviceInfo(1, 1) and one VerifyError.
        /// </summary>
        public override void EraseBioLiteDailyAlarm(int idAlarm) {

            // Out-of-range ids throw before any device call, so the device keeps its values.
            if (idAlarm < 1 || idAlarm > 50) {
                throw new System.Exception("IdAlarm must be between 1 and 50");
            }

            ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetSysOption(watchAddress, "AutoAlarm" + idAlarm.ToString(), "");
            ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetDeviceInfo(watchAddress, 1, 1);
            VerifyError();
        }

        #endregion

        #region SetBioLiteDailyAlarm

        /// <summary>
        /// Validates all three arguments before any device call, then sets SchBellByWeekday to "0",
        /// the opposite of the value SetBioLiteWeeklyAlarm writes, so whichever of the two ran last
        /// decides that option. The alarm value is then written and checked.
        /// </summary>
        public override void SetBioLiteDailyAlarm(int idAlarm, int hour, int minute) {

            int alarmHour = 0;

            if (idAlarm < 1 || idAlarm > 50) {
                throw new System.Exception("IdAlarm must be between 1 and 50");
            }

            // Together with the minute check, this keeps both packed bytes in their clock ranges,
            // so the masks below never cut off a value.
            if (hour < 0 || hour > 23) {
                throw new System.Exception("Hour must be between 0 and 23");
            }

            if (minute < 0 || minute > 59) {
                throw new System.Exception("Minute must be between 0 and 59");
            }

            ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetSysOption(watchAddress, "SchBellByWeekday", "0");
            ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetDeviceInfo(watchAddress, 1, 1);
            // The mode write is checked before the alarm slot is written.
            VerifyError();

            // Same packing as the weekly alarms: 17:05 is stored as (17 << 8) | 5 = 4357.
            alarmHour = (hour & 0xFF) << 8;
            alarmHour |= minute & 0xFF;

            ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetSysOption(watchAddress, "AutoAlarm" + idAlarm.ToString(),alarmHour.ToString() );
            ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetDeviceInfo(watchAddress, 1, 1);
            VerifyError();
        }

        #endregion

        #region AlarmRing

        /// <summary>
        /// In Daly mode the rings are written in collection order to AutoAlarm1, AutoAlarm2 and so
        /// on; slots beyond the collection's count keep their old values. SetDeviceInfo(1, 1) runs
        /// once after the mode write, not after each ring as in SetBioLiteDailyAlarm.
        /// </summary>
        public override void AlarmRing(AlarmRingsCollection AlarmRing) {

            // Counts the slots written; the prefix increment below makes the first ring go to
            // AutoAlarm1, not AutoAlarm0.
            int position = 0;
            // Only Daly mode passes this check, so the Weekly case below is never reached from
            // here.
            if (AlarmRing.ModeAlarm == AlarmRingsCollection.Mode.Daly) {
                switch (AlarmRing.ModeAlarm) {
                    case AlarmRingsCollection.Mode.Daly:
                        
                        ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetSysOption(watchAddress, "SchBellByWeekday", "0");
                        ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetDeviceInfo(watchAddress, 1, 1);
                        VerifyError();

                        foreach (AlarmRings Ring in AlarmRing) {
                            // Convert.ToDateTime is applied to TimeAlarm for the hour and again
                            // for the minute; only those two parts are used, so a time of 07:45
                            // packs to (7 << 8) | 45 = 1837.
                            int idAlarm = (Convert.ToDateTime(Ring.TimeAlarm).Hour & 0xFF) << 8;
                            idAlarm |= (Convert.ToDateTime(Ring.TimeAlarm).Minute & 0xFF);
                            ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetSysOption(watchAddress, "AutoAlarm" + ++position, idAlarm.ToString());
                            // Checked after each ring, so a failure stops the loop with earlier
                            // slots already written.
                            VerifyError();
                        }
                        break;
                    case AlarmRingsCollection.Mode.Weekly:

                        ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetSysOption(watchAddress, "SchBellByWeekday", "1");
                        ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SetDeviceInfo(watchAddress, 1, 1);
                        VerifyError();
                        
                        break;
                }

            }
            }

        #endregion

        #region Not Supported

        /// <summary>
        /// Throws before any device call.
        /// </summary>
        public override void setMemoryFormat(MemoryFormat MemoryFormat) {
            throw new NotImplementedException("MessageType not supported.");
        }

        #endregion

        #region AlternativeCode

        /// <summary>
        /// Both alternative-code methods throw NotImplementedException without contacting the
        /// device.
        /// </summary>
        public override void setAlternativeCode(int AlternativeCode, long Code) {
            throw new NotImplementedException("MessageType not supported.");
        }

        public override void removeAlternativeCode(int AlternativeCode) {
            throw new NotImplementedException("MessageType not supported.");
        }

        #endregion

        #region Not Supported

        public override void setJourneyWorking(JourneyWorking journeyWorking) {
            throw new NotSupportedException("This protocol type does not support this function.");
        }

        /// <summary>
        /// Clears the attendance log. VerifyError runs first, so a connection or unknown error code
        /// is reported before the boolean return is checked.
        /// </summary>
        public override void ClearData() {
            bool result= false;

            result = ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).ClearGLog(watchAddress);
            VerifyError();

            if (!result) {
                // Reached when ClearGLog returned false but the error code was 0 or 1.
                throw new Exception("Not clear record data.");
            }
        }

        #endregion

        #region GetCard

        /// <summary>
        /// Reads every user with their templates into a CardCollection. The non-TFT path lets SDK
        /// and parsing exceptions propagate, while the TFT path returns whatever was read before an
        /// exception. Both paths map privilege and password the same way.
        /// </summary>
        public override CardCollection getCard() {
            CardCollection cardList = new CardCollection();

                if(!((zkemkeeper.IZKEM)comm.ZkemkeeperObject).IsTFTMachine(watchAddress))
                {
                    // These values are overwritten by each GetAllUserInfo call and reused for the
                    // next user.
                    int lGetEnrollNumber = 0;
                    string strGetName = "";
                    string strGetPassword = "";
                    int iGetPrivilege = 0;
                    bool bGetEnabled = false;

                    int lDedoDigital = 0;
                    string sTmpData = "";
                    int iTmpLength = 0;

                    while (((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetAllUserInfo(watchAddress,
                                                                                    ref lGetEnrollNumber,
                                                                                    ref strGetName,
                                                                                    ref strGetPassword,
                                                                                    ref iGetPrivilege,
                                                                                    ref bGetEnabled) == true)
                    {

                        Card theCard = new Card();
                        // The code is the decimal text of the integer enrollment number, so it has
                        // no leading zeros.
                        theCard.Code = lGetEnrollNumber.ToString();
                        theCard.Name = strGetName;

                        // A password that is not numeric becomes 0, because TryParse leaves its
                        // output at 0. The catch is a fallback only.
                        int tempStrGetPassword = 0;
                        try
                        {
                            int.TryParse(strGetPassword, out tempStrGetPassword);
                            strGetPassword = tempStrGetPassword.ToString();
                        }
                        catch (Exception)
                        {
                            strGetPassword = "";
                        }

                        // After the TryParse step the string is always a valid integer, so this
                        // parse succeeds; for example "12ab" ends as 0 and "0042" as 42.
                        theCard.PassWord = int.Parse(strGetPassword.Equals("") ? "0" : strGetPassword);

                        // Any privilege other than 0 is stored as the value 2; finer privilege
                        // levels are lost.
                        theCard.MasterCard = (TypeMasterCard)(iGetPrivilege == 0 ? 0 : 2);

                        // A new collection per user, so templates from one user never carry over
                        // to the next.
                        TemplateCollection theTemplates = new TemplateCollection();
                        

                        // Finger indexes 0 to 9 are probed. The Ex call is tried when the plain
                        // call finds no template.
                        for (int i = 0; i < 10; i++)
                        {
                            // Finger index i becomes the template's DedoDigital; the finger index
                            // returned by the Ex call below is not used for it.
                            if (((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetUserTmpStr(watchAddress, lGetEnrollNumber, i, ref sTmpData, ref iTmpLength) == true)
                            {
                                Template theTemplate = new Template();
                                // The loop index is cast straight to TypeDedoDigital, so finger
                                // index 3 maps to the enum value 3.
                                theTemplate.DedoDigital = (TypeDedoDigital)i;
                                theTemplate.Digital = sTmpData;
                                theTemplates.Add(theTemplate);
                            }
                            else
                            {if (((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetUserTmpExStr(watchAddress, lGetEnrollNumber.ToString(),i, out lDedoDigital,out sTmpData, out iTmpLength) == true)
                                {
                                    Template theTemplate = new Template();
                                    theTemplate.DedoDigital = (TypeDedoDigital)i;
                                    theTemplate.Digital = sTmpData;
                                    theTemplates.Add(theTemplate);
                                }
                            }
                        }

                        theCard.Template = theTemplates;

                        cardList.Add(theCard);

                    }
                    // Returned only after GetAllUserInfo reports no more users.
                    return cardList;
                }
                else
                {
                    string sdwEnrollNumber = "0", sName = "", sPassword = "", sTmpData = "";
                    int iPrivilege = 0, iTmpLength = 0;
                    bool bEnabled = false;
                    // Receives the finger index from GetUserTmpExStr but is not read afterward.
                    int idwFingerIndex = 0;
                    // The device is disabled while users are read, and the finally block always
                    // re-enables it. Any exception returns the cards read up to that point instead
                    // of failing.
                    try
                    {
                        ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).EnableDevice(watchAddress, false);
                        ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).ReadAllUserID(watchAddress);
                        // SSR_GetAllUserInfo walks the user list loaded by the ReadAllUserID call
                        // just before it.
                        while (((zkemkeeper.IZKEM)comm.ZkemkeeperObject).SSR_GetAllUserInfo(watchAddress, out sdwEnrollNumber, out sName, out sPassword, out iPrivilege, out bEnabled))
                        {
                            Card theCard = new Card();
                            // The enrollment number is kept as the device's text, unlike the
                            // integer code on the non-TFT path.
                            theCard.Code = sdwEnrollNumber.ToString();
                            theCard.Name = sName;

                            int tempStrGetPassword = 0;
                            try
                            {
                                int.TryParse(sPassword, out tempStrGetPassword);
                                sPassword = tempStrGetPassword.ToString();
                            }
                            catch (Exception)
                            {
                                sPassword = "";
                            }

                            // Same password rule as the non-TFT path: text that is not a number
                            // ends as 0.
                            theCard.PassWord = int.Parse(sPassword.Equals("") ? "0" : sPassword);

                            // Any privilege other than 0 becomes 2, as on the non-TFT path.
                            theCard.MasterCard = (TypeMasterCard)(iPrivilege == 0 ? 0 : 2);

                            TemplateCollection theTemplates = new TemplateCollection();
                            for (int i = 0; i < 10; i++)
                            {
                                // Only the Ex call is used on this path, with no fallback.
                                if (((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetUserTmpExStr(watchAddress, sdwEnrollNumber, i,out idwFingerIndex, out sTmpData, out iTmpLength) == true)
                                {
                                    Template theTemplate = new Template();
                                    theTemplate.DedoDigital = (TypeDedoDigital)i;
                                    theTemplate.Digital = sTmpData;
                                    theTemplates.Add(theTemplate);
                                }
                            }

                            theCard.Template = theTemplates;
                            cardList.Add(theCard);
                            // A DeviceConnectionException raised here is also caught below, so
                            // callers on this path get a partial list instead of a connection
                            // error.
                            VerifyError();
                        }

                        return cardList;
                    }
                    catch (Exception)
                    {
                        // The list may be empty or partial; the caller cannot tell this from a
                        // complete read.
                        return cardList;
                    }
                    finally
                    {
                        ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).EnableDevice(watchAddress, true);
                    }
                }
            

        }

        #endregion

        #region DataBase

        /// <summary>
        /// Reads the SDK's last error code and converts it into an exception. CONNECTION_ERROR (-2)
        /// becomes DeviceConnectionException, 0 and 1 are accepted, and any other code throws a
        /// generic exception. Call it after each SDK call whose failure should stop the operation.
        /// </summary>
        private void VerifyError() {
            int errorCode = 0;
            ((zkemkeeper.IZKEM)comm.ZkemkeeperObject).GetLastError(ref errorCode);
            
            switch (errorCode) {
                case CONNECTION_ERROR:
                    throw new DeviceConnectionException("Connection Error.");
                case 0:
                case 1:
                    break;
                default:
                    throw new Exception("An unexpected error occurred.");

            }
        }

        #endregion

    }
}
