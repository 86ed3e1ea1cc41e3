/*
 * Exercises the secure transport and the face access API as a caller would. Each test creates and
 * disposes its own StandIn, so no device state carries from one test to another. Connect returns a
 * transport that must be started before any call, and Open returns a FaceAccessDevice on such a
 * session. The tests cover the cipher suite list and logon, the alive check, DeviceUtil
 * administration including restart and shutdown, and versioned user, face and photo records. They
 * also cover log ranges and deletion, door and capture controls, settings, and events the device
 * sends.
 */
using System;
using System.Linq;
using System.Threading;
using Selnenia.Device.Connection;
using Selnenia.Device.FaceAccess;
using Selnenia.Device.Util;
using Xunit;

namespace Selnenia.Tests
{
    // The secure session and the face device, through Selnenia.Device and Selnenia.Device.FaceAccess as a caller
    // uses them, against stubs/facedevice.
    public class FaceDeviceJobTests
    {
        [Fact]
        public void Session_EachCipherSuite_CarriesRequests_AndAWrongLogonIsRefused()
        {
            using (var dev = new StandIn())
            {
                var util = new DeviceUtil();
                // Each suite is offered on its own, and each session must carry a ping and a
                // version query.
                foreach (uint suite in new uint[] { 0x00010001, 0x00000001, 0x00000002, 0x00000000 })
                    using (var t = dev.Connect(new[] { suite }))
                    {
                        t.start();
                        util.ping(t);
                        Assert.Equal("FaceAccess", util.get_version(t).model);
                    }
                // A wrong password makes Connect throw LogonFailureExcepton.
                Assert.Throws<LogonFailureExcepton>(() => dev.Connect(SecureTransport.CipherList_SecureOnly, "wrong"));
            }
        }

        [Fact]
        public void Session_SilentPeer_IsDroppedByTheAliveCheck_WithADisconnectEvent()
        {
            using (var dev = new StandIn())
            using (var t = dev.Connect())
            {
                var gone = new ManualResetEventSlim();
                t.on_disconnect += _ => gone.Set();
                // Set before start, so the transport checks every 300 ms; the disconnect event
                // must fire within 5 s.
                t.check_alive_interval = 300;
                t.start();
                Assert.True(gone.Wait(5000));
            }
        }

        [Fact]
        public void DeviceUtil_AdministrationCalls()
        {
            using (var dev = new StandIn())
            {
                var util = new DeviceUtil();
                var t = dev.Connect();
                t.start();
                util.ping(t);
                // Only the top bit of version_number is checked, and it must be set.
                Assert.Equal(0x80000000u, util.get_version(t).version_number & 0x80000000u);
                var when = new DateTime(2031, 2, 3, 4, 5, 6);
                util.set_time(t, when);
                // The time read back may lag the time set by up to 5 s.
                Assert.InRange(util.get_time(t), when, when.AddSeconds(5));
                Assert.Empty(util.query_jobs(t));
                // No jobs are running, and stopping id 99 reports InvalidJobId.
                Assert.Equal(DeviceException.InvalidJobId, Assert.Throws<DeviceException>(() => util.stop_job(t, 99)).error);
                Assert.Equal(StandIn.Serial, util.get_serial_number(t));
                byte[] data, spare;
                // The raw read returns 2048 data bytes and 64 spare bytes, all 0xFF.
                util.read_raw_flash(t, 1, 2, out data, out spare);
                Assert.True(data.Length == 2048 && spare.Length == 64 && data.All(b => b == 0xFF));
                // After clear_data, no user versions remain.
                util.clear_data(t);
                Assert.Empty(new FaceAccessDevice(t).get_all_user_version());

                var gone = new ManualResetEventSlim();
                t.on_disconnect += _ => gone.Set();
                // Restart ends the session and raises on_disconnect. Shutdown therefore needs a
                // new connection, after which the device process must exit within 5 s.
                util.restart(t);
                Assert.True(gone.Wait(5000));
                t.Dispose();

                t = dev.Connect();
                t.start();
                util.shutdown(t);
                Assert.True(dev.HasExited(5000));
                t.Dispose();
            }
        }

