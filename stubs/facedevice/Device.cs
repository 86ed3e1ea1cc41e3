// Stands in for the face device's own memory and command handling: users, faces, photos, logs, settings, bells, sections, jobs and flash, served through MessageDispatcher.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Selnenia.Device.Common;
using Selnenia.Device.Connection;
using Selnenia.Device.Util;

namespace FaceDevice
{
    class Device
    {
        const uint Msg = 196608, Resp = 0x4000, Notif = 0x8000;
        const int PageSize = 2048, SpareSize = 64, PagesPerBlock = 64, Blocks = 64;
        static readonly DateTime Epoch = new DateTime(1970, 1, 1);

        class User { public long version; public byte[] info; public long face_version; public byte[] face; public byte[] photo; }
        class VLog { public DateTime time; public long? user; public int status; public byte[] photo; }
        class SLog { public DateTime time; public int type; public long param; }
        class Job { public string name; public byte[] image; public bool[] got; public DateTime? started; public bool done; public int err; }

        public string serial = "FA00000001";
        public bool wide_ids = true;
        uint version_ = 0x01000000;
        long next_version_ = 1;
        TimeSpan clock_offset_ = TimeSpan.Zero;
        SortedDictionary<long, User> users_ = new SortedDictionary<long, User>();
        SortedDictionary<long, VLog> vlogs_ = new SortedDictionary<long, VLog>();
        SortedDictionary<long, SLog> slogs_ = new SortedDictionary<long, SLog>();
        long next_vlog_ = 1, next_slog_ = 1;
        Dictionary<uint, uint> info_ = new Dictionary<uint, uint> {
            {0, 0}, {1, 5}, {2, 1}, {3, 0}, {4, 60}, {5, 1000}, {6, 1000}, {7, 3}, {8, 5}, {9, 30}, {10, 0}, {11, 0}, {12, 0} };
        byte[] modes_ = new byte[3];
        bool sleeping_, led_;
        DateTime door_unlocked_until_;
        string master_pin_ = "";
        byte[] bells_ = new byte[4 + 24 * 4], sections_ = new byte[10 * 6];
        Dictionary<long, byte[]> flash_ = new Dictionary<long, byte[]>();
        Dictionary<uint, Job> jobs_ = new Dictionary<uint, Job>();
        uint next_job_ = 1;
        List<SecureTransport> sessions_ = new List<SecureTransport>();

        DateTime now { get { return DateTime.Now + clock_offset_; } }

        long read_id(BinaryReader r) { return wide_ids ? r.ReadInt64() : r.ReadInt32(); }
        void write_id(BinaryWriter w, long id) { if (wide_ids) w.Write(id); else w.Write((int)id); }
        static void fail(int error) { throw new DeviceException(error); }

        User user(long id)
        {
            User u;
            if (!users_.TryGetValue(id, out u)) fail(DeviceException.DbRowNotExists);
            return u;
        }

        void slog(int type, long param) { slogs_[next_slog_++] = new SLog { time = now, type = type, param = param }; }

        long add_vlog(long? user, int status)
        {
            long id = next_vlog_++;
            vlogs_[id] = new VLog { time = now, user = user, status = status };
            return id;
        }

        /// <summary>Reads the user fields (name, validity, card, PIN) as FaceAccessDevice writes them, and keeps their bytes.</summary>
        static byte[] read_user_info(BinaryReader r)
        {
            long start = r.BaseStream.Position;
            r.sm_read_utf16();
            if (r.ReadByte() != 0) r.ReadUInt32();
            if (r.ReadByte() != 0) r.ReadUInt32();
            if (r.ReadByte() != 0) r.ReadInt64();
            if (r.ReadByte() != 0) r.sm_read_utf8();
            long end = r.BaseStream.Position;
            r.BaseStream.Position = start;
            return r.ReadBytes((int)(end - start));
        }

        static byte[] user_info(string name)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.sm_write_utf16(name);
            w.Write(new byte[4]); // no validity, card or PIN
            return ms.ToArray();
        }

        static void check_range(long start, long end) { if (start > end) fail(DeviceException.InvalidParameter); }

