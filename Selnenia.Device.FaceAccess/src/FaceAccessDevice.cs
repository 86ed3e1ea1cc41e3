/*
 * Gives a typed API over a secure transport to a face-access terminal and turns the terminal's
 * unsolicited messages into C# events. Each public call builds a message with a request code and
 * writes its arguments in a fixed binary order. It hands the message to DeviceUtil.communicate
 * along with the matching response code, then reads the reply fields back in the same order. User
 * ids go on the wire as 32 or 64 bits depending on a firmware type that get_version derives and
 * caches, so id-bearing calls first make sure it is known. Incoming notifications reach
 * on_remote_transaction, which start arms and which re-arms itself after every message.
 */
using System;
using System.Linq;

using System.IO;
using Selnenia.Device.Common;
using Selnenia.Device.Connection;
using Selnenia.Device.Util;

namespace Selnenia.Device.FaceAccess
{
	using TransactionType = UInt32;
	using Version = Int64;

	#region Enum
	/// <summary>
	/// Values are cast to uint and written as the device's verification setting, so each number is
	/// the wire code and members must keep their values.
	/// </summary>
	public enum VerifyMode
	{
		Card = 0,
		Face = 1,
		Pin = 2,
		Face_Or_Card = 3,
		Card_Or_Face = 4,
		Face_And_Card = 5,
		Card_And_Face = 6,
		Face_And_Pin = 7,
		Face_Or_Card_Or_Pin = 8,
		Face_And_Card_And_Pin = 9,
	}
	/// <summary>
	/// Members take implicit values 0 to 3 in declaration order, and those numbers go on the wire,
	/// so inserting a member would shift the later codes.
	/// </summary>
	public enum PhotoSetting
	{
		Disable,
		Enable_OnSuccess,
		Enable_OnFailure,
		Enable_Both,
	}
	#endregion



	public class FaceAccessDevice : IDisposable
	{
		#region Constants
		// message types
		private const TransactionType MsgBase = 196608;

		/// <summary>
		/// Each code is the base plus an operation number, combined with one of these flags; a
		/// request and its response share the number and differ only in the flag, which lets
		/// communicate expect the matching reply type.
		/// </summary>
		private const TransactionType ReqFlag = 0x00000000;
		private const TransactionType RespFlag = 0x00004000;
		private const TransactionType NotifFlag = 0x00008000;

		// RoomId
		private const TransactionType RoomIdRequest = MsgBase | ReqFlag;
		private const TransactionType RoomIdResponse = MsgBase | RespFlag;

		// for event
		private const TransactionType EventNotify = MsgBase + 1 | NotifFlag;

		// User
		private const TransactionType UserIdListRequest = MsgBase + 2 | ReqFlag;
		/// <summary>
		/// Addition binds tighter than |, so this is (MsgBase + 2) | RespFlag; the same grouping
		/// holds for every code below.
		/// </summary>
		private const TransactionType UserIdListResponse = MsgBase + 2 | RespFlag;

		private const TransactionType UserVersionRequest = MsgBase + 3 | ReqFlag;
		private const TransactionType UserVersionResponse = MsgBase + 3 | RespFlag;

		private const TransactionType UserInfoRequest = MsgBase + 4 | ReqFlag;
		private const TransactionType UserInfoResponse = MsgBase + 4 | RespFlag;

		private const TransactionType AddUserRequest = MsgBase + 5 | ReqFlag;
		private const TransactionType AddUserResponse = MsgBase + 5 | RespFlag;

		private const TransactionType ModifyUserRequest = MsgBase + 6 | ReqFlag;
		private const TransactionType ModifyUserResponse = MsgBase + 6 | RespFlag;

		private const TransactionType DeleteUserRequest = MsgBase + 7 | ReqFlag;
		private const TransactionType DeleteUserResponse = MsgBase + 7 | RespFlag;

		// Face
		private const TransactionType FaceVersionRequest = MsgBase + 8 | ReqFlag;
		private const TransactionType FaceVersionResponse = MsgBase + 8 | RespFlag;

		private const TransactionType AddFaceRequest = MsgBase + 9 | ReqFlag;
		private const TransactionType AddFaceResponse = MsgBase + 9 | RespFlag;

		private const TransactionType ModifyFaceRequest = MsgBase + 10 | ReqFlag;
		private const TransactionType ModifyFaceResponse = MsgBase + 10 | RespFlag;

		private const TransactionType DeleteFaceRequest = MsgBase + 11 | ReqFlag;
		private const TransactionType DeleteFaceResponse = MsgBase + 11 | RespFlag;

		private const TransactionType FaceDataRequest = MsgBase + 12 | ReqFlag;
		private const TransactionType FaceDataResponse = MsgBase + 12 | RespFlag;

		// unlock door
		private const TransactionType UnlockDoorRequest = MsgBase + 13 | ReqFlag;
		private const TransactionType UnlockDoorResponse = MsgBase + 13 | RespFlag;

		// show verify error
		private const TransactionType ShowVerifyErrorRequest = MsgBase + 14 | ReqFlag;
		private const TransactionType ShowVerifyErrorResponse = MsgBase + 14 | RespFlag;

		// reset state
		private const TransactionType ResetStateRequest = MsgBase + 15 | ReqFlag;
		private const TransactionType ResetStateResponse = MsgBase + 15 | RespFlag;

		// sleep mode
		private const TransactionType SleepRequest = MsgBase + 16 | ReqFlag;
		private const TransactionType SleepResponse = MsgBase + 16 | RespFlag;

		// Verification Log
		private const TransactionType VerificationLogRangeRequest = MsgBase + 17 | ReqFlag;
		private const TransactionType VerificationLogRangeResponse = MsgBase + 17 | RespFlag;

		private const TransactionType VerificationLogRequest = MsgBase + 18 | ReqFlag;
		private const TransactionType VerificationLogResponse = MsgBase + 18 | RespFlag;

		private const TransactionType DeleteVerificationLogRequest = MsgBase + 19 | ReqFlag;
		private const TransactionType DeleteVerificationLogResponse = MsgBase + 19 | RespFlag;

		// Photo Log
		private const TransactionType PhotoLogRequest = MsgBase + 20 | ReqFlag;
		private const TransactionType PhotoLogResponse = MsgBase + 20 | RespFlag;
		
		private const TransactionType DeletePhotoLogRequest = MsgBase + 21 | ReqFlag;
		private const TransactionType DeletePhotoLogResponse = MsgBase + 21 | RespFlag;

		// System Log
		private const TransactionType SystemLogRangeRequest = MsgBase + 22 | ReqFlag;
		private const TransactionType SystemLogRangeResponse = MsgBase + 22 | RespFlag;

		private const TransactionType SystemLogRequest = MsgBase + 23 | ReqFlag;
		private const TransactionType SystemLogResponse = MsgBase + 23 | RespFlag;
		
		private const TransactionType DeleteSystemLogRequest = MsgBase + 24 | ReqFlag;
		private const TransactionType DeleteSystemLogResponse = MsgBase + 24 | RespFlag;

		// Master PIN
		private const TransactionType GetMasterPinRequest = MsgBase + 25 | ReqFlag;
		private const TransactionType GetMasterPinResponse = MsgBase + 25 | RespFlag;

		private const TransactionType SetMasterPinRequest = MsgBase + 26 | ReqFlag;
		private const TransactionType SetMasterPinResponse = MsgBase + 26 | RespFlag;

		// Shutdown
		private const TransactionType SetAllowShutdownRequest = MsgBase + 27 | ReqFlag;
		private const TransactionType SetAllowShutdownResponse = MsgBase + 27 | RespFlag;

		// Sync Period
		private const TransactionType GetSyncPeriodRequest = MsgBase + 28 | ReqFlag;
		private const TransactionType GetSyncPeriodResponse = MsgBase + 28 | RespFlag;

		private const TransactionType SetSyncPeriodRequest = MsgBase + 29 | ReqFlag;
		private const TransactionType SetSyncPeriodResponse = MsgBase + 29 | RespFlag;

		// Voltage
		private const TransactionType GetVoltageRequest = MsgBase + 30 | ReqFlag;
		private const TransactionType GetVoltageResponse = MsgBase + 30 | RespFlag;

		// for event (continued from EventNotify)
		private const TransactionType FaceCaptureNotify = MsgBase + 32 | NotifFlag;
		private const TransactionType CardCaptureNotify = MsgBase + 33 | NotifFlag;
		private const TransactionType PinCaptureNotify = MsgBase + 34 | NotifFlag;
		private const TransactionType VerificationLogNotify = MsgBase + 35 | NotifFlag;
		private const TransactionType SystemLogNotify = MsgBase + 36 | NotifFlag;
		private const TransactionType PinInputCancelledNotify = MsgBase + 37 | NotifFlag;

		// Capture Mode
		private const TransactionType SetFaceCaptureModeRequest = MsgBase + 38 | ReqFlag;
		private const TransactionType SetFaceCaptureModeResponse = MsgBase + 38 | RespFlag;

		private const TransactionType SetCardCaptureModeRequest = MsgBase + 39 | ReqFlag;
		private const TransactionType SetCardCaptureModeResponse = MsgBase + 39 | RespFlag;