        [Fact]
        public void UsersFacesAndPhotos_AddedReadChangedAndDeleted()
        {
            using (var dev = new StandIn())
            using (var fa = dev.Open())
            {
                // A non-ASCII name and a null valid_until must come back unchanged.
                var user = new UserInfo { id = 123456789012345, name = "Zé Ninguém", valid_from = new DateTime(2030, 1, 1),
                    valid_until = null, card_id = 998877, pin = "4321" };
                // add_user returns the version, which is kept on the object for the next modify.
                user.version = fa.add_user(user);
                UserInfo back = fa.get_user(user.id);
                Assert.Equal(new object[] { user.version, user.name, user.valid_from, null, user.card_id, user.pin },
                    new object[] { back.version, back.name, back.valid_from, back.valid_until, back.card_id, back.pin });
                user.name = "Zé Alguém";
                long v2 = fa.modify_user(user);
                Assert.Equal(v2, fa.get_user_version(user.id).version);
                // Modifying again with the stale version fails with DbVersionConflict; storing v2
                // on the object brings it up to date.
                Assert.Equal(DeviceException.DbVersionConflict, Assert.Throws<DeviceException>(() => fa.modify_user(user)).error);
                user.version = v2;
                Assert.Contains(fa.get_all_user_version(), u => u.id == user.id && u.version == v2);

                var face = new FaceData { id = user.id, data = new byte[] { 9, 8, 7 } };
                // Faces follow the same pattern: add and modify return the version, and after
                // delete get_face returns null.
                face.version = fa.add_face(face);
                Assert.Equal(face.data, fa.get_face(user.id).data);
                face.data = new byte[] { 6, 5 };
                face.version = fa.modify_face(face);
                Assert.Equal(face.version, fa.get_face_version(user.id).version);
                fa.delete_face(face);
                Assert.Null(fa.get_face(user.id));

                // A photo that is set reads back beginning with the same bytes. Setting null
                // removes it, and the read then gives null.
                Assert.True(fa.set_user_photo(user.id, new byte[] { 0xFF, 0xD8 }));
                byte[] photo;
                fa.get_user_photo(user.id, out photo);
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, photo.Take(2));
                fa.set_user_photo(user.id, null);
                fa.get_user_photo(user.id, out photo);
                Assert.Null(photo);

                // After delete_user, get_user returns null.
                fa.delete_user(user);
                Assert.Null(fa.get_user(user.id));
            }
        }

        [Fact]
        public void Logs_ReadAndDeleted()
        {
            using (var dev = new StandIn())
            using (var fa = dev.Open())
            {
                long start, end;
                // The device starts with two verification logs: the first is by user 1 via face,
                // the second has no user.
                fa.get_verification_log_range(out start, out end);
                VerificationLog[] logs = fa.get_verification_logs(start, end);
                Assert.Equal(new long?[] { 1, null }, logs.Select(l => l.user));
                Assert.Equal(VerificationStatus.Face, logs[0].status);
                // Deleting from start to start + 1 leaves one log, and asking for the other log's
                // photo gives DbRowNotExists.
                fa.delete_verification_logs(start, start + 1);
                Assert.Single(fa.get_verification_logs(start, end));
                Assert.Equal(DeviceException.DbRowNotExists, Assert.Throws<DeviceException>(() => fa.get_photo_log(logs[1].id)).error);

                // Setting the master PIN appends a SetPWD entry at the end of the system log;
                // deleting the whole range then empties it.
                fa.set_master_pin("9999");
                fa.get_system_log_range(out start, out end);
                SystemLog last = fa.get_system_logs(start, end).Last();
                Assert.Equal(SystemLogType.SetPWD, last.type);
                fa.delete_system_logs(start, end);
                Assert.Empty(fa.get_system_logs(start, end));
            }
        }

