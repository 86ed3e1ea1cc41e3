using System;
using System.IO;
using Selnenia.Device.Connection;
using Selnenia.Device.Common;
using Selnenia.Device.Util;

namespace Selnenia.Device.FaceAccess
{
	public delegate void FaceCaptureHandler(byte[] image);
	public delegate void CardCaptureHandler(byte[] card);
	public delegate void PinCaptureHandler(string pin);
	public delegate void VerificationLogHandler(long id);
	public delegate void SystemLogHandler(long id);
	public delegate void PinInputCancellationHandler();

	/// <summary>
	/// Client for one face-access terminal. Each public request method sends a single request and
	/// waits for its matching response through DeviceUtil.communicate. Unsolicited device messages
	/// are raised as the events below.
	/// </summary>
	public class FaceAccessDevice : IDisposable
	{
		public static string device_type { get { return "FaceAccess"; } }

		/// <summary>
		/// Changing MsgBase or any of the flags renumbers every message, so the device would no
		/// longer recognise them.
		/// </summary>
		const uint MsgBase  = 0x30000;
		const uint ReqFlag  = 0x00000;
		const uint RespFlag = 0x04000;
		const uint NotifFlag= 0x08000;

		/// <summary>
		/// Each message id is MsgBase plus a kind flag plus an operation number. A request and its
		/// response share the operation number. For example, UserInfo is 0x30004 for the request
		/// and 0x34004 for the response.
		/// </summary>
		const uint RoomIdRequest  = MsgBase + ReqFlag  + 0x00;
		const uint RoomIdResponse = MsgBase + RespFlag + 0x00;
		/// <summary>
		/// Notifications use the 0x8000 flag and arrive unsolicited through on_remote_transaction.
		/// They are never sent as requests.
		/// </summary>
		const uint EventNotify    = MsgBase + NotifFlag+ 0x01;
		const uint UserIdListRequest = MsgBase + ReqFlag + 0x02;
		const uint UserIdListResponse = MsgBase + RespFlag + 0x02;
		const uint UserVersionRequest = MsgBase + ReqFlag + 0x03;
		const uint UserVersionResponse = MsgBase + RespFlag + 0x03;
		const uint UserInfoRequest = MsgBase + ReqFlag + 0x04;
		const uint UserInfoResponse = MsgBase + RespFlag + 0x04;
		const uint AddUserRequest = MsgBase + ReqFlag + 0x05;
		const uint AddUserResponse = MsgBase + RespFlag + 0x05;
		const uint ModifyUserRequest = MsgBase + ReqFlag + 0x06;
		const uint ModifyUserResponse = MsgBase + RespFlag + 0x06;
		const uint DeleteUserRequest = MsgBase + ReqFlag + 0x07;
		const uint DeleteUserResponse = MsgBase + RespFlag + 0x07;
		const uint FaceVersionRequest = MsgBase + ReqFlag + 0x08;
		const uint FaceVersionResponse = MsgBase + RespFlag + 0x08;
		const uint AddFaceRequest = MsgBase + ReqFlag + 0x09;
		const uint AddFaceResponse = MsgBase + RespFlag + 0x09;
		const uint ModifyFaceRequest = MsgBase + ReqFlag + 0x0A;
		const uint ModifyFaceResponse = MsgBase + RespFlag + 0x0A;
		const uint DeleteFaceRequest = MsgBase + ReqFlag + 0x0B;
		const uint DeleteFaceResponse = MsgBase + RespFlag + 0x0B;
		const uint FaceDataRequest = MsgBase + ReqFlag + 0x0C;
		const uint FaceDataResponse = MsgBase + RespFlag + 0x0C;
		const uint UnlockDoorRequest = MsgBase + ReqFlag + 0x0D;
		const uint UnlockDoorResponse = MsgBase + RespFlag + 0x0D;
		const uint ShowVerifyErrorRequest = MsgBase + ReqFlag + 0x0E;
		const uint ShowVerifyErrorResponse = MsgBase + RespFlag + 0x0E;
		const uint ResetStateRequest = MsgBase + ReqFlag + 0x0F;
		const uint ResetStateResponse = MsgBase + RespFlag + 0x0F;
		const uint SleepRequest = MsgBase + ReqFlag + 0x10;
		const uint SleepResponse = MsgBase + RespFlag + 0x10;
		const uint VerificationLogRangeRequest = MsgBase + ReqFlag + 0x11;
		const uint VerificationLogRangeResponse = MsgBase + RespFlag + 0x11;
		const uint VerificationLogRequest = MsgBase + ReqFlag + 0x12;
		const uint VerificationLogResponse = MsgBase + RespFlag + 0x12;
		const uint DeleteVerificationLogRequest = MsgBase + ReqFlag + 0x13;
		const uint DeleteVerificationLogResponse = MsgBase + RespFlag + 0x13;
		const uint PhotoLogRequest = MsgBase + ReqFlag + 0x14;
		const uint PhotoLogResponse = MsgBase + RespFlag + 0x14;
		const uint DeletePhotoLogRequest = MsgBase + ReqFlag + 0x15;
		const uint DeletePhotoLogResponse = MsgBase + RespFlag + 0x15;
		const uint SystemLogRangeRequest = MsgBase + ReqFlag + 0x16;
		const uint SystemLogRangeResponse = MsgBase + RespFlag + 0x16;
		const uint SystemLogRequest = MsgBase + ReqFlag + 0x17;
		const uint SystemLogResponse = MsgBase + RespFlag + 0x17;
		const uint DeleteSystemLogRequest = MsgBase + ReqFlag + 0x18;
		const uint DeleteSystemLogResponse = MsgBase + RespFlag + 0x18;