		private const TransactionType SetPinInputModeRequest = MsgBase + 40 | ReqFlag;
		private const TransactionType SetPinInputModeResponse = MsgBase + 40 | RespFlag;

		// DeviceInfo
		private const TransactionType GetDeviceInfoRequest = MsgBase + 41 | ReqFlag;
		private const TransactionType GetDeviceInfoResponse = MsgBase + 41 | RespFlag;

		private const TransactionType SetDeviceInfoRequest = MsgBase + 42 | ReqFlag;
		private const TransactionType SetDeviceInfoResponse = MsgBase + 42 | RespFlag;

		/// <summary>
		/// Selector written as the first uint of every GetDeviceInfo and SetDeviceInfo request; one
		/// request/response pair serves all settings and this key picks the slot.
		/// </summary>
		private const uint DeviceInfo_Language = 0;
		private const uint DeviceInfo_SoundVolume = 1;
		private const uint DeviceInfo_VerifyMode = 2;
		private const uint DeviceInfo_PhotoSetting = 3;
		private const uint DeviceInfo_AutoSleep = 4;
		private const uint DeviceInfo_TimeLogWarning = 5;
		private const uint DeviceInfo_SysLogWarning = 6;
		private const uint DeviceInfo_ReverifyTime = 7;
		private const uint DeviceInfo_DoorOpenTime = 8;
		private const uint DeviceInfo_DoorOpenTimeout = 9;
		private const uint DeviceInfo_DoorSensorType = 10;
		private const uint DeviceInfo_WatchTamper = 11;
		private const uint DeviceInfo_WiegandType = 12;

		// Auto Change Time
		private const TransactionType GetAutoChangeTimeRequest = MsgBase + 43 | ReqFlag;
		private const TransactionType GetAutoChangeTimeResponse = MsgBase + 43 | RespFlag;

		private const TransactionType SetAutoChangeTimeRequest = MsgBase + 44 | ReqFlag;
		private const TransactionType SetAutoChangeTimeResponse = MsgBase + 44 | RespFlag;

		// Bell Time
		private const TransactionType GetBellTimeRequest = MsgBase + 45 | ReqFlag;
		private const TransactionType GetBellTimeResponse = MsgBase + 45 | RespFlag;

		private const TransactionType SetBellTimeRequest = MsgBase + 46 | ReqFlag;
		private const TransactionType SetBellTimeResponse = MsgBase + 46 | RespFlag;

		// Camera LED
		private const TransactionType CameraLedOnRequest = MsgBase + 47 | ReqFlag;
		private const TransactionType CameraLedOnResponse = MsgBase + 47 | RespFlag;

		private const TransactionType CameraLedOffRequest = MsgBase + 48 | ReqFlag;
		private const TransactionType CameraLedOffResponse = MsgBase + 48 | RespFlag;

		// User Photo
		private const TransactionType GetUserPhotoRequest = MsgBase + 49 | ReqFlag;
		private const TransactionType GetUserPhotoResponse = MsgBase + 49 | RespFlag;

		private const TransactionType SetUserPhotoRequest = MsgBase + 50 | ReqFlag;
		private const TransactionType SetUserPhotoResponse = MsgBase + 50 | RespFlag;

		// serialization
		private const byte Credential_Face = 0;
		private const byte Credential_Card = 1;
		private const byte Credential_Pin = 2;
		#endregion

		#region Variables
		/// <summary>
		/// Performs each blocking request/response exchange and the shared device operations such
		/// as ping, version and time.
		/// </summary>
		private DeviceUtil util_ = new DeviceUtil();
		/// <summary>
		/// Owned by this object: Dispose disposes it.
		/// </summary>
		private SecureTransport transport_;
		/// <summary>
		/// Remote endpoint text taken at construction and used only as the prefix of log lines.
		/// </summary>
		private string name_;
		/// <summary>
		/// Stays Unknown until get_version runs; afterwards it decides whether user ids are written
		/// and read as Int32 or Int64.
		/// </summary>
		private FirmwareType fw_type_ = FirmwareType.Unknown;
		#endregion

		#region Properties
		public static string device_type
		{
			get
			{
				return "FaceAccess";
			}
		}
		public FirmwareType fw_type
		{
			get
			{
				return fw_type_;
			}
		}
		/// <summary>
		/// Runs get_version once, at the cost of an extra round trip on the first id-bearing call;
		/// get_version never sets Unknown back, so later calls return at once.
		/// </summary>
		private void check_firmware_type()
		{
			if (fw_type_ == FirmwareType.Unknown)
				get_version();
		}
		/// <summary>
		/// Keeps null and empty unchanged so a log still shows whether a secret exists, and
		/// replaces any other value with a fixed mask whatever its length.
		/// </summary>
		private static string mask_secret(string value)
		{
			return string.IsNullOrEmpty(value) ? value : "****";
		}
		#endregion

		#region Constructors
		/// <summary>
		/// Only stores the transport and its endpoint name; nothing is sent until a request is
		/// made, and notifications start only after start.
		/// </summary>
		public FaceAccessDevice(SecureTransport transport)
		{
			name_ = transport.port.RemoteEndPoint;

			transport_ = transport;
		}
		public SecureTransport transport
		{
			get
			{
				return transport_;
			}
		}
		/// <summary>
		/// Arms a single accept; on_remote_transaction re-arms after each message, so one call
		/// keeps notifications flowing until the transport reports a disconnection.
		/// </summary>
		public void start()
		{
			Logger.write(LogLevel.Trace, "{0} : starting transport.", name_);

			transport_.start();
			transport_.begin_accept_transaction(on_remote_transaction);
		}
		#endregion

		#region Common Methods
		/// <summary>
		/// The request carries no payload, and the reply is one string read as UTF-16; the firmware
		/// type is not needed because no user id is involved.
		/// </summary>
		public string get_room_id()
		{
			Logger.write(LogLevel.Trace, "{0} : get_room_id", name_);

			MessageBuilder mb = new MessageBuilder();
			mb.type = RoomIdRequest;

			BinaryReader br = util_.communicate(transport_, mb, RoomIdResponse).reader;

			return SerializeUtil.sm_read_utf16(br);
		}
		#endregion