        [Fact]
        public void Door_Unlocked_AndTheOtherControlsAccepted()
        {
            // Started with empty data, so the only verification log afterwards is the one
            // unlock_door created, with status Server.
            using (var dev = new StandIn(data: ""))
            using (var fa = dev.Open())
            {
                fa.unlock_door(3);
                long start, end;
                fa.get_verification_log_range(out start, out end);
                Assert.Equal(VerificationStatus.Server, fa.get_verification_logs(start, end).Single().status);
                // Each of the remaining controls only needs to complete without throwing.
                fa.show_verify_error(null);
                fa.set_face_capture_mode(CaptureMode.Single);
                fa.set_card_capture_mode(CaptureMode.Contiguous);
                fa.set_pin_input_mode(CaptureMode.Prompt);
                fa.camera_led_on();
                fa.camera_led_off();
                fa.sleep();
                fa.reset_state();
            }
        }

        [Fact]
        public void Settings_WrittenAndReadBack()
        {
            using (var dev = new StandIn())
            using (var fa = dev.Open())
            {
                fa.set_sound_volume(7);
                fa.set_verify_mode(VerifyMode.Face_And_Pin);
                fa.set_watch_tamper(true);
                Assert.Equal(7, fa.get_sound_volume());
                Assert.Equal(VerifyMode.Face_And_Pin, fa.get_verify_mode());
                Assert.True(fa.get_watch_tamper());
                Assert.Equal("Room 1", fa.get_room_id());

                fa.set_master_pin("2468");
                Assert.Equal("2468", fa.get_master_pin());
                fa.set_master_pin(null);
                Assert.Null(fa.get_master_pin());

                // Unset array entries are null and read back as disabled bells. Bell 3 rings at
                // 12·60+30 = 750 minutes, and 4 is the ring count.
                var bells = new Bell[FaceAccessDevice.NumBells];
                bells[3] = new Bell { enabled = true, time_in_minutes = 12 * 60 + 30, tone = 2 };
                fa.set_bells(bells, 4);
                int rings;
                fa.get_bells(out bells, out rings);
                Assert.Equal(new object[] { 4, true, 750, 2, false }, new object[] { rings, bells[3].enabled, bells[3].time_in_minutes, bells[3].tone, bells[0].enabled });

                var sections = new AttendanceTimeSection[FaceAccessDevice.NumAttendanceTimeSections];
                // 480 to 720 minutes is 8:00 to 12:00.
                sections[0] = new AttendanceTimeSection { enabled = true, start_time_in_minutes = 480, end_time_in_minutes = 720, status = AttendanceStatus.In };
                fa.set_attendance_time_section(sections);
                AttendanceTimeSection s0 = fa.get_attendance_time_section()[0];
                Assert.Equal(new object[] { true, 480, 720, AttendanceStatus.In }, new object[] { s0.enabled, s0.start_time_in_minutes, s0.end_time_in_minutes, s0.status });
            }
        }

        [Fact]
        public void Events_SentByTheDevice_AreRaised()
        {
            using (var dev = new StandIn())
            using (var fa = dev.Open())
            {
                // Handlers add to a thread-safe queue because the events can arrive on another
                // thread; each take waits up to 10 s.
                var got = new System.Collections.Concurrent.BlockingCollection<string>();
                fa.on_verification_log += id => got.Add("verify " + id);
                fa.on_system_log += id => got.Add("syslog " + id);
                fa.on_capture_face += d => got.Add("face " + BitConverter.ToString(d));
                fa.on_capture_card += d => got.Add("card " + BitConverter.ToInt64(d, 0));
                fa.on_capture_pin += p => got.Add("pin " + p);
                fa.on_pin_cancel += () => got.Add("cancel");
                fa.on_human_approach += () => { got.Add("approach"); throw new InvalidOperationException("a subscriber's fault"); }; // the rest still arrive
                fa.ping(); // answered only once the device holds the session it notifies
                foreach (string c in new[] { "approach", "verify 1", "syslog 12", "face 0A0B", "card 77", "pin 1234", "cancel" })
                    dev.Send(c);
                var seen = new string[7];
                for (int i = 0; i < seen.Length; i++)
                    Assert.True(got.TryTake(out seen[i], 10000), "event " + i);
                // The ids raised differ from the sent text: verify 1 arrives as 3 and syslog 12 as
                // 1. Face bytes print hyphenated, and the card bytes read as an Int64 give 77.
                Assert.Equal(new[] { "approach", "verify 3", "syslog 1", "face 0A-0B", "card 77", "pin 1234", "cancel" }, seen);
            }
        }
    }
}