		const uint GetMasterPinRequest = MsgBase + ReqFlag + 0x19;
		const uint GetMasterPinResponse = MsgBase + RespFlag + 0x19;
		const uint SetMasterPinRequest = MsgBase + ReqFlag + 0x1A;
		const uint SetMasterPinResponse = MsgBase + RespFlag + 0x1A;

		const uint SetAllowShutdownRequest = MsgBase + ReqFlag + 0x1B;
		const uint SetAllowShutdownResponse = MsgBase + RespFlag + 0x1B;
		const uint GetSyncPeriodRequest = MsgBase + ReqFlag + 0x1C;
		const uint GetSyncPeriodResponse = MsgBase + RespFlag + 0x1C;
		const uint SetSyncPeriodRequest = MsgBase + ReqFlag + 0x1D;
		const uint SetSyncPeriodResponse = MsgBase + RespFlag + 0x1D;

		const uint GetVoltageRequest = MsgBase + ReqFlag + 0x1E;
		const uint GetVoltageResponse = MsgBase + RespFlag + 0x1E;

		const uint FaceCaptureNotify = MsgBase + NotifFlag + 0x20;
		const uint CardCaptureNotify = MsgBase + NotifFlag + 0x21;
		const uint PinCaptureNotify = MsgBase + NotifFlag + 0x22;
		const uint VerificationLogNotify = MsgBase + NotifFlag + 0x23;
		const uint SystemLogNotify = MsgBase + NotifFlag + 0x24;
		const uint PinInputCancelledNotify = MsgBase + NotifFlag + 0x25;

		const uint SetFaceCaptureModeRequest = MsgBase + ReqFlag + 0x26;
		const uint SetFaceCaptureModeResponse = MsgBase + RespFlag + 0x26;
		const uint SetCardCaptureModeRequest = MsgBase + ReqFlag + 0x27;
		const uint SetCardCaptureModeResponse = MsgBase + RespFlag + 0x27;
		const uint SetPinInputModeRequest = MsgBase + ReqFlag + 0x28;
		const uint SetPinInputModeResponse = MsgBase + RespFlag + 0x28;

		const uint GetDeviceInfoRequest = MsgBase + ReqFlag + 0x29;
		const uint GetDeviceInfoResponse = MsgBase + RespFlag + 0x29;

		const uint SetDeviceInfoRequest = MsgBase + ReqFlag + 0x2A;
		const uint SetDeviceInfoResponse = MsgBase + RespFlag + 0x2A;
		
		const uint GetAutoChangeTimeRequest = MsgBase + ReqFlag + 0x2B;
		const uint GetAutoChangeTimeResponse = MsgBase + RespFlag + 0x2B;

		const uint SetAutoChangeTimeRequest = MsgBase + ReqFlag + 0x2C;
		const uint SetAutoChangeTimeResponse = MsgBase + RespFlag + 0x2C;

		const uint GetBellTimeRequest = MsgBase + ReqFlag + 0x2D;
		const uint GetBellTimeResponse = MsgBase + RespFlag + 0x2D;

		const uint SetBellTimeRequest = MsgBase + ReqFlag + 0x2E;
		const uint SetBellTimeResponse = MsgBase + RespFlag + 0x2E;
		const uint CameraLedOnRequest = MsgBase + ReqFlag + 0x2F;
		const uint CameraLedOnResponse = MsgBase + RespFlag + 0x2F;
		const uint CameraLedOffRequest = MsgBase + ReqFlag + 0x30;
		const uint CameraLedOffResponse = MsgBase + RespFlag + 0x30;

		const uint GetUserPhotoRequest = MsgBase + ReqFlag + 0x31;
		const uint GetUserPhotoResponse = MsgBase + RespFlag + 0x31;
		const uint SetUserPhotoRequest = MsgBase + ReqFlag + 0x32;
		const uint SetUserPhotoResponse = MsgBase + RespFlag + 0x32;

		/// <summary>
		/// These selector values pick which single setting a GetDeviceInfo or SetDeviceInfo message
		/// reads or writes. They must match the device's numbering.
		/// </summary>
		const uint DeviceInfo_Language = 0;
		const uint DeviceInfo_SoundVolume = 1;
		const uint DeviceInfo_VerifyMode = 2;
		const uint DeviceInfo_PhotoSetting = 3;
		const uint DeviceInfo_AutoSleep = 4;
		const uint DeviceInfo_TimeLogWarning = 5;
		const uint DeviceInfo_SysLogWarning = 6;
		const uint DeviceInfo_ReverifyTime = 7;
		const uint DeviceInfo_DoorOpenTime = 8;
		const uint DeviceInfo_DoorOpenTimeout = 9;
		const uint DeviceInfo_DoorSensorType = 10;
		const uint DeviceInfo_WatchTamper = 11;
		const uint DeviceInfo_WiegandType = 12;

		const byte Credential_Face = 0;
		const byte Credential_Card = 1;
		const byte Credential_Pin = 2;

		SecureTransport transport_;

		DeviceUtil util_ = new DeviceUtil();

		/// <summary>
		/// The device takes the transport and disposes it in Dispose, so the caller should not
		/// dispose it separately.
		/// </summary>
		public FaceAccessDevice(SecureTransport transport)
		{
			this.transport_ = transport;
		}