        // ---- request handlers ----
        public void register(MessageDispatcher d)
        {
            // DeviceUtil
            on(d, Command.GetVersion, Command.GetVersionResp, (r, w) => { w.sm_write_utf8("FaceAccess"); w.Write(version_ | (wide_ids ? 0x80000000u : 0u)); });
            on(d, Command.GetTime, Command.GetTimeResp, (r, w) => w.Write((ulong)(now - Epoch).TotalMilliseconds));
            on(d, Command.SetTime, Command.SetTimeResp, (r, w) => { clock_offset_ = Epoch.AddMilliseconds(r.ReadUInt64()) - DateTime.Now; slog(22, 0); });
            on(d, Command.QueryJobs, Command.QueryJobsResp, (r, w) =>
            {
                var running = jobs_.Where(j => !j.Value.done).ToList(); // a job ends when its status is asked (tick)
                w.Write(running.Count);
                foreach (var j in running) { w.Write(j.Key); w.sm_write_utf8(j.Value.name); }
            });
            on(d, Command.StopJob, Command.StopJobResp, (r, w) => { if (!jobs_.Remove(r.ReadUInt32())) fail(DeviceException.InvalidJobId); });
            on(d, Command.RecreateDatabase, Command.RecreateDatabaseResp, (r, w) => clear());
            // After the reply, only the open sessions are disposed. Users, logs, settings, flash
            // and the clock offset all stay as they were, unlike a device that actually reboots.
            on(d, Command.Restart, Command.RestartResp, (r, w) => after_reply(() => { foreach (var s in sessions_.ToArray()) s.Dispose(); }));
            on(d, Command.Shutdown, Command.ShutdownResp, (r, w) => after_reply(() => Environment.Exit(0)));
            on(d, Command.ReadRawFlash, Command.ReadRawFlashResp, (r, w) =>
            {
                int block = r.ReadInt32(), page = r.ReadInt32();
                if (block < 0 || block >= Blocks || page < 0 || page >= PagesPerBlock) fail(DeviceException.InvalidParameter);
                byte[] p = flash_page((long)block * PagesPerBlock + page);
                w.sm_write_binary(p.Take(PageSize).ToArray());
                w.sm_write_binary(p.Skip(PageSize).ToArray());
            });
            on(d, Command.GetSerialNumber, Command.GetSerialNumberResp, (r, w) => w.sm_write_utf16(serial));
            on(d, Command.WriteGeneralFirmware, Command.WriteGeneralFirmwareResp, (r, w) =>
            {
                int length = r.ReadInt32();
                if (length <= 0 || length > (long)Blocks * PagesPerBlock * PageSize) fail(DeviceException.OutOfResource);
                w.Write(new_job(new Job { name = "firmware", image = new byte[length], got = new bool[length] }));
            });
            on(d, Command.EraseAll, Command.EraseAllResp, (r, w) => w.Write(new_job(new Job { name = "erase", started = DateTime.Now })));
            on(d, Command.ControlJob, Command.ControlJobResp, control_job);

            // FaceAccessDevice
            on(d, Msg, Msg | Resp, (r, w) => w.sm_write_utf16("Room 1"));
            on(d, Msg + 2, (r, w) =>
            {
                w.Write(users_.Count);
                foreach (var u in users_) { write_id(w, u.Key); w.Write(u.Value.version); }
            });
            on(d, Msg + 3, (r, w) =>
            {
                User u;
                if (users_.TryGetValue(read_id(r), out u)) { w.Write((byte)1); w.Write(u.version); } else w.Write((byte)0);
            });
            on(d, Msg + 4, (r, w) =>
            {
                User u;
                if (users_.TryGetValue(read_id(r), out u)) { w.Write((byte)1); w.Write(u.version); w.Write(u.info); } else w.Write((byte)0);
            });
            on(d, Msg + 5, (r, w) =>
            {
                long id = read_id(r);
                if (id < 1 || id > (wide_ids ? 999999999999999L : 99999999L)) fail(DeviceException.InvalidParameter);
                if (users_.ContainsKey(id)) fail(DeviceException.DbVersionConflict);
                var u = new User { version = next_version_++, info = read_user_info(r) };
                users_[id] = u;
                slog(1, id);
                w.Write(u.version);
            });
            on(d, Msg + 6, (r, w) =>
            {
                long id = read_id(r);
                User u = user(id);
                if (r.ReadInt64() != u.version) fail(DeviceException.DbVersionConflict);
                u.info = read_user_info(r);
                u.version = next_version_++;
                slog(2, id);
                w.Write(u.version);
            });
            on(d, Msg + 7, (r, w) =>
            {
                long id = read_id(r);
                if (r.ReadInt64() != user(id).version) fail(DeviceException.DbVersionConflict);
                users_.Remove(id);
                slog(3, id);
            });
            on(d, Msg + 8, (r, w) =>
            {
                User u;
                if (users_.TryGetValue(read_id(r), out u) && u.face != null) { w.Write((byte)1); w.Write(u.face_version); } else w.Write((byte)0);
            });
            on(d, Msg + 9, (r, w) =>
            {
                long id = read_id(r);
                User u = user(id);
                if (u.face != null) fail(DeviceException.DbVersionConflict);
                u.face = r.sm_read_binary();
                u.face_version = next_version_++;
                slog(4, id);
                w.Write(u.face_version);
            });
            on(d, Msg + 10, (r, w) =>
            {
                long id = read_id(r);
                User u = user(id);
                if (u.face == null) fail(DeviceException.DbRowNotExists);
                if (r.ReadInt64() != u.face_version) fail(DeviceException.DbVersionConflict);
                u.face = r.sm_read_binary();
                u.face_version = next_version_++;
                slog(5, id);
                w.Write(u.face_version);
            });
            on(d, Msg + 11, (r, w) =>
            {
                long id = read_id(r);
                User u = user(id);
                if (u.face == null) fail(DeviceException.DbRowNotExists);
                if (r.ReadInt64() != u.face_version) fail(DeviceException.DbVersionConflict);
                u.face = null;
                slog(6, id);
            });
            on(d, Msg + 12, (r, w) =>
            {
                User u;
                if (users_.TryGetValue(read_id(r), out u) && u.face != null) { w.Write((byte)1); w.Write(u.face_version); w.sm_write_binary(u.face); }
                else w.Write((byte)0);
            });
            on(d, Msg + 13, (r, w) =>
            {
                int seconds = r.ReadByte() != 0 ? r.ReadInt32() : (int)info_[8];
                door_unlocked_until_ = DateTime.Now.AddSeconds(seconds);
                add_vlog(null, 32); // opened by the server
            });
            on(d, Msg + 14, (r, w) => { if (r.ReadByte() != 0) r.ReadInt32(); });
            on(d, Msg + 15, (r, w) => { modes_ = new byte[3]; sleeping_ = false; });
            on(d, Msg + 16, (r, w) => sleeping_ = true);
            on(d, Msg + 17, (r, w) => range(w, vlogs_.Keys, next_vlog_));
            on(d, Msg + 18, (r, w) =>
            {
                long start = r.ReadInt64(), end = r.ReadInt64();
                check_range(start, end);
                var list = vlogs_.Where(l => l.Key >= start && l.Key < end).ToList();
                w.Write(list.Count);
                foreach (var l in list)
                {
                    w.Write(l.Key);
                    w.sm_write_time32(l.Value.time);
                    w.Write((byte)(l.Value.user.HasValue ? 1 : 0));
                    if (l.Value.user.HasValue) write_id(w, l.Value.user.Value);
                    w.Write(l.Value.status);
                    w.Write((byte)(l.Value.photo != null ? 1 : 0));
                }
            });
            on(d, Msg + 19, (r, w) => delete_range(r, vlogs_));
            on(d, Msg + 20, (r, w) =>
            {
                VLog l;
                if (!vlogs_.TryGetValue(r.ReadInt64(), out l) || l.photo == null) fail(DeviceException.DbRowNotExists);
                w.sm_write_binary(l.photo);
            });
            on(d, Msg + 21, (r, w) =>
            {
                VLog l;
                if (!vlogs_.TryGetValue(r.ReadInt64(), out l) || l.photo == null) fail(DeviceException.DbRowNotExists);
                l.photo = null;
            });
            on(d, Msg + 22, (r, w) => range(w, slogs_.Keys, next_slog_));
            on(d, Msg + 23, (r, w) =>
            {
                long start = r.ReadInt64(), end = r.ReadInt64();
                check_range(start, end);
                var list = slogs_.Where(l => l.Key >= start && l.Key < end).ToList();
                w.Write(list.Count);
                foreach (var l in list)
                {
                    w.Write(l.Key);
                    w.sm_write_time32(l.Value.time);
                    w.Write(l.Value.type);
                    w.Write(l.Value.param);
                }
            });
            on(d, Msg + 24, (r, w) => delete_range(r, slogs_));
            on(d, Msg + 25, (r, w) => w.sm_write_utf16(master_pin_));
            on(d, Msg + 26, (r, w) => { master_pin_ = r.sm_read_utf16(); slog(master_pin_.Length == 0 ? 19 : 16, 0); });
            on(d, Msg + 38, (r, w) => modes_[0] = r.ReadByte());
            on(d, Msg + 39, (r, w) => modes_[1] = r.ReadByte());
            on(d, Msg + 40, (r, w) => modes_[2] = r.ReadByte());
            on(d, Msg + 41, (r, w) => w.Write(info(r.ReadUInt32())));
            on(d, Msg + 42, (r, w) =>
            {
                uint key = r.ReadUInt32();
                info(key);
                info_[key] = r.ReadUInt32();
                slog(14, key);
            });
            on(d, Msg + 43, (r, w) => w.Write(sections_));
            on(d, Msg + 44, (r, w) => sections_ = r.ReadBytes(sections_.Length));
            on(d, Msg + 45, (r, w) => w.Write(bells_));
            on(d, Msg + 46, (r, w) => bells_ = r.ReadBytes(bells_.Length));
            on(d, Msg + 47, (r, w) => led_ = true);
            on(d, Msg + 48, (r, w) => led_ = false);
            on(d, Msg + 49, (r, w) =>
            {
                User u = user(read_id(r));
                w.Write((byte)(u.photo != null ? 1 : 0));
                if (u.photo != null) w.sm_write_binary(u.photo);
            });
            on(d, Msg + 50, (r, w) =>
            {
                long id = read_id(r);
                User u = user(id);
                byte[] photo = r.sm_read_binary();
                u.photo = photo.Length == 0 ? null : photo;
                slog(photo.Length == 0 ? 36 : 35, id);
                w.Write((byte)1);
            });
        }