		#region User Methods
		/// <summary>
		/// The reply holds an Int32 count followed by an id and an Int64 version per user; with two
		/// users the body after the count is 2 × (4 + 8) = 24 bytes on 8-digit firmware and 32
		/// bytes on 15-digit firmware.
		/// </summary>
		public UserVersion[] get_all_user_version()
		{
			Logger.write(LogLevel.Trace, "{0} : get_all_user_version", name_);

			MessageBuilder mb = new MessageBuilder();
			mb.type = UserIdListRequest;

			// Must come before reading the reply, because the width of every id in the loop
			// depends on fw_type_.
			check_firmware_type();

			BinaryReader br = util_.communicate(transport_, mb, UserIdListResponse).reader;

			// A zero count returns an empty array, and a negative count makes the array allocation
			// throw OverflowException.
			UserVersion[] ret = new UserVersion[br.ReadInt32()];
			for (int i = 0; i < ret.Length; i++)
			{
				UserVersion o = new UserVersion();
				if (fw_type_ == FirmwareType.UserId_8Digit)
					o.id = br.ReadInt32();
				else
					o.id = br.ReadInt64();
				o.version = br.ReadInt64();

				ret[i] = o;

				Logger.write(
					LogLevel.Verbose,
					"    [{0}] : {1} {2}",
					i, o.id, o.version);
			}

			return ret;
		}
		/// <summary>
		/// Returns null when the reply's leading byte is zero; otherwise the id is copied from the
		/// argument and only the version is read from the reply.
		/// </summary>
		public UserVersion get_user_version(long id)
		{
			Logger.write(LogLevel.Trace, "{0} : get_user_version({1})", name_, id);

			MessageBuilder mb = new MessageBuilder();
			check_firmware_type();
			mb.type = UserVersionRequest;
			// The Int32 cast is unchecked by default and keeps only the low 32 bits of id; every
			// id-bearing method below uses this same width switch.
			if (fw_type_ == FirmwareType.UserId_8Digit)
				mb.writer.Write((Int32)id);
			else
				mb.writer.Write((Int64)id);

			BinaryReader br = util_.communicate(transport_, mb, UserVersionResponse).reader;

			if (0 == br.ReadByte())
				return null;

			UserVersion ret = new UserVersion();
			ret.id = id;
			ret.version = br.ReadInt64();

			Logger.write(
				LogLevel.Verbose,
				"    version : {0}",
				ret.version);
			return ret;
		}
		/// <summary>
		/// Reads the name as UTF-16, then four optional fields each preceded by a flag byte; the
		/// order must mirror write_user_info exactly, or every later field is misread.
		/// </summary>
		private static void read_user_info(BinaryReader reader, UserInfo res)
		{
			res.name = SerializeUtil.sm_read_utf16(reader);
			if (reader.ReadByte() != 0)
				res.valid_from = SerializeUtil.sm_read_time32(reader);
			else
				res.valid_from = null;
			if (reader.ReadByte() != 0)
				res.valid_until = SerializeUtil.sm_read_time32(reader);
			else
				res.valid_until = null;
			if (reader.ReadByte() != 0)
				res.card_id = reader.ReadInt64();
			else
				res.card_id = null;
			if (reader.ReadByte() != 0)
				res.pin = SerializeUtil.sm_read_utf8(reader);
			else
				res.pin = null;
		}
		/// <summary>
		/// Each optional field is written as byte 1 plus its value, or a lone byte 0; for a user
		/// with only card_id 42 this gives the name, 0, 0, 1 followed by 42 as Int64, and 0.
		/// </summary>
		private static void write_user_info(BinaryWriter writer, UserInfo o)
		{
			SerializeUtil.sm_write_utf16(writer, o.name);
			if (o.valid_from != null)
			{
				writer.Write((byte)1);
				SerializeUtil.sm_write_time32(writer, o.valid_from.Value);
			}
			else
				writer.Write((byte)0);
			if (o.valid_until != null)
			{
				writer.Write((byte)1);
				SerializeUtil.sm_write_time32(writer, o.valid_until.Value);
			}
			else
				writer.Write((byte)0);
			if (o.card_id != null)
			{
				writer.Write((byte)1);
				writer.Write(o.card_id.Value);
			}
			else
				writer.Write((byte)0);
			// The PIN uses IsNullOrEmpty rather than a null check, so an empty PIN is sent as
			// absent, and unlike the name it is encoded as UTF-8.
			if (string.IsNullOrEmpty(o.pin))
			{
				writer.Write((byte)0);
			}
			else
			{
				writer.Write((byte)1);
				SerializeUtil.sm_write_utf8(writer, o.pin);
			}
		}
		/// <summary>
		/// The reply holds a presence byte, the Int64 version, then the user-info block; a zero
		/// presence byte returns null without reading further.
		/// </summary>
		public UserInfo get_user(long id)
		{
			Logger.write(LogLevel.Trace, "{0} : get_user({1})", name_, id);

			MessageBuilder mb = new MessageBuilder();
			check_firmware_type();
			mb.type = UserInfoRequest;
			if (fw_type_ == FirmwareType.UserId_8Digit)
				mb.writer.Write((Int32)id);
			else
				mb.writer.Write((Int64)id);

			BinaryReader br = util_.communicate(transport_, mb, UserInfoResponse).reader;

			if (br.ReadByte() == 0)
				return null;

			UserInfo ret = new UserInfo();
			ret.id = id;
			ret.version = br.ReadInt64();
			read_user_info(br, ret);

			Logger.write(LogLevel.Verbose, "    name        : {0}", ret.name);
			Logger.write(LogLevel.Verbose, "    card        : {0}", ret.card_id);
			Logger.write(LogLevel.Verbose, "    pin         : {0}", mask_secret(ret.pin));
			Logger.write(LogLevel.Verbose, "    valid_from  : {0}", ret.valid_from);
			Logger.write(LogLevel.Verbose, "    valid_until : {0}", ret.valid_until);
			Logger.write(LogLevel.Verbose, "    version     : {0}", ret.version);
			return ret;
		}
		/// <summary>
		/// user.version is not sent: the request holds only the id and the info block, and the
		/// device returns the version it assigned.
		/// </summary>
		public Version add_user(UserInfo user)
		{
			Logger.write(LogLevel.Trace, "{0} : add_user({1})", name_, user.id);
			Logger.write(LogLevel.Verbose, "    name        : {0}", user.name);
			Logger.write(LogLevel.Verbose, "    card        : {0}", user.card_id);
			Logger.write(LogLevel.Verbose, "    pin         : {0}", mask_secret(user.pin));
			Logger.write(LogLevel.Verbose, "    valid_from  : {0}", user.valid_from);
			Logger.write(LogLevel.Verbose, "    valid_until : {0}", user.valid_until);

			MessageBuilder mb = new MessageBuilder();
			check_firmware_type();
			mb.type = AddUserRequest;
			if (fw_type_ == FirmwareType.UserId_8Digit)
				mb.writer.Write((Int32)user.id);
			else
				mb.writer.Write((Int64)user.id);
			write_user_info(mb.writer, user);

			BinaryReader br = util_.communicate(transport_, mb, AddUserResponse).reader;

			Version ret = br.ReadInt64();
			Logger.write(LogLevel.Verbose, "    version     : {0}", ret);
			return ret;
		}
		/// <summary>
		/// The current version goes between the id and the info block; the reply's Int64 is
		/// returned as the version after the change.
		/// </summary>
		public Version modify_user(UserInfo user)
		{
			Logger.write(LogLevel.Trace, "{0} : modify_user({1})", name_, user.id);
			Logger.write(LogLevel.Verbose, "    name        : {0}", user.name);
			Logger.write(LogLevel.Verbose, "    card        : {0}", user.card_id);
			Logger.write(LogLevel.Verbose, "    pin         : {0}", mask_secret(user.pin));
			Logger.write(LogLevel.Verbose, "    valid_from  : {0}", user.valid_from);
			Logger.write(LogLevel.Verbose, "    valid_until : {0}", user.valid_until);
			Logger.write(LogLevel.Verbose, "    version     : {0}", user.version);

			MessageBuilder mb = new MessageBuilder();
			check_firmware_type();
			mb.type = ModifyUserRequest;
			if (fw_type_ == FirmwareType.UserId_8Digit)
				mb.writer.Write((Int32)user.id);
			else
				mb.writer.Write((Int64)user.id);
			mb.writer.Write(user.version);
			write_user_info(mb.writer, user);

			BinaryReader br = util_.communicate(transport_, mb, ModifyUserResponse).reader;

			Version ret = br.ReadInt64();
			Logger.write(LogLevel.Verbose, "    new_version : {0}", ret);
			return ret;
		}
		/// <summary>
		/// The request holds the id and version, and nothing is read from the reply beyond what
		/// communicate itself checks.
		/// </summary>
		public void delete_user(UserVersion user)
		{
			Logger.write(LogLevel.Trace, "{0} : delete_user({1})", name_, user.id);

			MessageBuilder mb = new MessageBuilder();
			check_firmware_type();
			mb.type = DeleteUserRequest;
			if (fw_type_ == FirmwareType.UserId_8Digit)
				mb.writer.Write((Int32)user.id);
			else
				mb.writer.Write((Int64)user.id);
			mb.writer.Write(user.version);

			util_.communicate(transport_, mb, DeleteUserResponse);
		}
		#endregion

		#region Face Methods
		/// <summary>
		/// Same layout as get_user_version: a presence byte, then the Int64 version, with null
		/// returned when the byte is zero.
		/// </summary>
		public FaceVersion get_face_version(long id)
		{
			Logger.write(LogLevel.Trace, "{0} : get_face_version({1})", name_, id);

			MessageBuilder mb = new MessageBuilder();
			check_firmware_type();
			mb.type = FaceVersionRequest;
			if (fw_type_ == FirmwareType.UserId_8Digit)
				mb.writer.Write((Int32)id);
			else
				mb.writer.Write((Int64)id);

			BinaryReader br = util_.communicate(transport_, mb, FaceVersionResponse).reader;

			if (br.ReadByte() == 0)
				return null;

			FaceVersion ret = new FaceVersion();
			ret.id = id;
			ret.version = br.ReadInt64();

			Logger.write(LogLevel.Verbose, "    version     : {0}", ret.version);
			return ret;
		}
		/// <summary>
		/// The reply holds a presence byte, the Int64 version, then a length-prefixed template read
		/// by sm_read_binary.
		/// </summary>
		public FaceData get_face(long id)
		{
			Logger.write(LogLevel.Trace, "{0} : get_face({1})", name_, id);

			MessageBuilder mb = new MessageBuilder();
			check_firmware_type();
			mb.type = FaceDataRequest;
			if (fw_type_ == FirmwareType.UserId_8Digit)
				mb.writer.Write((Int32)id);
			else
				mb.writer.Write((Int64)id);

			BinaryReader br = util_.communicate(transport_, mb, FaceDataResponse).reader;

			if (br.ReadByte() == 0)
				return null;

			FaceData ret = new FaceData();
			ret.id = id;
			ret.version = br.ReadInt64();
			ret.data = SerializeUtil.sm_read_binary(br);

			Logger.write(LogLevel.Verbose, "    version     : {0}", ret.version);
			Logger.write(LogLevel.Verbose, "    data_len    : {0}", ret.data.Length);
			return ret;
		}
		/// <summary>
		/// Only the id and the length-prefixed template are sent; the Int64 in the reply is the
		/// version the device assigned.
		/// </summary>
		public Version add_face(FaceData face)
		{
			Logger.write(LogLevel.Trace, "{0} : add_face({1})", name_, face.id);

			MessageBuilder mb = new MessageBuilder();
			check_firmware_type();
			mb.type = AddFaceRequest;
			if (fw_type_ == FirmwareType.UserId_8Digit)
				mb.writer.Write((Int32)face.id);
			else
				mb.writer.Write((Int64)face.id);
			SerializeUtil.sm_write_binary(mb.writer, face.data);

			BinaryReader br = util_.communicate(transport_, mb, AddFaceResponse).reader;

			Version ret = br.ReadInt64();
			Logger.write(LogLevel.Verbose, "    version     : {0}", ret);
			return ret;
		}
		/// <summary>
		/// The version goes between the id and the data, so its position matches the modify_user
		/// layout.
		/// </summary>
		public Version modify_face(FaceData face)
		{
			Logger.write(LogLevel.Trace, "{0} : modify_face({1})", name_, face.id);
			Logger.write(LogLevel.Verbose, "    version     : {0}", face.version);

			MessageBuilder mb = new MessageBuilder();
			check_firmware_type();
			mb.type = ModifyFaceRequest;
			if (fw_type_ == FirmwareType.UserId_8Digit)
				mb.writer.Write((Int32)face.id);
			else
				mb.writer.Write((Int64)face.id);
			mb.writer.Write(face.version);
			SerializeUtil.sm_write_binary(mb.writer, face.data);

			BinaryReader br = util_.communicate(transport_, mb, ModifyFaceResponse).reader;

			Version ret = br.ReadInt64();
			Logger.write(LogLevel.Verbose, "    version     : {0}", ret);
			return ret;
		}
		/// <summary>
		/// Takes FaceVersion because the request needs the id and version but no template data.
		/// </summary>
		public void delete_face(FaceVersion face)
		{
			Logger.write(LogLevel.Trace, "{0} : delete_face({1})", name_, face.id);
			Logger.write(LogLevel.Verbose, "    version     : {0}", face.version);

			MessageBuilder mb = new MessageBuilder();
			check_firmware_type();
			mb.type = DeleteFaceRequest;
			if (fw_type_ == FirmwareType.UserId_8Digit)
				mb.writer.Write((Int32)face.id);
			else
				mb.writer.Write((Int64)face.id);
			mb.writer.Write(face.version);

			util_.communicate(transport_, mb, DeleteFaceResponse);
		}
		#endregion