		public SecureTransport transport { get { return this.transport_; } }

		public void start()
		{
			// The transport must be started before listening, and listening is armed once here;
			// on_remote_transaction re-arms it after each message.
			transport_.start();
			transport_.begin_accept_transaction(on_remote_transaction);
		}

		public string get_room_id()
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = RoomIdRequest;
			MessageParser message = util_.communicate(transport_, builder, RoomIdResponse);
			BinaryReader reader = message.reader;
			return SerializeUtil.sm_read_utf16(reader);
		}

		public UserVersion[] get_all_user_version()
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = UserIdListRequest;
			MessageParser message = util_.communicate(transport_, builder, UserIdListResponse);
			BinaryReader reader = message.reader;
			// The count is read as a signed int and used directly as the array size. A negative
			// count throws when the array is created.
			int num_users = reader.ReadInt32();
			UserVersion[] versions = new UserVersion[num_users];
			for (int i = 0; i < num_users; ++i)
			{
				UserVersion version = new UserVersion();
				version.id = reader.ReadInt32();
				version.version = reader.ReadInt64();
				versions[i] = version;
			}
			return versions;
		}

		public UserVersion get_user_version(int id)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = UserVersionRequest;
			builder.writer.Write(id);
			MessageParser message = util_.communicate(transport_, builder, UserVersionResponse);
			BinaryReader reader = message.reader;
			byte flag = reader.ReadByte();
			// A zero flag means the device has no such user, and null is returned instead of
			// throwing. Any nonzero flag is followed by the version.
			if (flag == 0)
				return null;
			UserVersion version = new UserVersion();
			version.id = id;
			version.version = reader.ReadInt64();
			return version;
		}

		/// <summary>
		/// The field order here must mirror write_user_info exactly: name, then valid_from,
		/// valid_until, card_id and pin. Each of the four optional fields is preceded by a one-byte
		/// presence flag.
		/// </summary>
		static void read_user_info(BinaryReader reader, UserInfo res)
		{
			res.name = SerializeUtil.sm_read_utf16(reader);
			if (0 != reader.ReadByte())
				res.valid_from = SerializeUtil.sm_read_time32(reader);
			else
				res.valid_from = null;
			if (0 != reader.ReadByte())
				res.valid_until = SerializeUtil.sm_read_time32(reader);
			else
				res.valid_until = null;
			if (0 != reader.ReadByte())
				res.card_id = reader.ReadInt64();
			else
				res.card_id = null;
			// The presence flag is tested with "!= 0", so any nonzero byte means present, not only
			// 1.
			if (0 != reader.ReadByte())
				res.pin = SerializeUtil.sm_read_utf8(reader);
			else
				res.pin = null;
		}

		/// <summary>
		/// The field order here is the wire layout the device expects and must stay in step with
		/// read_user_info. The id, and for modify the version, are written by the caller before
		/// these fields.
		/// </summary>
		static void write_user_info(BinaryWriter writer, UserInfo o)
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
			// Unlike the other optional fields, an empty PIN is sent as absent. A user saved with
			// "" therefore reads back with a null PIN.
			if (string.IsNullOrEmpty(o.pin))
				writer.Write((byte)0);
			else
			{
				writer.Write((byte)1);
				SerializeUtil.sm_write_utf8(writer, o.pin);
			}
		}
		

		public UserInfo get_user(int id)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = UserInfoRequest;
			builder.writer.Write(id);
			MessageParser info_message = util_.communicate(transport_, builder, UserInfoResponse);
			BinaryReader info_reader = info_message.reader;
			byte flag = info_reader.ReadByte();
			// A zero flag means the user does not exist. Only when it is nonzero do the version
			// and the user fields follow.
			if (flag == 0)
				return null;
			UserInfo ret = new UserInfo();
			ret.id = id;
			ret.version = info_reader.ReadInt64();
			read_user_info(info_reader, ret);
			return ret;
		}

		public long add_user(UserInfo user)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = AddUserRequest;
			// Only the id is sent ahead of the user fields. Add carries no version; the new
			// version is returned.
			builder.writer.Write(user.id);
			write_user_info(builder.writer, user);
			MessageParser message = util_.communicate(transport_, builder, AddUserResponse);
			BinaryReader reader = message.reader;
			return reader.ReadInt64();
		}

		public long modify_user(UserInfo user)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = ModifyUserRequest;
			builder.writer.Write(user.id);
			// The version the caller holds is sent along with the id. The returned long is the
			// version the device reports after the change, which the caller should keep for the
			// next modify or delete.
			builder.writer.Write(user.version);
			write_user_info(builder.writer, user);
			MessageParser message = util_.communicate(transport_, builder, ModifyUserResponse);
			BinaryReader reader = message.reader;
			return reader.ReadInt64();
		}

		public void delete_user(UserVersion user)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = DeleteUserRequest;
			builder.writer.Write(user.id);
			// Delete also sends the caller's version, so the caller should pass the latest value
			// returned by add, modify or a version query.
			builder.writer.Write(user.version);
			util_.communicate(transport_, builder, DeleteUserResponse);
		}

		public FaceVersion get_face_version(int id)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = FaceVersionRequest;
			builder.writer.Write(id);
			MessageParser message = util_.communicate(transport_, builder, FaceVersionResponse);
			BinaryReader reader = message.reader;
			byte flag = reader.ReadByte();
			if (flag == 0)
				return null;
			FaceVersion ret = new FaceVersion();
			ret.id = id;
			ret.version = reader.ReadInt64();
			return ret;
		}

		public FaceData get_face(int id)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = FaceDataRequest;
			builder.writer.Write(id);
			MessageParser message = util_.communicate(transport_, builder, FaceDataResponse);
			BinaryReader reader = message.reader;
			byte flag = reader.ReadByte();
			// A zero flag means no face is stored for this id, and null is returned.
			if (flag == 0)
				return null;
			FaceData ret = new FaceData();
			ret.id = id;
			ret.version = reader.ReadInt64();
			ret.data = SerializeUtil.sm_read_binary(reader);
			return ret;
		}

		public long add_face(FaceData face)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = AddFaceRequest;
			builder.writer.Write(face.id);
			SerializeUtil.sm_write_binary(builder.writer, face.data);
			MessageParser message = util_.communicate(transport_, builder, AddFaceResponse);
			BinaryReader reader = message.reader;
			return reader.ReadInt64();
		}

		public long modify_face(FaceData face)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = ModifyFaceRequest;
			builder.writer.Write(face.id);
			// As with users, the face version held by the caller goes with the id, and the device
			// returns the new version.
			builder.writer.Write(face.version);
			SerializeUtil.sm_write_binary(builder.writer, face.data);
			MessageParser message = util_.communicate(transport_, builder, ModifyFaceResponse);
			BinaryReader reader = message.reader;
			return reader.ReadInt64();
		}

		public void delete_face(FaceVersion face)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = DeleteFaceRequest;
			builder.writer.Write(face.id);
			builder.writer.Write(face.version);
			MessageParser message = util_.communicate(transport_, builder, DeleteFaceResponse);
		}

		public void unlock_door(int? timeout)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = UnlockDoorRequest;
			// The timeout is optional on the wire: a presence byte, then a 4-byte int only when a
			// timeout is given. Null sends just the zero byte.
			if (timeout != null)
			{
				builder.writer.Write((byte)1);
				builder.writer.Write(timeout.Value);
			}
			else
				builder.writer.Write((byte)0);
			MessageParser message = util_.communicate(transport_, builder, UnlockDoorResponse);
		}

		public void show_verify_error(int? timeout)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = ShowVerifyErrorRequest;
			if (timeout != null)
			{
				builder.writer.Write((byte)1);
				builder.writer.Write(timeout.Value);
			}
			else
				builder.writer.Write((byte)0);
			MessageParser message = util_.communicate(transport_, builder, ShowVerifyErrorResponse);
		}

		public void reset_state()
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = ResetStateRequest;
			MessageParser message = util_.communicate(transport_, builder, ResetStateResponse);
		}

		public void set_face_capture_mode(CaptureMode mode)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = SetFaceCaptureModeRequest;
			builder.writer.Write((byte)mode);
			MessageParser message = util_.communicate(transport_, builder, SetFaceCaptureModeResponse);
		}

		public void set_card_capture_mode(CaptureMode mode)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = SetCardCaptureModeRequest;
			builder.writer.Write((byte)mode);
			MessageParser message = util_.communicate(transport_, builder, SetCardCaptureModeResponse);
		}

		public void set_pin_input_mode(CaptureMode mode)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = SetPinInputModeRequest;
			builder.writer.Write((byte)mode);
			MessageParser message = util_.communicate(transport_, builder, SetPinInputModeResponse);
		}

		public void sleep()
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = SleepRequest;
			MessageParser message = util_.communicate(transport_, builder, SleepResponse);
		}

		/// <summary>
		/// start and end are read in that order from a two-int64 reply. They can be passed straight
		/// to get_verification_logs or delete_verification_logs.
		/// </summary>
		public void get_verification_log_range(out Int64 start, out Int64 end)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = VerificationLogRangeRequest;
			MessageParser message = util_.communicate(transport_, builder, VerificationLogRangeResponse);
			BinaryReader reader = message.reader;
			start = reader.ReadInt64();
			end = reader.ReadInt64();
		}

		public VerificationLog[] get_verification_logs(Int64 start, Int64 end)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = VerificationLogRequest;
			builder.writer.Write(start);
			builder.writer.Write(end);
			MessageParser message = util_.communicate(transport_, builder, VerificationLogResponse);
			BinaryReader reader = message.reader;
			// The record count leads the reply. Each record is then id, time, an optional user id
			// behind a presence byte, status and a has-photo byte, in that order.
			int size = reader.ReadInt32();
			VerificationLog[] res = new VerificationLog[size];
			for (int i = 0; i < size; ++i)
			{
				VerificationLog log = new VerificationLog();
				log.id = reader.ReadInt64();
				log.time = SerializeUtil.sm_read_time32(reader);
				if (0 != reader.ReadByte())
					log.user = reader.ReadInt32();
				else
					log.user = null;
				// The status int is cast to the enum without validation, so values unknown to
				// VerificationStatus pass through unchanged.
				log.status = (VerificationStatus)reader.ReadInt32();
				log.has_photo = 0 != reader.ReadByte();
				res[i] = log;
			}
			return res;
		}

		public void delete_verification_logs(Int64 start, Int64 end)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = DeleteVerificationLogRequest;
			builder.writer.Write(start);
			builder.writer.Write(end);
			MessageParser message = util_.communicate(transport_, builder, DeleteVerificationLogResponse);
		}

		public byte[] get_photo_log(Int64 id)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = PhotoLogRequest;
			builder.writer.Write(id);
			MessageParser message = util_.communicate(transport_, builder, PhotoLogResponse);
			BinaryReader reader = message.reader;
			return SerializeUtil.sm_read_binary(reader);
		}

		public void delete_photo_log(Int64 id)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = DeletePhotoLogRequest;
			builder.writer.Write(id);
			MessageParser message = util_.communicate(transport_, builder, DeletePhotoLogResponse);
		}

		public void get_system_log_range(out Int64 start, out Int64 end)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = SystemLogRangeRequest;
			MessageParser message = util_.communicate(transport_, builder, SystemLogRangeResponse);
			BinaryReader reader = message.reader;
			start = reader.ReadInt64();
			end = reader.ReadInt64();
		}

		public SystemLog[] get_system_logs(Int64 start, Int64 end)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = SystemLogRequest;
			builder.writer.Write(start);
			builder.writer.Write(end);
			MessageParser message = util_.communicate(transport_, builder, SystemLogResponse);
			BinaryReader reader = message.reader;
			// Each system log record is id, time, type and param1, in that fixed order.
			int size = reader.ReadInt32();
			SystemLog[] res = new SystemLog[size];
			for (int i = 0; i < size; ++i)
			{
				SystemLog log = new SystemLog();
				log.id = reader.ReadInt64();
				log.time = SerializeUtil.sm_read_time32(reader);
				log.type = (SystemLogType)reader.ReadInt32();
				log.param1 = reader.ReadInt64();
				res[i] = log;
			}
			return res;
		}

		public void delete_system_logs(Int64 start, Int64 end)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = DeleteSystemLogRequest;
			builder.writer.Write(start);
			builder.writer.Write(end);
			MessageParser message = util_.communicate(transport_, builder, DeleteSystemLogResponse);
		}

		public string get_master_pin()
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = GetMasterPinRequest;
			MessageParser message = util_.communicate(transport_, builder, GetMasterPinResponse);
			BinaryReader reader = message.reader;
			string ret = SerializeUtil.sm_read_utf16(reader);
			// An empty string from the device is mapped to null, so a cleared master PIN always
			// reads back as null, never "".
			return ret.Length == 0 ? null : ret;
		}

		public void set_master_pin(string pin)
		{
			// Null is sent as an empty string, which the getter above turns back into null. Null
			// and "" are therefore equivalent when clearing the PIN.
			if (pin == null)
				pin = string.Empty;
			MessageBuilder builder = new MessageBuilder();
			builder.type = SetMasterPinRequest;
			SerializeUtil.sm_write_utf16(builder.writer, pin);
			MessageParser message = util_.communicate(transport_, builder, SetMasterPinResponse);
		}

		public Language get_language()
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = GetDeviceInfoRequest;
			// DeviceInfo_* ids are uint constants, so the selector always goes out as 4 bytes. The
			// reply body then holds only the 4-byte value for that setting.
			builder.writer.Write(DeviceInfo_Language);
			MessageParser message = util_.communicate(transport_, builder, GetDeviceInfoResponse);
			BinaryReader reader = message.reader;
			return (Language)reader.ReadUInt32();
		}

		public int get_sound_volume()
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = GetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_SoundVolume);
			MessageParser message = util_.communicate(transport_, builder, GetDeviceInfoResponse);
			BinaryReader reader = message.reader;
			return reader.ReadInt32();
		}

		public VerifyMode get_verify_mode()
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = GetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_VerifyMode);
			MessageParser message = util_.communicate(transport_, builder, GetDeviceInfoResponse);
			BinaryReader reader = message.reader;
			// Read as a signed int although set_verify_mode writes a uint. Both are 4 bytes, so
			// the cast round-trips for every enum value.
			return (VerifyMode)reader.ReadInt32();
		}

		public PhotoSetting get_photo_setting()
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = GetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_PhotoSetting);
			MessageParser message = util_.communicate(transport_, builder, GetDeviceInfoResponse);
			BinaryReader reader = message.reader;
			return (PhotoSetting)reader.ReadUInt32();
		}

		public int get_auto_sleep()
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = GetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_AutoSleep);
			MessageParser message = util_.communicate(transport_, builder, GetDeviceInfoResponse);
			BinaryReader reader = message.reader;
			return reader.ReadInt32();
		}

		public int get_verification_log_warning()
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = GetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_TimeLogWarning);
			MessageParser message = util_.communicate(transport_, builder, GetDeviceInfoResponse);
			BinaryReader reader = message.reader;
			return reader.ReadInt32();
		}

		public int get_system_log_warning()
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = GetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_SysLogWarning);
			MessageParser message = util_.communicate(transport_, builder, GetDeviceInfoResponse);
			BinaryReader reader = message.reader;
			return reader.ReadInt32();
		}

		public int get_reverify_time()
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = GetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_ReverifyTime);
			MessageParser message = util_.communicate(transport_, builder, GetDeviceInfoResponse);
			BinaryReader reader = message.reader;
			return reader.ReadInt32();
		}

		public int get_door_open_time()
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = GetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_DoorOpenTime);
			MessageParser message = util_.communicate(transport_, builder, GetDeviceInfoResponse);
			BinaryReader reader = message.reader;
			return reader.ReadInt32();
		}

		public int get_door_open_timeout()
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = GetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_DoorOpenTimeout);
			MessageParser message = util_.communicate(transport_, builder, GetDeviceInfoResponse);
			BinaryReader reader = message.reader;
			return reader.ReadInt32();
		}

		public DoorSensorType get_door_sensor_type()
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = GetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_DoorSensorType);
			MessageParser message = util_.communicate(transport_, builder, GetDeviceInfoResponse);
			BinaryReader reader = message.reader;
			return (DoorSensorType)reader.ReadUInt32();
		}

		public WiegandType get_wiegand_type()
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = GetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_WiegandType);
			MessageParser message = util_.communicate(transport_, builder, GetDeviceInfoResponse);
			BinaryReader reader = message.reader;
			return (WiegandType)reader.ReadUInt32();
		}

		public bool get_watch_tamper()
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = GetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_WatchTamper);
			MessageParser message = util_.communicate(transport_, builder, GetDeviceInfoResponse);
			BinaryReader reader = message.reader;
			// Any nonzero 32-bit value reads as true, not only 1.
			return reader.ReadUInt32() != 0;
		}

		public void set_language(Language value)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = SetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_Language);
			// Enum settings are sent as uint, while the plain int settings are sent as int. Both
			// are 4 bytes, so the device sees the same width either way.
			builder.writer.Write((uint)value);
			MessageParser message = util_.communicate(transport_, builder, SetDeviceInfoResponse);
		}

		public void set_sound_volume(int value)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = SetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_SoundVolume);
			builder.writer.Write(value);
			MessageParser message = util_.communicate(transport_, builder, SetDeviceInfoResponse);
		}

		public void set_verify_mode(VerifyMode value)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = SetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_VerifyMode);
			builder.writer.Write((uint)value);
			MessageParser message = util_.communicate(transport_, builder, SetDeviceInfoResponse);
		}

		public void set_photo_setting(PhotoSetting value)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = SetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_PhotoSetting);
			builder.writer.Write((uint)value);
			MessageParser message = util_.communicate(transport_, builder, SetDeviceInfoResponse);
		}

		public void set_auto_sleep(int value)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = SetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_AutoSleep);
			builder.writer.Write(value);
			MessageParser message = util_.communicate(transport_, builder, SetDeviceInfoResponse);
		}

		public void set_verification_log_warning(int value)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = SetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_TimeLogWarning);
			builder.writer.Write(value);
			MessageParser message = util_.communicate(transport_, builder, SetDeviceInfoResponse);
		}

		public void set_system_log_warning(int value)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = SetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_SysLogWarning);
			builder.writer.Write(value);
			MessageParser message = util_.communicate(transport_, builder, SetDeviceInfoResponse);
		}

		public void set_reverify_time(int value)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = SetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_ReverifyTime);
			builder.writer.Write(value);
			MessageParser message = util_.communicate(transport_, builder, SetDeviceInfoResponse);
		}

		public void set_door_open_time(int value)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = SetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_DoorOpenTime);
			builder.writer.Write(value);
			MessageParser message = util_.communicate(transport_, builder, SetDeviceInfoResponse);
		}

		public void set_door_open_timeout(int value)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = SetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_DoorOpenTimeout);
			builder.writer.Write(value);
			MessageParser message = util_.communicate(transport_, builder, SetDeviceInfoResponse);
		}

		public void set_door_sensor_type(DoorSensorType value)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = SetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_DoorSensorType);
			builder.writer.Write((uint)value);
			MessageParser message = util_.communicate(transport_, builder, SetDeviceInfoResponse);
		}

		public void set_wiegand_type(WiegandType value)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = SetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_WiegandType);
			builder.writer.Write((uint)value);
			MessageParser message = util_.communicate(transport_, builder, SetDeviceInfoResponse);
		}

		public void set_watch_tamper(bool value)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = SetDeviceInfoRequest;
			builder.writer.Write(DeviceInfo_WatchTamper);
			// The bool is sent as a 4-byte int (1 or 0), matching the 32-bit value that
			// get_watch_tamper reads back. Any nonzero value read back means true.
			builder.writer.Write(value ? 1 : 0);
			MessageParser message = util_.communicate(transport_, builder, SetDeviceInfoResponse);
		}

		/// <summary>
		/// Each section is 6 bytes on the wire: enabled (1 byte), start minutes (2), end minutes
		/// (2) and status (1).
		/// </summary>
		static void read_time_section(BinaryReader reader, AttendanceTimeSection o)
		{
			o.enabled = reader.ReadByte() != 0;
			o.start_time_in_minutes = reader.ReadUInt16();
			o.end_time_in_minutes = reader.ReadUInt16();
			o.status = (AttendanceStatus)reader.ReadByte();
		}

		static void write_time_section(BinaryWriter writer, AttendanceTimeSection o)
		{
			writer.Write(o.enabled ? (byte)1 : (byte)0);
			// Minute values are cast to ushort, which keeps only the low 16 bits. A value outside
			// 0..65535 wraps instead of failing, for example 65536 becomes 0.
			writer.Write((ushort)o.start_time_in_minutes);
			writer.Write((ushort)o.end_time_in_minutes);
			writer.Write((byte)o.status);
		}
		
		/// <summary>
		/// Fixed count shared by the getter and the setter; the wire format carries no count for
		/// these sections.
		/// </summary>
		public static int NumAttendanceTimeSections { get { return 10; } }
		
		public AttendanceTimeSection[] get_attendance_time_section()
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = GetAutoChangeTimeRequest;
			MessageParser message = util_.communicate(transport_, builder, GetAutoChangeTimeResponse);
			BinaryReader reader = message.reader;
			AttendanceTimeSection[] o = new AttendanceTimeSection[NumAttendanceTimeSections];
			for (int i = 0; i < o.Length; ++i)
				read_time_section(reader, o[i] = new AttendanceTimeSection());
			return o;
		}
		
		public void set_attendance_time_section(AttendanceTimeSection[] value)
		{
			if (value == null)
				throw new ArgumentNullException("value");
			// The device reply and request both hold exactly 10 sections with no count prefix, so
			// any other length would shift every following field.
			if (value.Length != NumAttendanceTimeSections)
				throw new ArgumentException("value", string.Format("Number of attendance time sections should be {0}", NumAttendanceTimeSections));
			MessageBuilder builder = new MessageBuilder();
			builder.type = SetAutoChangeTimeRequest;
			foreach (var o in value)
				write_time_section(builder.writer, o != null ? o : new AttendanceTimeSection());
			MessageParser message = util_.communicate(transport_, builder, SetAutoChangeTimeResponse);
		}
		
		/// <summary>
		/// Fixed count of bells in both directions; no bell count appears on the wire.
		/// </summary>
		public static int NumBells { get { return 24; } }
		
		/// <summary>
		/// Each bell is 4 bytes on the wire: enabled (1 byte), minutes (2) and tone (1). There are
		/// always NumBells of them, with no count prefix.
		/// </summary>
		static void read_bell(BinaryReader reader, Bell o)
		{
			o.enabled = reader.ReadByte() != 0;
			o.time_in_minutes = reader.ReadUInt16();
			o.tone = reader.ReadByte();
		}
		
		static void write_bell(BinaryWriter writer, Bell o)
		{
			writer.Write(o.enabled ? (byte)1 : (byte)0);
			// time_in_minutes is truncated to 16 bits and tone to 8 bits, so out-of-range values
			// wrap silently.
			writer.Write((ushort)o.time_in_minutes);
			writer.Write((byte)o.tone);
		}
		
		public void get_bells(out Bell[] bells, out int ring_count)
		{
			bells = null;
			ring_count = 0;
			MessageBuilder builder = new MessageBuilder();
			builder.type = GetBellTimeRequest;
			MessageParser message = util_.communicate(transport_, builder, GetBellTimeResponse);
			BinaryReader reader = message.reader;
			// ring_count comes before the bell array in the reply, the same order in which
			// set_bells writes it.
			int _ring_count = reader.ReadInt32();
			Bell[] _bells = new Bell[NumBells];
			for (int i = 0; i < _bells.Length; ++i)
				read_bell(reader, _bells[i] = new Bell());
			// The out parameters are assigned only after every bell has been read. If the read
			// throws, the caller's values stay at the null and 0 set above.
			bells = _bells;
			ring_count = _ring_count;
		}
		
		public void set_bells(Bell[] bells, int ring_count)
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = SetBellTimeRequest;
			BinaryWriter writer = builder.writer;
			// ring_count is written as a uint, so a negative value goes out as its
			// two's-complement bit pattern, for example -1 becomes 0xFFFFFFFF.
			writer.Write((uint)ring_count);
			if(bells.Length != NumBells)
            {
				throw new ArgumentNullException();
			}
			foreach (var o in bells)
				write_bell(writer, o != null ? o : new Bell());
			MessageParser message = util_.communicate(transport_, builder, SetBellTimeResponse);
		}
		
		public void camera_led_on()
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = CameraLedOnRequest;
			util_.communicate(transport_, builder, CameraLedOnResponse);
		}

		public void camera_led_off()
		{
			MessageBuilder builder = new MessageBuilder();
			builder.type = CameraLedOffRequest;
			util_.communicate(transport_, builder, CameraLedOffResponse);
		}

		
		/// <summary>
		/// Photos longer than this are rejected by set_user_photo, and shorter ones are padded up
		/// to this size before sending.
		/// </summary>
		public int MaxUserPhotoSize { get { return 8192; } }
		
		public void get_user_photo(uint user_id, out byte[] photo_data)
		{
			photo_data = null;
			MessageBuilder builder = new MessageBuilder();
			builder.type = GetUserPhotoRequest;
			builder.writer.Write(user_id);
			MessageParser message = util_.communicate(transport_, builder, GetUserPhotoResponse);
			BinaryReader reader = message.reader;
			byte flag = reader.ReadByte();
			// Only a flag of exactly 1 carries data. Any other flag leaves photo_data null, so
			// null here means "no photo", not an empty image.
			if (flag == 1)
			{
				photo_data = SerializeUtil.sm_read_binary(reader);
			}
		}
		
		public bool set_user_photo(uint user_id, byte[] photo_data)
		{
			// The size check must run before the copy below, because Array.Copy into the fixed
			// 8192-byte buffer would throw for anything larger. A photo of exactly 8192 bytes
			// passes.
			if (photo_data != null && photo_data.Length > MaxUserPhotoSize)
				throw new ArgumentOutOfRangeException("value");
			MessageBuilder builder = new MessageBuilder();
			builder.type = SetUserPhotoRequest;
			builder.writer.Write(user_id);
			if (photo_data != null)
			{
				// A non-null photo is always sent as exactly MaxUserPhotoSize bytes, zero-padded
				// after the caller's data. For example, a 3000-byte photo goes out as 8192 bytes,
				// the last 5192 of them zero. The caller's array is not modified.
				byte[] pdata = new byte[MaxUserPhotoSize];
				Array.Copy(photo_data, 0, pdata, 0, photo_data.Length);
				SerializeUtil.sm_write_binary(builder.writer, pdata);
			}
			else
			{
				// A null photo is sent as an empty binary field rather than a padded one, so the
				// device can tell "no photo" apart from any real image.
				byte[] pdata = new byte[0];
				SerializeUtil.sm_write_binary(builder.writer, pdata);
			}
			MessageParser message = util_.communicate(transport_, builder, SetUserPhotoResponse);
			BinaryReader reader = message.reader;
			byte flag = reader.ReadByte();
			// Only a flag of exactly 1 counts as success; 0 and every other value return false.
			return flag == 1;
		}

		public void Dispose()
		{
			// Dispose tolerates a null transport.
			if (transport_ != null)
				transport_.Dispose();
		}

		void on_remote_transaction(SecureTransport transport, SecureTransaction transaction, MessageParser message)
		{
			// A null transaction gets no reply and also skips re-arming, so nothing more is
			// accepted after it.
			if (transaction == null)
				return;
			switch (message.type)
			{
				// Type 0 is a connection check. It is answered with an empty type-2 message, which
				// is the same reply type used to report errors below.
				case 0:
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

				default:
					try
					{
						MessageBuilder builder = new MessageBuilder();
						// Type 2 is the generic reply type. Here its body carries
						// DeviceException.InvalidCommand so the device learns that the message
						// type was not recognised.
						builder.type = 2;
						builder.writer.Write(DeviceException.InvalidCommand);
						transaction.send(builder);
					}
					finally { transaction.Dispose(); }
					break;
			}
			// Listening is re-armed only after the message has been dispatched, so notifications
			// are handled one at a time. If a handler throws, this line is skipped and no further
			// incoming transactions are accepted.
			transport_.begin_accept_transaction(on_remote_transaction);
		}

		void on_check_connection(SecureTransaction transaction)
		{
			try
			{
				MessageBuilder builder = new MessageBuilder();
				builder.type = 2;
				transaction.send(builder);
			}
			finally { transaction.Dispose(); }
		}

		void on_face_capture_notify(SecureTransaction transaction, MessageParser message)
		{
			// The transaction is disposed before the payload is read. The message parser must
			// therefore stay readable after its transaction has been disposed. No reply is ever
			// sent for a notification.
			transaction.Dispose();
			BinaryReader reader = message.reader;
			byte[] image = SerializeUtil.sm_read_binary(reader);
			// Copying the event into a local first means a subscriber removed on another thread
			// between the check and the call cannot cause a null invoke.
			var handler = on_capture_face;
			if (handler != null)
				handler(image);
		}

		void on_card_capture_notify(SecureTransaction transaction, MessageParser message)
		{
			transaction.Dispose();
			BinaryReader reader = message.reader;
			byte[] card = SerializeUtil.sm_read_binary(reader);
			var handler = on_capture_card;
			if (handler != null)
				handler(card);
		}

		void on_pin_capture_notify(SecureTransaction transaction, MessageParser message)
		{
			transaction.Dispose();
			BinaryReader reader = message.reader;
			string pin = SerializeUtil.sm_read_utf8(reader);
			var handler = on_capture_pin;
			if (handler != null)
				handler(pin);
		}

		void on_verification_log_notify(SecureTransaction transaction, MessageParser message)
		{
			transaction.Dispose();
			BinaryReader reader = message.reader;
			Int64 id = reader.ReadInt64();
			var handler = on_verification_log;
			if (handler != null)
				handler(id);
		}

		void on_system_log_notify(SecureTransaction transaction, MessageParser message)
		{
			transaction.Dispose();
			BinaryReader reader = message.reader;
			Int64 id = reader.ReadInt64();
			var handler = on_system_log;
			if (handler != null)
				handler(id);
		}

		void on_pin_cancel_notify(SecureTransaction transaction, MessageParser message)
		{
			transaction.Dispose();
			var handler = on_pin_cancel;
			if (handler != null)
				handler();
		}
		
		public event FaceCaptureHandler on_capture_face;
		public event CardCaptureHandler on_capture_card;
		public event PinCaptureHandler on_capture_pin;
		public event VerificationLogHandler on_verification_log;
		public event SystemLogHandler on_system_log;
		public event PinInputCancellationHandler on_pin_cancel;
		
		public void ping()
		{
			this.util_.ping(this.transport_);
		}
		
		public Selnenia.Device.Util.VersionInfo get_version()
		{
			return this.util_.get_version(this.transport_);
		}
		
		public void stop_job(uint id)
		{
			this.util_.stop_job(this.transport_, id);
		}
		
		public Selnenia.Device.Util.Job[] query_jobs()
		{
			return this.util_.query_jobs(this.transport_);
		}
		
		public DateTime get_time()
		{
			return this.util_.get_time(this.transport_);
		}
		
		public void set_time(DateTime time)
		{
			this.util_.set_time(this.transport_, time);
		}
		
		public void clear_data()
		{
			this.util_.clear_data(this.transport_);
		}
		
		public void restart()
		{
			this.util_.restart(this.transport_);
		}
		
		static readonly DateTime Epoch = new DateTime(1970, 1, 1);
	}

}