        uint info(uint key)
        {
            uint v;
            if (!info_.TryGetValue(key, out v)) fail(DeviceException.InvalidParameter);
            return v;
        }

        /// <summary>A log range: the first id held (or the next one when empty) and one past the last.</summary>
        static void range(BinaryWriter w, ICollection<long> ids, long next)
        {
            w.Write(ids.Count == 0 ? next : ids.Min());
            w.Write(next);
        }

        static void delete_range<T>(BinaryReader r, SortedDictionary<long, T> logs)
        {
            long start = r.ReadInt64(), end = r.ReadInt64();
            check_range(start, end);
            foreach (long id in logs.Keys.Where(k => k >= start && k < end).ToList()) logs.Remove(id);
        }

        void on(MessageDispatcher d, uint face_request, Action<BinaryReader, BinaryWriter> body)
        {
            on(d, face_request, face_request | Resp, body);
        }

        void on(MessageDispatcher d, uint request, uint response, Action<BinaryReader, BinaryWriter> body)
        {
            d.register(request, (transport, transaction, message) =>
            {
                var m = new MessageBuilder();
                m.type = response;
                lock (this) body(message.reader, m.writer);
                using (transaction) transaction.send(m);
                Action a = Interlocked.Exchange(ref after_reply_, null);
                if (a != null) a();
            });
        }