		#region Control Methods
		/// <summary>
		/// A null timeout sends only flag byte 0; otherwise flag 1 is followed by the Int32, so
		/// unlock_door(5) sends 01 05 00 00 00, because BinaryWriter writes little-endian.
		/// </summary>
		public void unlock_door(int? timeout)
		{
			Logger.write(LogLevel.Trace, "{0} : unlock_door({1})", name_, timeout);

			MessageBuilder mb = new MessageBuilder();
			mb.type = UnlockDoorRequest;
			if (timeout != null)
			{
				mb.writer.Write((byte)1);
				mb.writer.Write(timeout.Value);
			}
			else
				mb.writer.Write((byte)0);

			util_.communicate(transport_, mb, UnlockDoorResponse);
		}
		/// <summary>
		/// Uses the same optional-Int32 payload shape as unlock_door.
		/// </summary>
		public void show_verify_error(int? timeout)
		{
			Logger.write(LogLevel.Trace, "{0} : show_verify_error({1})", name_, timeout);

			MessageBuilder mb = new MessageBuilder();
			mb.type = ShowVerifyErrorRequest;
			if (timeout != null)
			{
				mb.writer.Write((byte)1);
				mb.writer.Write(timeout.Value);
			}
			else
				mb.writer.Write((byte)0);

			util_.communicate(transport_, mb, ShowVerifyErrorResponse);
		}
		/// <summary>
		/// No payload is sent and nothing is read back.
		/// </summary>
		public void reset_state()
		{
			Logger.write(LogLevel.Trace, "{0} : reset_state", name_);

			MessageBuilder mb = new MessageBuilder();
			mb.type = ResetStateRequest;

			util_.communicate(transport_, mb, ResetStateResponse);
		}
		/// <summary>
		/// The mode is sent as one byte; the card and PIN setters below use the same CaptureMode
		/// values under their own request codes.
		/// </summary>
		public void set_face_capture_mode(CaptureMode mode)
		{
			Logger.write(LogLevel.Trace, "{0} : set_face_capture_mode({1})", name_, mode);

			MessageBuilder mb = new MessageBuilder();
			mb.type = SetFaceCaptureModeRequest;
			mb.writer.Write((byte)mode);

			util_.communicate(transport_, mb, SetFaceCaptureModeResponse);
		}
		public void set_card_capture_mode(CaptureMode mode)
		{
			Logger.write(LogLevel.Trace, "{0} : set_card_capture_mode({1})", name_, mode);

			MessageBuilder mb = new MessageBuilder();
			mb.type = SetCardCaptureModeRequest;
			mb.writer.Write((byte)mode);

			util_.communicate(transport_, mb, SetCardCaptureModeResponse);
		}
		public void set_pin_input_mode(CaptureMode mode)
		{
			Logger.write(LogLevel.Trace, "{0} : set_pin_input_mode({1})", name_, mode);

			MessageBuilder mb = new MessageBuilder();
			mb.type = SetPinInputModeRequest;
			mb.writer.Write((byte)mode);

			util_.communicate(transport_, mb, SetPinInputModeResponse);
		}
		/// <summary>
		/// No payload is sent and nothing is read back.
		/// </summary>
		public void sleep()
		{
			Logger.write(LogLevel.Trace, "{0} : sleep", name_);

			MessageBuilder mb = new MessageBuilder();
			mb.type = SleepRequest;

			util_.communicate(transport_, mb, SleepResponse);
		}
		#endregion

		#region Log
		/// <summary>
		/// Reads two Int64 values in the order start then end; they are the bounds that
		/// get_verification_logs and delete_verification_logs take.
		/// </summary>
		public void get_verification_log_range(out long start, out long end)
		{
			Logger.write(LogLevel.Trace, "{0} : get_verif_log_range", name_);

			MessageBuilder mb = new MessageBuilder();
			mb.type = VerificationLogRangeRequest;

			BinaryReader br = util_.communicate(transport_, mb, VerificationLogRangeResponse).reader;

			start = br.ReadInt64();
			end = br.ReadInt64();

			Logger.write(LogLevel.Verbose, "    start       : {0}", start);
			Logger.write(LogLevel.Verbose, "    end         : {0}", end);
		}
		/// <summary>
		/// Calls check_firmware_type because each record can hold a user id whose width depends on
		/// the firmware. Each record is read as id, time, user flag and optional id, an Int32
		/// status and a photo flag byte, and reading stops after the count sent at the front of the
		/// reply.
		/// </summary>
		public VerificationLog[] get_verification_logs(long start, long end)
		{
			Logger.write(LogLevel.Trace, "{0} : get_verif_logs({1}, {2})", name_, start, end);

			MessageBuilder mb = new MessageBuilder();
			check_firmware_type();
			mb.type = VerificationLogRequest;
			mb.writer.Write(start);
			mb.writer.Write(end);

			BinaryReader br = util_.communicate(transport_, mb, VerificationLogResponse).reader;

			int count = br.ReadInt32();
			VerificationLog[] ret = new VerificationLog[count];
			for (int i = 0; i < count; i++)
			{
				VerificationLog o = new VerificationLog();
				o.id = br.ReadInt64();
				o.time = SerializeUtil.sm_read_time32(br);
				// A zero flag means the record names no user, and no id bytes follow for it.
				if (br.ReadByte() != 0)
				{
					if (fw_type_ == FirmwareType.UserId_8Digit)
						o.user = br.ReadInt32();
					else
						o.user = br.ReadInt64();
				}
				else
				{
					o.user = null;
				}
				// The cast does not validate, so a status code outside the enum passes through as
				// an unnamed value.
				o.status = (VerificationStatus)br.ReadInt32();
				o.has_photo = (br.ReadByte() != 0);
				ret[i] = o;

				Logger.write(
					LogLevel.Verbose,
					"    [{0}] : {1}, {2}, {3}, {4}, {5}",
					i, o.id, o.time, o.user, o.status, o.has_photo);
			}

			return ret;
		}
		/// <summary>
		/// Sends the two bounds in the same order as get_verification_logs, and nothing is read
		/// back.
		/// </summary>
		public void delete_verification_logs(long start, long end)
		{
			Logger.write(LogLevel.Trace, "{0} : delete_verif_logs({1}, {2})", name_, start, end);

			MessageBuilder mb = new MessageBuilder();
			mb.type = DeleteVerificationLogRequest;
			mb.writer.Write(start);
			mb.writer.Write(end);

			util_.communicate(transport_, mb, DeleteVerificationLogResponse);
		}
		/// <summary>
		/// The reply is just a length-prefixed byte block, with no presence byte in front of it,
		/// unlike get_user_photo.
		/// </summary>
		public byte[] get_photo_log(long id)
		{
			Logger.write(LogLevel.Trace, "{0} : get_photo_log({1})", name_, id);

			MessageBuilder mb = new MessageBuilder();
			mb.type = PhotoLogRequest;
			mb.writer.Write(id);

			BinaryReader br = util_.communicate(transport_, mb, PhotoLogResponse).reader;

			byte[] ret = SerializeUtil.sm_read_binary(br);
			Logger.write(LogLevel.Verbose, "    data_len    : {0}", ret.Length);
			return ret;
		}
		public void delete_photo_log(long id)
		{
			Logger.write(LogLevel.Trace, "{0} : delete_photo_log({1})", name_, id);

			MessageBuilder mb = new MessageBuilder();
			mb.type = DeletePhotoLogRequest;
			mb.writer.Write(id);

			util_.communicate(transport_, mb, DeletePhotoLogResponse);
		}
		/// <summary>
		/// Same layout as get_verification_log_range: two Int64 values, start first.
		/// </summary>
		public void get_system_log_range(out long start, out long end)
		{
			Logger.write(LogLevel.Trace, "{0} : get_sys_log_range", name_);

			MessageBuilder mb = new MessageBuilder();
			mb.type = SystemLogRangeRequest;

			BinaryReader br = util_.communicate(transport_, mb, SystemLogRangeResponse).reader;

			start = br.ReadInt64();
			end = br.ReadInt64();

			Logger.write(LogLevel.Verbose, "    start       : {0}", start);
			Logger.write(LogLevel.Verbose, "    end         : {0}", end);
		}
		/// <summary>
		/// No firmware check is needed because system log records hold no user id; each is an id, a
		/// time, an Int32 type and an Int64 parameter.
		/// </summary>
		public SystemLog[] get_system_logs(long start, long end)
		{
			Logger.write(LogLevel.Trace, "{0} : get_sys_logs({1}, {2})", name_, start, end);

			MessageBuilder mb = new MessageBuilder();
			mb.type = SystemLogRequest;
			mb.writer.Write(start);
			mb.writer.Write(end);

			BinaryReader br = util_.communicate(transport_, mb, SystemLogResponse).reader;

			int count = br.ReadInt32();
			SystemLog[] ret = new SystemLog[count];
			for (int i = 0; i < count; i++)
			{
				SystemLog o = new SystemLog();
				o.id = br.ReadInt64();
				o.time = SerializeUtil.sm_read_time32(br);
				o.type = (SystemLogType)br.ReadInt32();
				o.param1 = br.ReadInt64();

				ret[i] = o;

				Logger.write(
					LogLevel.Verbose,
					"    [{0}] : {1}, {2}, {3}, {4}",
					i, o.id, o.time, o.type, o.param1);
			}

			return ret;
		}
		/// <summary>
		/// Sends the start and end bounds, and nothing is read back.
		/// </summary>
		public void delete_system_logs(long start, long end)
		{
			Logger.write(LogLevel.Trace, "{0} : delete_sys_logs({1}, {2})", name_, start, end);

			MessageBuilder mb = new MessageBuilder();
			mb.type = DeleteSystemLogRequest;
			mb.writer.Write(start);
			mb.writer.Write(end);

			util_.communicate(transport_, mb, DeleteSystemLogResponse);
		}
		#endregion

		#region Common Device Information
		/// <summary>
		/// An empty PIN from the device is returned as null, matching set_master_pin, which sends
		/// null as an empty string, so null round-trips.
		/// </summary>
		public string get_master_pin()
		{
			Logger.write(LogLevel.Trace, "{0} : get_master_pin", name_);

			MessageBuilder mb = new MessageBuilder();
			mb.type = GetMasterPinRequest;

			BinaryReader br = util_.communicate(transport_, mb, GetMasterPinResponse).reader;
			
			string ret = SerializeUtil.sm_read_utf16(br);
			Logger.write(LogLevel.Verbose, "    PIN         : {0}", mask_secret(ret));
			if (ret.Length == 0)
				return null;
			else
				return ret;
		}
		/// <summary>
		/// The PIN is UTF-16 here, while user PINs in write_user_info are UTF-8.
		/// </summary>
		public void set_master_pin(string pin)
		{
			Logger.write(LogLevel.Trace, "{0} : set_master_pin({1})", name_, mask_secret(pin));

			if (pin == null)
				pin = "";

			MessageBuilder mb = new MessageBuilder();
			mb.type = SetMasterPinRequest;
			SerializeUtil.sm_write_utf16(mb.writer, pin);

			util_.communicate(transport_, mb, SetMasterPinResponse);
		}
		#endregion
		#region DeviceInfo Methods
		/// <summary>
		/// Every getter below sends GetDeviceInfoRequest with its selector and reads one 4-byte
		/// value; whether it is read as Int32 or UInt32 changes only how the same four bytes are
		/// typed.
		/// </summary>
		public Language get_language()
		{
			Logger.write(LogLevel.Trace, "{0} : get_language", name_);

			MessageBuilder mb = new MessageBuilder();
			mb.type = GetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_Language);

			BinaryReader br = util_.communicate(transport_, mb, GetDeviceInfoResponse).reader;

			return (Language)br.ReadUInt32();
		}
		/// <summary>
		/// Reads the slot keyed by DeviceInfo_SoundVolume as a signed Int32.
		/// </summary>
		public int get_sound_volume()
		{
			Logger.write(LogLevel.Trace, "{0} : get_sound_volume", name_);

			MessageBuilder mb = new MessageBuilder();
			mb.type = GetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_SoundVolume);

			BinaryReader br = util_.communicate(transport_, mb, GetDeviceInfoResponse).reader;