        Action after_reply_;
        void after_reply(Action a) { after_reply_ = a; }

        void clear()
        {
            users_.Clear(); vlogs_.Clear(); slogs_.Clear();
            slog(21, 0);
        }

        // ---- jobs and flash ----
        uint new_job(Job j)
        {
            uint id = next_job_++;
            jobs_[id] = j;
            return id;
        }

        /// <summary>Moves a started job on with the time; at its end, seen by a status query, the job does its work once.</summary>
        int tick(Job j)
        {
            if (j.started == null) return 0;
            int progress = (int)Math.Min(100, (DateTime.Now - j.started.Value).TotalMilliseconds / 5);
            if (progress == 100 && !j.done)
            {
                j.done = true;
                if (j.image == null) { clear(); flash_.Clear(); }
                else write_firmware(j);
            }
            return progress;
        }

        void write_firmware(Job j)
        {
            FirmwareMetadata meta;
            try { meta = FirmwareMetadata.from_bytes(j.image); }
            catch (InvalidDataException) { j.err = DeviceException.FirmwareIncompatible; return; }
            for (int pos = 0; pos < j.image.Length; pos += PageSize)
                Array.Copy(j.image, pos, flash_page(pos / PageSize), 0, Math.Min(PageSize, j.image.Length - pos));
            byte[] v;
            if (meta.try_get_section(FirmwareMetadata.VersionTag, out v) && v.Length >= 4)
                version_ = BitConverter.ToUInt32(v, 0) & 0x7FFFFFFF;
        }

        byte[] flash_page(long index)
        {
            byte[] p;
            if (!flash_.TryGetValue(index, out p))
            {
                p = Enumerable.Repeat((byte)0xFF, PageSize + SpareSize).ToArray(); // erased
                flash_[index] = p;
            }
            return p;
        }

        void control_job(BinaryReader r, BinaryWriter w)
        {
            Job j;
            if (!jobs_.TryGetValue(r.ReadUInt32(), out j)) fail(DeviceException.InvalidJobId);
            uint sub = r.ReadUInt32();
            bool is_status = j.image == null ? sub == 1 : sub == 3;
            if (is_status)
            {
                int progress = tick(j);
                w.Write((byte)(j.done ? 1 : 0));
                w.Write(j.err);
                w.Write(progress);
            }
            else if (sub == 1) // a firmware chunk
            {
                int offset = r.ReadInt32(), size = r.ReadInt32();
                if (j.started != null || offset < 0 || size < 0 || size > j.image.Length - offset) fail(DeviceException.InvalidParameter);
                byte[] data = r.ReadBytes(size);
                if (data.Length != size) fail(DeviceException.CommunicationError);
                Array.Copy(data, 0, j.image, offset, size);
                for (int i = 0; i < size; i++) j.got[offset + i] = true;
            }
            else if (sub == 2) // write the image once it arrived whole
            {
                if (j.started != null || j.got.Contains(false)) fail(DeviceException.InvalidOperation);
                j.started = DateTime.Now;
            }
            else fail(DeviceException.InvalidParameter);
        }

        // ---- sessions and notifications ----
        public void add_session(SecureTransport t)
        {
            lock (sessions_) sessions_.Add(t);
            t.on_disconnect += s => { lock (sessions_) sessions_.Remove(s); };
        }

        void notify(uint type, Action<BinaryWriter> body)
        {
            SecureTransport[] all;
            lock (sessions_) all = sessions_.ToArray();
            foreach (var s in all)
            {
                try
                {
                    var m = new MessageBuilder();
                    m.type = Msg + type | Notif;
                    body(m.writer);
                    using (var t = s.create_transaction()) t.send(m);
                }
                catch (Exception e) { Console.WriteLine("notify failed: " + e.Message); }
            }
        }

        /// <summary>A console line: something happening at the device, sent to every session.</summary>
        public void command(string line)
        {
            string[] a = line.Trim('\uFEFF').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return;
            switch (a[0])
            {
                case "face": notify(32, w => w.sm_write_binary(hex(a[1]))); break;
                case "card": notify(33, w => w.sm_write_binary(BitConverter.GetBytes(long.Parse(a[1])))); break;
                case "pin": notify(34, w => w.sm_write_utf8(a[1])); break;
                case "cancel": notify(37, w => { }); break;
                case "approach": notify(1, w => w.Write(3)); break;
                case "verify":
                    long vid;
                    lock (this) vid = add_vlog(a[1] == "-" ? (long?)null : long.Parse(a[1]), a.Length > 2 ? int.Parse(a[2]) : 1);
                    notify(35, w => w.Write(vid));
                    break;
                case "syslog":
                    long sid;
                    lock (this) { sid = next_slog_; slog(int.Parse(a[1]), a.Length > 2 ? long.Parse(a[2]) : 0); }
                    notify(36, w => w.Write(sid));
                    break;
                default: throw new ArgumentException("unknown command " + a[0]);
            }
        }

        static byte[] hex(string s)
        {
            return Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(2 * i, 2), 16)).ToArray();
        }

        /// <summary>Data file lines: "user ID NAME" and "verify USER|- [STATUS]" (a log written at start).</summary>
        public void load(string path)
        {
            foreach (string line in File.ReadAllLines(path))
            {
                string[] a = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (a.Length == 0 || a[0].StartsWith("#")) continue;
                if (a[0] == "user")
                    users_[long.Parse(a[1])] = new User { version = next_version_++, info = user_info(a.Length > 2 ? a[2] : "") };
                else if (a[0] == "verify")
                    add_vlog(a[1] == "-" ? (long?)null : long.Parse(a[1]), a.Length > 2 ? int.Parse(a[2]) : 1);
                else throw new InvalidDataException("bad line in " + path + ": " + line);
            }
        }
    }
}