			return br.ReadInt32();
		}
		public VerifyMode get_verify_mode()
		{
			Logger.write(LogLevel.Trace, "{0} : get_verify_mode", name_);

			MessageBuilder mb = new MessageBuilder();
			mb.type = GetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_VerifyMode);

			BinaryReader br = util_.communicate(transport_, mb, GetDeviceInfoResponse).reader;

			return (VerifyMode)br.ReadInt32();
		}
		public PhotoSetting get_photo_setting()
		{
			Logger.write(LogLevel.Trace, "{0} : get_photo_setting", name_);

			MessageBuilder mb = new MessageBuilder();
			mb.type = GetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_PhotoSetting);

			BinaryReader br = util_.communicate(transport_, mb, GetDeviceInfoResponse).reader;

			return (PhotoSetting)br.ReadUInt32();
		}
		/// <summary>
		/// Reads the slot keyed by DeviceInfo_AutoSleep.
		/// </summary>
		public int get_auto_sleep()
		{
			Logger.write(LogLevel.Trace, "{0} : get_auto_sleep", name_);

			MessageBuilder mb = new MessageBuilder();
			mb.type = GetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_AutoSleep);

			BinaryReader br = util_.communicate(transport_, mb, GetDeviceInfoResponse).reader;

			return br.ReadInt32();
		}
		/// <summary>
		/// Reads the slot keyed by DeviceInfo_TimeLogWarning.
		/// </summary>
		public int get_verification_log_warning()
		{
			Logger.write(LogLevel.Trace, "{0} : get_verif_log_warning", name_);

			MessageBuilder mb = new MessageBuilder();
			mb.type = GetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_TimeLogWarning);

			BinaryReader br = util_.communicate(transport_, mb, GetDeviceInfoResponse).reader;

			return br.ReadInt32();
		}
		public int get_system_log_warning()
		{
			Logger.write(LogLevel.Trace, "{0} : get_sys_log_warning", name_);

			MessageBuilder mb = new MessageBuilder();
			mb.type = GetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_SysLogWarning);

			BinaryReader br = util_.communicate(transport_, mb, GetDeviceInfoResponse).reader;

			return br.ReadInt32();
		}
		/// <summary>
		/// Reads the slot keyed by DeviceInfo_ReverifyTime.
		/// </summary>
		public int get_reverify_time()
		{
			Logger.write(LogLevel.Trace, "{0} : get_reverify_time", name_);

			MessageBuilder mb = new MessageBuilder();
			mb.type = GetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_ReverifyTime);

			BinaryReader br = util_.communicate(transport_, mb, GetDeviceInfoResponse).reader;

			return br.ReadInt32();
		}
		/// <summary>
		/// DoorOpenTime and DoorOpenTimeout are separate selectors, 8 and 9, with separate getters.
		/// </summary>
		public int get_door_open_time()
		{
			Logger.write(LogLevel.Trace, "{0} : get_door_open_time", name_);

			MessageBuilder mb = new MessageBuilder();
			mb.type = GetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_DoorOpenTime);

			BinaryReader br = util_.communicate(transport_, mb, GetDeviceInfoResponse).reader;

			return br.ReadInt32();
		}
		public int get_door_open_timeout()
		{
			Logger.write(LogLevel.Trace, "{0} : get_door_open_timeout", name_);

			MessageBuilder mb = new MessageBuilder();
			mb.type = GetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_DoorOpenTimeout);

			BinaryReader br = util_.communicate(transport_, mb, GetDeviceInfoResponse).reader;

			return br.ReadInt32();
		}
		public DoorSensorType get_door_sensor_type()
		{
			Logger.write(LogLevel.Trace, "{0} : get_door_sensor_type", name_);

			MessageBuilder mb = new MessageBuilder();
			mb.type = GetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_DoorSensorType);
			
			BinaryReader br = util_.communicate(transport_, mb, GetDeviceInfoResponse).reader;
			
			DoorSensorType ret = (DoorSensorType)br.ReadUInt32();
			Logger.write(LogLevel.Verbose, "    type        : {0}", ret);
			return ret;
		}
		public WiegandType get_wiegand_type()
		{
			Logger.write(LogLevel.Trace, "{0} : get_wiegand_type", name_);

			MessageBuilder mb = new MessageBuilder();
			mb.type = GetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_WiegandType);
			
			BinaryReader br = util_.communicate(transport_, mb, GetDeviceInfoResponse).reader;
			
			WiegandType ret = (WiegandType)br.ReadUInt32();
			Logger.write(LogLevel.Verbose, "    type        : {0}", ret);
			return ret;
		}
		/// <summary>
		/// Any nonzero value counts as enabled.
		/// </summary>
		public bool get_watch_tamper()
		{
			Logger.write(LogLevel.Trace, "{0} : get_watch_tamper", name_);

			MessageBuilder mb = new MessageBuilder();
			mb.type = GetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_WatchTamper);
			
			BinaryReader br = util_.communicate(transport_, mb, GetDeviceInfoResponse).reader;
			
			bool ret = (0 != br.ReadUInt32());
			Logger.write(LogLevel.Verbose, "    setting     : {0}", ret);
			return ret;
		}
		#endregion

		#region Device Setting Methods
		/// <summary>
		/// Every setter below writes the selector followed by one 4-byte value and reads nothing
		/// from the reply.
		/// </summary>
		public void set_language(Language value)
		{
			Logger.write(LogLevel.Trace, "{0} : set_language({1})", name_, value);

			MessageBuilder mb = new MessageBuilder();
			mb.type = SetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_Language);
			mb.writer.Write((uint)value);

			util_.communicate(transport_, mb, SetDeviceInfoResponse);
		}
		/// <summary>
		/// The value goes out as a signed Int32 with no range check here.
		/// </summary>
		public void set_sound_volume(int value)
		{
			Logger.write(LogLevel.Trace, "{0} : set_sound_volume({1})", name_, value);

			MessageBuilder mb = new MessageBuilder();
			mb.type = SetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_SoundVolume);
			mb.writer.Write(value);

			util_.communicate(transport_, mb, SetDeviceInfoResponse);
		}
		/// <summary>
		/// Enum setters cast to uint, so the value is four bytes, the same width the getter reads.
		/// </summary>
		public void set_verify_mode(VerifyMode value)
		{
			Logger.write(LogLevel.Trace, "{0} : set_verify_mode({1})", name_, value);

			MessageBuilder mb = new MessageBuilder();
			mb.type = SetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_VerifyMode);
			mb.writer.Write((uint)value);
			
			util_.communicate(transport_, mb, SetDeviceInfoResponse);
		}
		public void set_photo_setting(PhotoSetting value)
		{
			Logger.write(LogLevel.Trace, "{0} : set_photo_setting({1})", name_, value);

			MessageBuilder mb = new MessageBuilder();
			mb.type = SetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_PhotoSetting);
			mb.writer.Write((uint)value);

			util_.communicate(transport_, mb, SetDeviceInfoResponse);
		}
		public void set_auto_sleep(int value)
		{
			Logger.write(LogLevel.Trace, "{0} : set_auto_sleep({1})", name_, value);

			MessageBuilder mb = new MessageBuilder();
			mb.type = SetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_AutoSleep);
			mb.writer.Write(value);

			util_.communicate(transport_, mb, SetDeviceInfoResponse);
		}
		public void set_verification_log_warning(int value)
		{
			Logger.write(LogLevel.Trace, "{0} : set_verif_log_warning({1})", name_, value);

			MessageBuilder mb = new MessageBuilder();
			mb.type = SetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_TimeLogWarning);
			mb.writer.Write(value);

			util_.communicate(transport_, mb, SetDeviceInfoResponse);
		}
		public void set_system_log_warning(int value)
		{
			Logger.write(LogLevel.Trace, "{0} : set_sys_log_warning({1})", name_, value);

			MessageBuilder mb = new MessageBuilder();
			mb.type = SetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_SysLogWarning);
			mb.writer.Write(value);
			
			util_.communicate(transport_, mb, SetDeviceInfoResponse);
		}
		public void set_reverify_time(int value)
		{
			Logger.write(LogLevel.Trace, "{0} : set_reverify_time({1})", name_, value);

			MessageBuilder mb = new MessageBuilder();
			mb.type = SetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_ReverifyTime);
			mb.writer.Write(value);

			util_.communicate(transport_, mb, SetDeviceInfoResponse);
		}
		public void set_door_open_time(int value)
		{
			Logger.write(LogLevel.Trace, "{0} : set_door_open_time({1})", name_, value);

			MessageBuilder mb = new MessageBuilder();
			mb.type = SetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_DoorOpenTime);
			mb.writer.Write(value);

			util_.communicate(transport_, mb, SetDeviceInfoResponse);
		}
		public void set_door_open_timeout(int value)
		{
			Logger.write(LogLevel.Trace, "{0} : set_door_open_timeout({1})", name_, value);

			MessageBuilder mb = new MessageBuilder();
			mb.type = SetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_DoorOpenTimeout);
			mb.writer.Write(value);

			util_.communicate(transport_, mb, SetDeviceInfoResponse);
		}
		public void set_door_sensor_type(DoorSensorType value)
		{
			Logger.write(LogLevel.Trace, "{0} : set_door_sensor_type({1})", name_, value);

			MessageBuilder mb = new MessageBuilder();
			mb.type = SetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_DoorSensorType);
			mb.writer.Write((uint)value);
			
			util_.communicate(transport_, mb, SetDeviceInfoResponse);
		}
		public void set_wiegand_type(WiegandType value)
		{
			Logger.write(LogLevel.Trace, "{0} : set_wiegand_type({1})", name_, value);

			MessageBuilder mb = new MessageBuilder();
			mb.type = SetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_WiegandType);
			mb.writer.Write((uint)value);

			util_.communicate(transport_, mb, SetDeviceInfoResponse);
		}
		/// <summary>
		/// Writes the flag as a 4-byte int 1 or 0, so it fills the same width that get_watch_tamper
		/// reads as UInt32.
		/// </summary>
		public void set_watch_tamper(bool value)
		{
			Logger.write(LogLevel.Trace, "{0} : set_watch_tamper({1})", name_, value);

			MessageBuilder mb = new MessageBuilder();
			mb.type = SetDeviceInfoRequest;
			mb.writer.Write(DeviceInfo_WatchTamper);
			mb.writer.Write(value ? 1 : 0);
			
			util_.communicate(transport_, mb, SetDeviceInfoResponse);
		}
		#endregion

		#region Auto Change Time
		/// <summary>
		/// Each section takes 6 bytes: an enabled byte, the start and end as UInt16, and a status
		/// byte.
		/// </summary>
		private static void read_time_section(BinaryReader reader, AttendanceTimeSection o)
		{
			o.enabled = (reader.ReadByte() != 0);
			o.start_time_in_minutes = reader.ReadUInt16();
			o.end_time_in_minutes = reader.ReadUInt16();
			o.status = (AttendanceStatus)reader.ReadByte();
		}
		/// <summary>
		/// Writes the same 6-byte layout; the casts truncate minutes above 65535 and status codes
		/// above 255.
		/// </summary>
		private static void write_time_section(BinaryWriter writer, AttendanceTimeSection o)
		{
			writer.Write(o.enabled ? (byte)1 : (byte)0);
			writer.Write((UInt16)o.start_time_in_minutes);
			writer.Write((UInt16)o.end_time_in_minutes);
			writer.Write((byte)o.status);
		}
		/// <summary>
		/// No count goes on the wire in either direction, so this number alone tells both sides
		/// where the block of sections ends.
		/// </summary>
		public static int NumAttendanceTimeSections
		{
			get
			{
				return 10;
			}
		}
		/// <summary>
		/// Reads exactly NumAttendanceTimeSections sections from a reply that has no count field.
		/// </summary>
		public AttendanceTimeSection[] get_attendance_time_section()
		{
			Logger.write(LogLevel.Trace, "{0} : get_attend_time_section", name_);

			MessageBuilder mb = new MessageBuilder();
			mb.type = GetAutoChangeTimeRequest;

			BinaryReader br = util_.communicate(transport_, mb, GetAutoChangeTimeResponse).reader;

			AttendanceTimeSection[] res = new AttendanceTimeSection[NumAttendanceTimeSections];
			for (int i = 0; i < res.Length; i++)
			{
				AttendanceTimeSection o = new AttendanceTimeSection();
				read_time_section(br, o);
				res[i] = o;

				Logger.write(
					LogLevel.Verbose,
					"    [{0}] : {1}, {2}, {3}, {4}",
					i, o.enabled, o.start_time_in_minutes, o.end_time_in_minutes, o.status);
			}

			return res;
		}
		/// <summary>
		/// Validates null first, then logs before checking the length so rejected input still shows
		/// in the log. Null entries are sent as default sections (disabled, 0 to 0, In), so an
		/// array with only index 0 set sends one real section and nine zeroed ones, 60 bytes in
		/// all.
		/// </summary>
		public void set_attendance_time_section(AttendanceTimeSection[] value)
		{
			if (value == null)
				throw new ArgumentNullException("value");

			Logger.write(LogLevel.Trace, "{0} : set_attend_time_section", name_);
			if (Logger.should_log(LogLevel.Verbose))
			{
				for (int i = 0; i < value.Length; i++)
				{
					if (value[i] == null)
						continue;
					Logger.write(
						LogLevel.Verbose,
						"    [{0}] : {1}, {2}, {3}, {4}",
						i, value[i].enabled, value[i].start_time_in_minutes, value[i].end_time_in_minutes, value[i].status);
				}
			}
			// A wrong length is rejected before any message is built, because the device expects
			// exactly this many sections.
			if (value.Length != NumAttendanceTimeSections)
				throw new ArgumentException(string.Format("Number of attendance time sections should be {0}", NumAttendanceTimeSections), "value");

			MessageBuilder mb = new MessageBuilder();
			mb.type = SetAutoChangeTimeRequest;

			foreach (AttendanceTimeSection it in value)
			{
				AttendanceTimeSection o = (it == null) ? new AttendanceTimeSection() : it;
				write_time_section(mb.writer, o);
			}

			util_.communicate(transport_, mb, SetAutoChangeTimeResponse);
		}
		#endregion

		#region Bell
		/// <summary>
		/// The bell block is also fixed-size with no count on the wire; get_bells and set_bells
		/// always carry exactly this many entries.
		/// </summary>
		public static int NumBells
		{
			get
			{
				return 24;
			}
		}
		/// <summary>
		/// Each bell takes 4 bytes: an enabled byte, a UInt16 time and a tone byte.
		/// </summary>
		private static void read_bell(BinaryReader reader, Bell o)
		{
			o.enabled = (reader.ReadByte() != 0);
			o.time_in_minutes = reader.ReadUInt16();
			o.tone = reader.ReadByte();
		}
		private static void write_bell(BinaryWriter writer, Bell o)
		{
			writer.Write(o.enabled ? (byte)1 : (byte)0);
			writer.Write((UInt16)o.time_in_minutes);
			writer.Write((byte)o.tone);
		}
		/// <summary>
		/// The reply holds an Int32 ring count, then NumBells bell records. The outputs receive the
		/// parsed values only after all bells are read; the early null and zero assignments satisfy
		/// the out-parameter rule.
		/// </summary>
		public void get_bells(out Bell[] bells, out int ring_count)
		{
			Logger.write(LogLevel.Trace, "{0} : get_bells", name_);

			bells = null;
			ring_count = 0;

			MessageBuilder mb = new MessageBuilder();
			mb.type = GetBellTimeRequest;

			BinaryReader br = util_.communicate(transport_, mb, GetBellTimeResponse).reader;

			int r = br.ReadInt32();

			Bell[] b = new Bell[NumBells];
			for (int i = 0; i < b.Length; i++)
			{
				Bell o = new Bell();
				read_bell(br, o);
				b[i] = o;

				Logger.write(
					LogLevel.Verbose,
					"    [{0}] : {1}, {2}, {3}",
					i, o.enabled, o.time_in_minutes, o.tone);
			}

			bells = b;
			ring_count = r;
		}
		/// <summary>
		/// Null entries are sent as disabled bells at minute 0 with tone 0, so the payload is
		/// always 4 + 24 × 4 = 100 bytes.
		/// </summary>
		public void set_bells(Bell[] bells, int ring_count)
		{
			if (bells == null)
				throw new ArgumentNullException();

			Logger.write(LogLevel.Trace, "{0} : set_bells", name_);
			if (Logger.should_log(LogLevel.Verbose))
			{
				for (int i = 0; i < bells.Length; i++)
				{
					if (bells[i] == null)
						continue;
					Logger.write(
						LogLevel.Verbose,
						"    [{0}] : {1}, {2}, {3}",
						i, bells[i].enabled, bells[i].time_in_minutes, bells[i].tone);
				}
				Logger.write(LogLevel.Verbose, "    ring_count : {0}", ring_count);
			}
			// Checked after logging, like set_attendance_time_section, so wrong-length input is
			// still traced before it is rejected.
			if (bells.Length != NumBells)
				throw new ArgumentException("bells");

			MessageBuilder mb = new MessageBuilder();
			mb.type = SetBellTimeRequest;

			BinaryWriter writer = mb.writer;
			// The ring count comes before the bells, matching get_bells; a negative value is sent
			// as its unsigned bit pattern, so -1 goes out as 4294967295.
			writer.Write((UInt32)ring_count);

			foreach (Bell it in bells)
			{
				Bell o = (it == null) ? new Bell() : it;
				write_bell(writer, o);
			}

			util_.communicate(transport_, mb, SetBellTimeResponse);
		}
		#endregion

		#region Camera LED
		/// <summary>
		/// No payload is sent and nothing is read back; camera_led_off mirrors it with its own
		/// code.
		/// </summary>
		public void camera_led_on()
		{
			Logger.write(LogLevel.Trace, "{0} : camera_led_on", name_);

			MessageBuilder mb = new MessageBuilder();
			mb.type = CameraLedOnRequest;

			util_.communicate(transport_, mb, CameraLedOnResponse);
		}
		public void camera_led_off()
		{
			Logger.write(LogLevel.Trace, "{0} : camera_led_off", name_);

			MessageBuilder mb = new MessageBuilder();
			mb.type = CameraLedOffRequest;

			util_.communicate(transport_, mb, CameraLedOffResponse);
		}
		#endregion

		#region User Photo
		/// <summary>
		/// Upper bound enforced by set_user_photo, and also the size of the buffer every non-null
		/// photo is padded to.
		/// </summary>
		public int MaxUserPhotoSize
		{
			get
			{
				return 8192;
			}
		}
		/// <summary>
		/// photo_data is set only when the presence byte is exactly 1; any other value leaves it
		/// null and reads nothing more.
		/// </summary>
		public void get_user_photo(long user_id, out byte[] photo_data)
		{
			Logger.write(LogLevel.Trace, "{0} : get_user_photo({1})", name_, user_id);

			photo_data = null;

			check_firmware_type();

			MessageBuilder mb = new MessageBuilder();
			mb.type = GetUserPhotoRequest;
			if (fw_type_ == FirmwareType.UserId_8Digit)
				mb.writer.Write((Int32)user_id);
			else
				mb.writer.Write((Int64)user_id);

			BinaryReader br = util_.communicate(transport_, mb, GetUserPhotoResponse).reader;

			byte exists = br.ReadByte();
			if (exists == 1)
				photo_data = SerializeUtil.sm_read_binary(br);

			Logger.write(LogLevel.Verbose, "    exists : {0}, data_len : {1}", exists, (photo_data == null) ? 0 : photo_data.Length);
		}
		/// <summary>
		/// A null photo sends a zero-length block. Otherwise the photo is copied into a zero-filled
		/// buffer of MaxUserPhotoSize, so a 3000-byte image goes out as 8192 bytes with 5192
		/// trailing zeros. Returns true only when the reply byte is exactly 1.
		/// </summary>
		public bool set_user_photo(long user_id, byte[] photo_data)
		{
			Logger.write(LogLevel.Trace, "{0} : set_user_photo({1})", name_, user_id);
			// The size check runs before the firmware lookup, so oversized input is rejected
			// without any network traffic.
			if (photo_data != null && (photo_data.Length > MaxUserPhotoSize))
				throw new ArgumentOutOfRangeException("value");
			
			check_firmware_type();

			MessageBuilder mb = new MessageBuilder();
			mb.type = SetUserPhotoRequest;
			if (fw_type_ == FirmwareType.UserId_8Digit)
				mb.writer.Write((Int32)user_id);
			else
				mb.writer.Write((Int64)user_id);

			if (photo_data == null)
			{
				byte[] temp = new byte[0];
				SerializeUtil.sm_write_binary(mb.writer, temp);
			}
			else
			{
				byte[] temp = new byte[MaxUserPhotoSize];
				Array.Copy(photo_data, 0, temp, 0, photo_data.Length);
				SerializeUtil.sm_write_binary(mb.writer, temp);
			}

			BinaryReader br = util_.communicate(transport_, mb, SetUserPhotoResponse).reader;

			bool ret = (br.ReadByte() == 1);
			Logger.write(LogLevel.Verbose, "    succeeded   : {0}", ret);
			return ret;
		}
		#endregion

		#region Disposing
		/// <summary>
		/// Disposes the transport handed to the constructor.
		/// </summary>
		public void Dispose()
		{
			Logger.write(LogLevel.Trace, "{0} : Disposing", name_);

			if (transport_ != null)
			{
				transport_.Dispose();
			}
		}
		#endregion

		#region Remote Tansaction Processing
		/// <summary>
		/// A null transaction signals disconnection: the method returns without re-arming, so no
		/// more notifications are accepted. Each branch disposes its transaction itself, and
		/// re-arming after dispatch means notifications are handled one at a time, in arrival
		/// order.
		/// </summary>
		private void on_remote_transaction(SecureTransport transport, SecureTransaction transaction, MessageParser message)
		{
			if (transaction == null)
			{
				Logger.write(LogLevel.Verbose, "    transport has been disconnected.");
				return;
			}
			Logger.write(LogLevel.Trace, "{0} : remote_transaction {1}", name_, message.type);
			
			// A subscriber's or a parser's exception is logged here, so the next notification is still
			// accepted below.
			try
			{
				switch (message.type)
				{
				// Answers with an empty CheckConnectionResponse so the peer sees the link is alive.
				case MessageType.CheckConnection:
					on_check_connection(transaction);
					break;

				case FaceCaptureNotify:
					on_face_capture_notify(transaction, message);
					break;

				case CardCaptureNotify:
					on_card_capture_notify(transaction, message);
					break;

				case PinCaptureNotify:
					on_pin_capture_notify(transaction, message);
					break;

				case VerificationLogNotify:
					on_verification_log_notify(transaction, message);
					break;

				case SystemLogNotify:
					on_system_log_notify(transaction, message);
					break;

				case PinInputCancelledNotify:
					on_pin_cancel_notify(transaction, message);
					break;

				case EventNotify:
					on_event_notify(transaction, message);
					break;

				default:
					// Unknown message types get an ErrorResponse carrying
					// DeviceException.InvalidCommand; the finally block disposes the transaction even
					// if send fails.
					try
					{
						MessageBuilder mb = new MessageBuilder();
						mb.type = MessageType.ErrorResponse;
						mb.writer.Write(DeviceException.InvalidCommand);
						transaction.send(mb);
					}
					finally
					{
						transaction.Dispose();
					}
					break;
				}
			}
			catch (Exception e)
			{
				Logger.write(LogLevel.Error, "{0} : remote_transaction {1} failed: {2}", name_, message.type, e.Message);
			}

			transport_.begin_accept_transaction(on_remote_transaction);
		}
		/// <summary>
		/// The only handler that sends a reply; the finally block disposes the transaction whether
		/// or not send succeeds.
		/// </summary>
		private void on_check_connection(SecureTransaction transaction)
		{
			Logger.write(LogLevel.Trace, "{0} : on_check_connection", name_);

			try
			{
				MessageBuilder mb = new MessageBuilder();
				mb.type = MessageType.CheckConnectionResponse;
				transaction.send(mb);
			}
			finally
			{
				transaction.Dispose();
			}
		}
		/// <summary>
		/// Notifications need no reply, so the transaction is disposed at once and the payload is
		/// then read from the already-parsed message.
		/// </summary>
		private void on_face_capture_notify(SecureTransaction transaction, MessageParser message)
		{
			Logger.write(LogLevel.Trace, "{0} : on_face_capture_notify", name_);

			transaction.Dispose();

			BinaryReader br = message.reader;
			byte[] face_data = SerializeUtil.sm_read_binary(br);

			Logger.write(LogLevel.Verbose, "    len : {0}", face_data.Length);

			// Copying the event to a local avoids a null call if the last subscriber detaches
			// between the check and the call; the other handlers use the same pattern.
			FaceCaptureHandler h = on_capture_face;
			if (h != null)
				h(face_data);
		}
		private void on_card_capture_notify(SecureTransaction transaction, MessageParser message)
		{
			Logger.write(LogLevel.Trace, "{0} : on_card_capture_notify", name_);

			transaction.Dispose();

			BinaryReader br = message.reader;
			byte[] card_data = SerializeUtil.sm_read_binary(br);

			Logger.write(LogLevel.Verbose, "    len : {0}", card_data.Length);

			CardCaptureHandler h = on_capture_card;
			if (h != null)
				h(card_data);
		}
		private void on_pin_capture_notify(SecureTransaction transaction, MessageParser message)
		{
			Logger.write(LogLevel.Trace, "{0} : on_pin_capture_notify", name_);

			transaction.Dispose();

			BinaryReader br = message.reader;
			string pin = SerializeUtil.sm_read_utf8(br);

			// The PIN is masked in the log, but handlers receive it unmasked.
			Logger.write(LogLevel.Verbose, "    PIN : {0}", mask_secret(pin));

			PinCaptureHandler h = on_capture_pin;
			if (h != null)
				h(pin);
		}
		/// <summary>
		/// The payload is only the Int64 log id; fetch the record itself with
		/// get_verification_logs.
		/// </summary>
		private void on_verification_log_notify(SecureTransaction transaction, MessageParser message)
		{
			Logger.write(LogLevel.Trace, "{0} : on_verif_log_notify", name_);

			transaction.Dispose();

			BinaryReader br = message.reader;
			Int64 id = br.ReadInt64();

			Logger.write(LogLevel.Verbose, "    id : {0}", id);

			VerificationLogHandler h = on_verification_log;
			if (h != null)
				h(id);
		}
		private void on_system_log_notify(SecureTransaction transaction, MessageParser message)
		{
			Logger.write(LogLevel.Trace, "{0} : on_sys_log_notify", name_);

			transaction.Dispose();

			BinaryReader br = message.reader;
			Int64 id = br.ReadInt64();

			Logger.write(LogLevel.Verbose, "    id : {0}", id);

			SystemLogHandler h = on_system_log;
			if (h != null)
				h(id);
		}
		/// <summary>
		/// Carries no payload, so only the event is raised.
		/// </summary>
		private void on_pin_cancel_notify(SecureTransaction transaction, MessageParser message)
		{
			Logger.write(LogLevel.Trace, "{0} : on_pin_cancel_notify", name_);

			transaction.Dispose();

			PinInputCancellationHandler h = on_pin_cancel;
			if (h != null)
				h();
		}
		/// <summary>
		/// Reads an Int32 event ordinal; only 3 raises on_human_approach, and any other value is
		/// logged and ignored.
		/// </summary>
		private void on_event_notify(SecureTransaction transaction, MessageParser message)
		{
			Logger.write(LogLevel.Trace, "{0} : on_event_notify", name_);

			transaction.Dispose();

			BinaryReader br = message.reader;
			Int32 eventOrdinal = br.ReadInt32();

			Logger.write(LogLevel.Verbose, "    event : {0}", eventOrdinal);

			switch (eventOrdinal)
			{
			case 3:
				HumanApproachHandler h = on_human_approach;
				if (h != null)
					h();
				break;
			}
		}
		#endregion

		#region Event Registration
		public event FaceCaptureHandler on_capture_face;
		public event CardCaptureHandler on_capture_card;
		public event PinCaptureHandler on_capture_pin;
		public event VerificationLogHandler on_verification_log;
		public event SystemLogHandler on_system_log;
		public event PinInputCancellationHandler on_pin_cancel;
		public event HumanApproachHandler on_human_approach;
		#endregion

		#region Static Device Management Methods
		public void ping()
		{
			Logger.write(LogLevel.Trace, "{0} : ping", name_);

			util_.ping(transport_);
		}
		/// <summary>
		/// A clear top bit in version_number marks UserId_8Digit firmware and a set bit marks
		/// UserId_15Digit; the bit is then cleared, so 0x80000105 yields 15-digit ids and a
		/// returned version of 0x105. Calling this directly also refreshes fw_type_.
		/// </summary>
		public VersionInfo get_version()
		{
			Logger.write(LogLevel.Trace, "{0} : get_version", name_);

			VersionInfo ret;
			ret = util_.get_version(transport_);

			if ((ret.version_number & 0x80000000) == 0)
				fw_type_ = FirmwareType.UserId_8Digit;
			else
				fw_type_ = FirmwareType.UserId_15Digit;

			ret.version_number &= 0x7FFFFFFF;

			Logger.write(LogLevel.Verbose, "    version : 0x{0:X}", ret.version_number);

			return ret;
		}
		public void stop_job(UInt32 id)
		{
			Logger.write(LogLevel.Trace, "{0} : stop_job({1})", name_, id);

			util_.stop_job(transport_, id);
		}
		/// <summary>
		/// Returns the util_ result unchanged after logging each job's id and name.
		/// </summary>
		public Job[] query_jobs()
		{
			Logger.write(LogLevel.Trace, "{0} : query_jobs", name_);

			Job[] ret;
			ret = util_.query_jobs(transport_);

			for (int i = 0; i < ret.Length; i++)
			{
				Logger.write(LogLevel.Verbose, "    [{0}] : {1}, {2}", i, ret[i].id, ret[i].name);
			}

			return ret;
		}
		public DateTime get_time()
		{
			Logger.write(LogLevel.Trace, "{0} : get_time", name_);

			DateTime ret;
			ret = util_.get_time(transport_);

			Logger.write(LogLevel.Verbose, "    datetime    : {0}", ret);

			return ret;
		}
		/// <summary>
		/// Passes the time to util_ as given; this code does no conversion.
		/// </summary>
		public void set_time(DateTime time)
		{
			Logger.write(LogLevel.Trace, "{0} : set_time({1})", name_, time);

			util_.set_time(transport_, time);
		}
		public void clear_data()
		{
			Logger.write(LogLevel.Trace, "{0} : clear_data", name_);

			util_.clear_data(transport_);
		}
		public void restart()
		{
			Logger.write(LogLevel.Trace, "{0} : restart", name_);

			util_.restart(transport_);
		}
		#endregion

		private static readonly DateTime Epoch = new DateTime(1970, 1, 1);
	}
}
