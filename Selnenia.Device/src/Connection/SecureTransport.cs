/*
 * Runs a framed message protocol over an ICommunicationPort. A hello exchange first picks a
 * security suite; after that, every message is encrypted and checksummed as the suite requires and
 * routed to a transaction by its tid. Negotiation is a chain of asynchronous callbacks that share
 * message_buffer_, transfer_pos_ and message_len_. Each callback loops until one frame is fully
 * sent or received. The client sends a hello, reads the server hello, sends a hello-done and, for
 * an authenticating suite, reads a 4-byte result; the server does the mirror steps.
 * security_suite_ is set only during negotiation, so negotiation must finish before start or send
 * is used. start then runs one receive loop that hands each message to a waiting transaction or
 * accept handler, or parks it until one asks.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Security.Cryptography;
using Selnenia.Crypto;
using Selnenia.Device.Port;
using Selnenia.Device.Common;

namespace Selnenia.Device.Connection
{
    /// <summary>
    /// Owns the port once constructed: Dispose and the error and disconnect paths close it.
    /// </summary>
    public class SecureTransport : IDisposable
    {
        #region fields

        /// <summary>
        /// The client allocates tids from the lower half of this range and the server from the
        /// upper half. A message with an unknown tid that falls in the peer's half starts a
        /// remote-initiated transaction.
        /// </summary>
        private const uint ClientTidBegin = 0x00000000u;
        private const uint ClientTidEnd = 0x40000000u;

        private const uint ServerTidBegin = 0x40000000u;
        private const uint ServerTidEnd = 0x80000000u;

        /// <summary>
        /// Each handshake frame starts with one of these values, and a receiver that finds a
        /// different first word fails the negotiation. The two auth values form a bare 4-byte
        /// result frame that has no length header.
        /// </summary>
        private const uint ClientHelloMagic = 0x48434D53u;       //'SMCH'
        private const uint ServerHelloMagic = 0x48534D53u;       //'SMSH'
        private const uint ClientHelloDoneMagic = 0x44434D53u;   //'SMCD'

        private const uint AuthSuccessMagic = 0x4B4F5541u;       //'AUOK'
        private const uint AuthFailMagic = 0x52455541u;          //'AUER'
        
        /// <summary>
        /// Suite ids are exchanged as raw uints in the hello frames. In each list, order is
        /// preference order, because the server picks the first entry of its own list that the
        /// client also offers.
        /// </summary>
        private const uint CipherSuite_None                 = 0x00000000u; //'NONE'
        private const uint CipherSuite_AesSmall_Crc64       = 0x00000001u; //'0001'
        private const uint CipherSuite_Crc64                = 0x00000002u; //'0002'
        private const uint EcAuth_AesSmall_Crc64            = 0x00010001u; //'1.1'

        /// <summary>
        /// Default list: only the two AES-based suites, so a peer offering only plain or
        /// checksum-only suites fails negotiation.
        /// </summary>
        public static readonly uint[] CipherList_SecureOnly = new uint[]{
            EcAuth_AesSmall_Crc64,
            CipherSuite_AesSmall_Crc64
        };

        public static readonly uint[] CipherList_All = new uint[]{
            EcAuth_AesSmall_Crc64,
            CipherSuite_AesSmall_Crc64,
            CipherSuite_Crc64,
            CipherSuite_None
        };

        public static readonly uint[] CipherList_PlainText = new uint[]{
            CipherSuite_None
        };

        /// <summary>
        /// Idle limit in milliseconds, passed as the due time to the alive-check timer (180000 ms
        /// is three minutes). Changing it takes effect the next time the timer is rearmed.
        /// </summary>
        int check_alive_interval_ = 180000;
        /// <summary>
        /// Read during both client and server negotiation; assigning a new list afterward does not
        /// change an already selected suite.
        /// </summary>
        uint[] cipher_list_ = CipherList_SecureOnly;

        /// <summary>
        /// message_buffer_, transfer_pos_ and message_len_ describe the one frame currently in
        /// flight, first for negotiation and later for the receive loop. transfer_pos_ counts the
        /// bytes already moved, and message_len_ is the full frame length including its header.
        /// </summary>
        ICommunicationPort port_;
        /// <summary>
        /// monitor_ guards transactions_, the three state flags and the remote-transaction fields.
        /// send_lock_ only serialises outgoing packets, so a slow send never blocks message
        /// dispatch.
        /// </summary>
        object monitor_ = new object();
        SecuritySuite security_suite_;
        byte[] message_buffer_;
        object send_lock_ = new object();
        int transfer_pos_;
        int message_len_;
        /// <summary>
        /// The local range is where create_transaction allocates tids. The remote range decides
        /// which unknown tids count as new remote transactions.
        /// </summary>
        uint local_tid_begin_, local_tid_end_, local_tid_;
        uint remote_tid_begin_, remote_tid_end_;
        byte[] crypto_key_;
        string logon_name_, logon_credential_;
        ILogonProvider logon_provider_;

        /// <summary>
        /// Maps each live tid to its transaction. Entries come from create_transaction,
        /// add_transaction and remote-initiated messages, and leave through remove_transaction.
        /// </summary>
        Dictionary<uint, SecureTransaction> transactions_ = new Dictionary<uint, SecureTransaction>();

        bool disposed_;
        bool disconnected_;
        bool started_;

        /// <summary>
        /// One-shot accept handler, cleared when it fires. remote_transaction_message_ holds at
        /// most one parked remote message; while it is parked the receive loop stays paused until
        /// begin_accept_transaction takes it.
        /// </summary>
        RemoteTransactionHandler remote_transaction_handler_;
        MessageParser remote_transaction_message_;
        /// <summary>
        /// One-shot timer: it is only ever given an infinite period, so it fires once per arming.
        /// Each receive start rearms it.
        /// </summary>
        System.Threading.Timer alivecheck_timer_;
        string remote_peer_type_;

        /* error, disconnection handlers are fixed
         * once registered, they are not removed from the transport object.
         * Remove specific handler from the on_error/on_disconnect delegate
         * in the handler function.
         * COMMENT 2011/11/16 : expand to multiple handlers.
         */
        ErrorHandler error_delegate_;
        /// <summary>
        /// Both delegates are multicast and are built without locks through the on_error and
        /// on_disconnect accessors.
        /// </summary>
        DisconnectionHandler disconnected_delegate_;
        #endregion

        #region properties
        public int check_alive_interval
        {
            get { return check_alive_interval_; }
            set { check_alive_interval_ = value; }
        }
        public uint[] cipher_list
        {
            get { return cipher_list_; }
            set { cipher_list_ = value; }
        }
        public bool allow_insecure_connection
        {
            // Compares references, so this is true only when the exact CipherList_All array is
            // assigned, not an equal copy of it.
            get { return cipher_list == CipherList_All; }
            // Assigning false replaces any custom list with CipherList_SecureOnly.
            set { cipher_list = value ? CipherList_All : CipherList_SecureOnly; }
        }
        #endregion
      
        #region constructors
        public SecureTransport(ICommunicationPort port)
        {
            port_ = port;

            disposed_ = false;
            disconnected_ = false;
            started_ = false;

            crypto_key_ = null;
            
            // Created with no due time, so it stays idle until a negotiation or
            // begin_receive_message arms it.
            alivecheck_timer_ = new System.Threading.Timer(checkalive_expired);
        }
        /// <summary>
        /// The key is used by the plain AES suite. The EcAuth suite replaces it with a key derived
        /// from its shared secret.
        /// </summary>
        public SecureTransport(ICommunicationPort port, byte[] crypto_key)
            : this(port)
        {
            crypto_key_ = crypto_key;
        }
        /// <summary>
        /// Wraps the socket in a NetworkCommunicationPort, so disposing the transport closes the
        /// socket.
        /// </summary>
        public SecureTransport(Socket socket)
            : this(new NetworkCommunicationPort(socket))
        {
        }
        public SecureTransport(Socket socket, byte[] crypto_key)
            : this(new NetworkCommunicationPort(socket), crypto_key)
        {
        }
        #endregion

        public string remote_peer_type
        {
            get { return remote_peer_type_; }
        }

        public ICommunicationPort port
        {
            get { return port_; }
        }

        public byte[] crypto_key
        {
            get { return crypto_key_; }
            set { crypto_key_ = value; }
        }

        public string logon_name
        {
            get { return logon_name_; }
            set { logon_name_ = value; }
        }

        public string logon_credential
        {
            get { return logon_credential_; }
            set { logon_credential_ = value; }
        }

        public ILogonProvider logon_provider
        {
            get { return logon_provider_; }
            set { logon_provider_ = value; }
        }

        /* the receive buffer grows with the data actually received,
         * not with the length announced in the message header. */
        private void grow_message_buffer()
        {
            // Grows only when the buffer is full and the announced length is still larger. The new
            // size is double the old one, capped at message_len_. Example: an 8-byte buffer and an
            // announced length of 100 grow to 16, 32, 64 and finally 100 as each fills.
            if (message_buffer_.Length < message_len_ && transfer_pos_ == message_buffer_.Length)
            {
                // The long arithmetic keeps 2 * Length from overflowing int before the cap is
                // applied.
                byte[] npb = new byte[(int)Math.Min((long)message_len_, 2L * message_buffer_.Length)];
                for (int i = 0; i < transfer_pos_; i++)
                    npb[i] = message_buffer_[i];
                message_buffer_ = npb;
            }
        }

        /// <summary>
        /// Creates the suite for a negotiated id and throws MessageTransportException for an id it
        /// does not know. The caller's callback catch passes that exception to the negotiation
        /// handler.
        /// </summary>
        private void select_cipher(uint id)
        {
            switch(id)
            {
                case EcAuth_AesSmall_Crc64:
                    security_suite_ = new SecuritySuite_EcAuth_AesSmall_Crc64();
                    break;
                case CipherSuite_AesSmall_Crc64:
                    security_suite_ = new SecuritySuite_AesSmall_Crc64();
                    break;
                case CipherSuite_Crc64:
                    security_suite_ = new SecuritySuite_Crc64();
                    break;
                case CipherSuite_None:
                    security_suite_ = new SecuritySuite_None();
                    break;
                default:
                    throw new MessageTransportException("Security suite could not be negotiated");
            }
            // These settings are read once, here; assigning new values to crypto_key or the logon
            // properties afterward does not reach this suite.
            security_suite_.key = crypto_key_;
            security_suite_.logon_name = logon_name_;
            security_suite_.logon_credential = logon_credential_;
            security_suite_.logon_provider = logon_provider_;
        }

        #region negotiation
        public void begin_negotiate_client(NegotiationCompleteHandler handler)
        {
            // Arms the alive check, so a peer that stalls the handshake for check_alive_interval
            // ms is treated as disconnected.
            alivecheck_timer_.Change(check_alive_interval_, Timeout.Infinite);
            
            local_tid_begin_ = ClientTidBegin;
            local_tid_end_ = ClientTidEnd;
            remote_tid_begin_ = ServerTidBegin;
            remote_tid_end_ = ServerTidEnd;
            // The first tid this side allocates is the start of its own range.
            local_tid_ = local_tid_begin_;
            
            MemoryStream ms = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(ms);
            
            writer.Write(ClientHelloMagic);
            // Length placeholder at bytes 4..7, patched once the whole frame size is known.
            writer.Write(0u);       /* updated later */
            
            // The cipher count is written as an int, followed by one uint per id, in preference
            // order.
            writer.Write(cipher_list.Length);
            foreach (uint c in cipher_list)
                writer.Write(c);
            
            SerializeUtil.sm_write_utf8(writer, "PC" /* peer type */);

            message_buffer_ = ms.ToArray();
            message_len_ = message_buffer_.Length;
            transfer_pos_ = 0;

            // Little-endian total length, including the 8-byte header. Example: a 30-byte hello
            // stores 1E 00 00 00.
            message_buffer_[4] = (byte)(message_len_ >> 0);
            message_buffer_[5] = (byte)(message_len_ >> 8);
            message_buffer_[6] = (byte)(message_len_ >> 16);
            message_buffer_[7] = (byte)(message_len_ >> 24);
            
            // The handler is carried as AsyncState through every negotiation callback until one of
            // them finally invokes it.
            port_.BeginSend(message_buffer_, 0, message_len_, on_client_hello_send, handler);
        }

        /// <summary>
        /// Repeats BeginSend on the unsent tail until the whole hello is written, then starts
        /// reading the server's 8-byte header.
        /// </summary>
        void on_client_hello_send(IAsyncResult ar)
        {
            try
            {
                transfer_pos_ += port_.EndSend(ar);
                if (transfer_pos_ < message_len_)
                {
                    port_.BeginSend(message_buffer_, transfer_pos_,
                        (message_len_ - transfer_pos_), on_client_hello_send, ar.AsyncState);
                    return;
                }
                // The hello buffer is always at least 8 bytes, so it is reused as the header
                // buffer.
                if(message_buffer_ == null || message_buffer_.Length < 8)
                    message_buffer_ = new byte[8];
                transfer_pos_ = 0;

                port_.BeginReceive(message_buffer_, 0, 8, on_server_hello_header_received, ar.AsyncState);
            }
            catch (Exception e)
            {
                try { ((NegotiationCompleteHandler)ar.AsyncState)(this, e); }
                catch { }
            }
        }

        /// <summary>
        /// Collects the 8-byte server hello header: magic at bytes 0..3 and the total length at
        /// 4..7.
        /// </summary>
        void on_server_hello_header_received(IAsyncResult ar)
        {
            try
            {
                int transferred = port_.EndReceive(ar);

                // Zero bytes means the peer closed the connection.
                if (transferred == 0)
                {
                    client_disconnected_during_negotiation(
                        (NegotiationCompleteHandler)ar.AsyncState);
                    return;
                }
                transfer_pos_ += transferred;

                if (transfer_pos_ < 8)
                {
                    port_.BeginReceive(message_buffer_, transfer_pos_,
                        (8 - transfer_pos_), on_server_hello_header_received, ar.AsyncState);
                    return;
                }
                // Little-endian decode. A high byte of 0x80 or more gives a negative length, which
                // fails the check below. Example: 20 00 00 00 gives 32.
                message_len_ = (
                    (message_buffer_[4] << 0)
                    | (message_buffer_[5] << 8)
                    | (message_buffer_[6] << 16)
                    | (message_buffer_[7] << 24));

                // The length must at least cover the header it is part of.
                if (message_len_ < 8)
                {
                    communication_error_during_negotiation(
                        (NegotiationCompleteHandler)ar.AsyncState);
                    return;
                }
                // The body is read into the same buffer after the header, so transfer_pos_ is 8
                // here and the header bytes stay in place for parsing.
                continue_receive_server_hello_body((NegotiationCompleteHandler)ar.AsyncState);
            }
            catch (Exception e)
            {
                try { ((NegotiationCompleteHandler)ar.AsyncState)(this, e); }
                catch { }
            }
        }

        /// <summary>
        /// Adds each body chunk and hands back to continue_receive_server_hello_body, which decides
        /// whether to read more or parse.
        /// </summary>
        void on_receive_server_hello_body(IAsyncResult ar)
        {
            try
            {
                int transferred = port_.EndReceive(ar);

                if (transferred == 0)
                {
                    client_disconnected_during_negotiation(
                        (NegotiationCompleteHandler)ar.AsyncState);
                    return;
                }
                transfer_pos_ += transferred;

                continue_receive_server_hello_body((NegotiationCompleteHandler)ar.AsyncState);
            }
            catch (Exception e)
            {
                try { ((NegotiationCompleteHandler)ar.AsyncState)(this, e); }
                catch { }
            }
        }

        /// <summary>
        /// Reads until message_len_ bytes are present, growing the buffer in steps, then parses. It
        /// is called only from inside the callbacks' try blocks, so a parse error such as reading
        /// past the frame reaches the handler as an exception.
        /// </summary>
        void continue_receive_server_hello_body(NegotiationCompleteHandler handler)
        {
            if (transfer_pos_ < message_len_)
            {
                grow_message_buffer();
                port_.BeginReceive(message_buffer_, transfer_pos_,
                    (Math.Min(message_len_, message_buffer_.Length) - transfer_pos_),
                    on_receive_server_hello_body, handler);
            }
            else
            {
                // The reader covers exactly message_len_ bytes, so any read past the frame throws
                // instead of picking up stale buffer content.
                BinaryReader reader = new BinaryReader(
                    new MemoryStream(message_buffer_, 0, message_len_, false));

                if (reader.ReadUInt32() != ServerHelloMagic)
                {
                    communication_error_during_negotiation(handler);
                    return;
                }
                // The length was already used to frame the message and is not needed again.
                reader.ReadUInt32(); /* skip length */

                // The server's choice is accepted only if it appears in this side's own
                // cipher_list.
                uint cipher = reader.ReadUInt32();
                if (!cipher_list.Contains(cipher))
                {
                    try { handler(this, new MessageTransportException(
                        "Initial negotiation failed : none of " +
                        "available security suites is supported by client.")); }
                    catch { }
                    return;
                }
                select_cipher(cipher);

                // For the EcAuth suite this nonce is the server's public key.
                security_suite_.server_nonce = SerializeUtil.sm_read_binary(reader);
                remote_peer_type_ = SerializeUtil.sm_read_utf8(reader);
                // The client nonce has to be created after server_nonce is set, because the EcAuth
                // suite builds it from the server's public key.
                security_suite_.create_client_nonce();

                MemoryStream ms = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(ms);

                writer.Write(ClientHelloDoneMagic);
                writer.Write(0u); /* updated later */

                // Suites without nonces send an empty binary field, so the frame layout stays the
                // same.
                SerializeUtil.sm_write_binary(writer, security_suite_.client_nonce ?? new byte[0]);

                message_buffer_ = ms.ToArray();
                message_len_ = message_buffer_.Length;

                // Patches the real length into the placeholder, as in the client hello.
                message_buffer_[4] = (byte)(message_len_ >> 0);
                message_buffer_[5] = (byte)(message_len_ >> 8);
                message_buffer_[6] = (byte)(message_len_ >> 16);
                message_buffer_[7] = (byte)(message_len_ >> 24);

                transfer_pos_ = 0;

                // After this send completes, both nonces are known on both sides.
                port_.BeginSend(message_buffer_, 0, message_len_,
                    on_client_hello_done_send, handler);
            }
        }

        /// <summary>
        /// Finishes sending hello-done, then builds crypto and checksum. Without authentication,
        /// negotiation completes here; otherwise the 4-byte logon result is awaited first.
        /// </summary>
        void on_client_hello_done_send(IAsyncResult ar)
        {
            try
            {
                transfer_pos_ += port_.EndSend(ar);
                if (transfer_pos_ < message_len_)
                {
                    port_.BeginSend(message_buffer_, transfer_pos_,
                        (message_len_ - transfer_pos_), on_client_hello_done_send, ar.AsyncState);
                    return;
                }
                /* at this point, negotiation is assumed successful. 
                 * A successful negotiation result will be received from the server. */

                security_suite_.create_crypto();
                // Run only now that both nonces exist; the AES suite derives its IV from both of
                // them.
                security_suite_.create_checksum();

                // Only EcAuth reports true here, so it is the only suite that waits for a result
                // frame.
                if (security_suite_.has_authentication)
                {
                    // The result frame is a bare 4-byte word with no length header.
                    message_buffer_ = new byte[4];
                    transfer_pos_ = 0;

                    port_.BeginReceive(message_buffer_, transfer_pos_,
                        (message_buffer_.Length - transfer_pos_),
                        on_logon_response_received, ar.AsyncState);
                }
                else
                {
                    // A null error tells the handler that negotiation succeeded.
                    try { ((NegotiationCompleteHandler)ar.AsyncState)(this, null); }
                    catch { }
                }
            }
            catch (Exception e)
            {
                try { ((NegotiationCompleteHandler)ar.AsyncState)(this, e); }
                catch { }
            }
        }

        /// <summary>
        /// Collects exactly 4 result bytes and reports success only when they equal the success
        /// value.
        /// </summary>
        void on_logon_response_received(IAsyncResult ar)
        {
            try
            {
                int transferred = port_.EndReceive(ar);
                if (transferred == 0)
                {
                    client_disconnected_during_negotiation(
                        (NegotiationCompleteHandler)ar.AsyncState);
                    return;
                }
                transfer_pos_ += transferred;
                // Keeps reading until all 4 bytes have arrived.
                if (transfer_pos_ != message_buffer_.Length)
                {
                    port_.BeginReceive(message_buffer_, transfer_pos_,
                        (message_buffer_.Length - transfer_pos_),
                        on_logon_response_received, ar.AsyncState);
                    return;
                }

                // Little-endian decode. Any value other than the success word, including the
                // failure word, becomes LogonFailureExcepton.
                uint result = (uint)(
                    message_buffer_[0] << 0 |
                    message_buffer_[1] << 8 |
                    message_buffer_[2] << 16 |
                    message_buffer_[3] << 24);

                if (result == AuthSuccessMagic)
                {
                    try { ((NegotiationCompleteHandler)ar.AsyncState)(this, null); }
                    catch { }
                }
                else
                {
                    try { ((NegotiationCompleteHandler)ar.AsyncState)
                        (this, new LogonFailureExcepton()); }
                    catch { }
                }
            }
            catch (Exception e)
            {
                try { ((NegotiationCompleteHandler)ar.AsyncState)(this, e); }
                catch { }
            }
        }
        #endregion

        #region negotiation_server
        /// <summary>
        /// Server side of the handshake: it takes the upper tid range and waits for the client
        /// hello.
        /// </summary>
        public void begin_negotiate_server(NegotiationCompleteHandler handler)
        {
            alivecheck_timer_.Change(check_alive_interval_, Timeout.Infinite);
            
            local_tid_begin_ = ServerTidBegin;
            local_tid_end_ = ServerTidEnd;
            remote_tid_begin_ = ClientTidBegin;
            remote_tid_end_ = ClientTidEnd;
            local_tid_ = local_tid_begin_;

            // Reuses an existing buffer if it is large enough; only 8 header bytes are read at
            // first.
            if (message_buffer_ == null || message_buffer_.Length < 8)
                message_buffer_ = new byte[8];
            transfer_pos_ = 0;
            port_.BeginReceive(message_buffer_, 0, 8, on_client_hello_header_received, handler);
        }
        /// <summary>
        /// Gathers the 8-byte client hello header the same way the client gathers the server's.
        /// </summary>
        void on_client_hello_header_received(IAsyncResult ar)
        {
            try
            {
                int transferred = port_.EndReceive(ar);

                if (transferred == 0)
                {
                    client_disconnected_during_negotiation(
                        (NegotiationCompleteHandler)ar.AsyncState);
                    return;
                }
                transfer_pos_ += transferred;

                if (transfer_pos_ < 8)
                {
                    port_.BeginReceive(message_buffer_, transfer_pos_,
                        (8 - transfer_pos_), on_client_hello_header_received, ar.AsyncState);
                    return;
                }
                // Little-endian length, including the header; a negative or short value is
                // rejected next.
                message_len_ = (
                    (message_buffer_[4] << 0)
                    | (message_buffer_[5] << 8)
                    | (message_buffer_[6] << 16)
                    | (message_buffer_[7] << 24));

                if (message_len_ < 8)
                {
                    communication_error_during_negotiation(
                        (NegotiationCompleteHandler)ar.AsyncState);
                    return;
                }
                continue_receive_client_hello_body((NegotiationCompleteHandler)ar.AsyncState);
            }
            catch (Exception e)
            {
                try { ((NegotiationCompleteHandler)ar.AsyncState)(this, e); }
                catch { }
            }
        }

        /// <summary>
        /// Completes the client hello body, then chooses a suite and sends the server hello.
        /// </summary>
        void continue_receive_client_hello_body(NegotiationCompleteHandler handler)
        {
            if (transfer_pos_ < message_len_)
            {
                grow_message_buffer();
                port_.BeginReceive(message_buffer_, transfer_pos_,
                    (Math.Min(message_len_, message_buffer_.Length) - transfer_pos_),
                    on_receive_client_hello_body, handler);
            }
            else
            {
                BinaryReader reader = new BinaryReader(
                    new MemoryStream(message_buffer_, 0, message_len_, false));

                if (reader.ReadUInt32() != ClientHelloMagic)
                {
                    communication_error_during_negotiation(handler);
                    return;
                }
                reader.ReadUInt32(); /* skip length */

                int cipher_count = reader.ReadInt32();
                // After 12 bytes of magic, length and count, each id takes 4 bytes, which bounds
                // the count by the frame size. Example: message_len_ 28 allows at most 4 ids. A
                // negative count is also rejected.
                if (cipher_count < 0 || cipher_count > (message_len_ - 12) / 4)
                {
                    communication_error_during_negotiation(handler);
                    return;
                }
                // This local array holds the client's offer and hides the property;
                // this.cipher_list below is this side's own list.
                uint[] cipher_list = new uint[cipher_count];
                for (int i = 0; i < cipher_list.Length; i++)
                    cipher_list[i] = reader.ReadUInt32();
                remote_peer_type_ = SerializeUtil.sm_read_utf8(reader);

                uint? selected_cipher = null;
                // Walks this side's list in order, so its preference wins. Example: a SecureOnly
                // server and a client offering AES and None selects AES.
                foreach (uint cipher in this.cipher_list)
                {
                    if(cipher_list.Contains(cipher))
                    {
                        selected_cipher = cipher;
                        break;
                    }
                }
                // No common suite: the handler gets an exception and nothing more is sent.
                if(!selected_cipher.HasValue)
                {
                    try { handler(this, new MessageTransportException(
                        "Initial negotiation failed : none of " +
                        "available security suites is supported by client.")); }
                    catch { }
                    return;
                }
                select_cipher(selected_cipher.Value);
                // Creates the server nonce before the reply is built, because the reply carries
                // it.
                security_suite_.create_server_nonce();

                MemoryStream ms = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(ms);
                
                writer.Write(ServerHelloMagic);
                writer.Write(0u); /* updated later */
                // Echoes the single chosen id; the client checks it against its own list.
                writer.Write(selected_cipher.Value);
                SerializeUtil.sm_write_binary(writer, security_suite_.server_nonce ?? new byte[0]);
                SerializeUtil.sm_write_utf8(writer, "PC");
                
                // The header's length bytes are patched in once the frame size is known.
                message_buffer_ = ms.ToArray();
                message_len_ = message_buffer_.Length;
                message_buffer_[4] = (byte)((message_len_ >> 0) & 0xFF);
                message_buffer_[5] = (byte)((message_len_ >> 8) & 0xFF);
                message_buffer_[6] = (byte)((message_len_ >> 16) & 0xFF);
                message_buffer_[7] = (byte)((message_len_ >> 24) & 0xFF);
                transfer_pos_ = 0;

                // After the send completes, on_server_hello_send waits for the client's
                // hello-done.
                port_.BeginSend(message_buffer_, 0, message_len_, on_server_hello_send, handler);
            }
        }

        void on_receive_client_hello_body(IAsyncResult ar)
        {
            try
            {
                int transferred = port_.EndReceive(ar);
                
                if (transferred == 0)
                {
                    client_disconnected_during_negotiation(
                        (NegotiationCompleteHandler)ar.AsyncState);
                    return;
                }
                transfer_pos_ += transferred;

                continue_receive_client_hello_body((NegotiationCompleteHandler)ar.AsyncState);
            }
            catch (Exception e)
            {
                try { ((NegotiationCompleteHandler)ar.AsyncState)(this, e); }
                catch { }
            }
        }

        /// <summary>
        /// Finishes sending the server hello, then reads the hello-done header into the buffer,
        /// which is large enough to reuse.
        /// </summary>
        void on_server_hello_send(IAsyncResult ar)
        {
            try
            {
                transfer_pos_ += port_.EndSend(ar);
                if (transfer_pos_ < message_len_)
                {
                    port_.BeginSend(message_buffer_, transfer_pos_,
                        (message_len_ - transfer_pos_), on_server_hello_send, ar.AsyncState);
                    return;
                }

                if (message_buffer_ == null || message_buffer_.Length < 8)
                    message_buffer_ = new byte[8];

                transfer_pos_ = 0;
                port_.BeginReceive(message_buffer_, 0, 8, on_client_hello_done_header_received, ar.AsyncState);
            }
            catch (Exception e)
            {
                try { ((NegotiationCompleteHandler)ar.AsyncState)(this, e); }
                catch { }
            }
        }

        /// <summary>
        /// Gathers the hello-done header. The length decode uses + instead of |, which gives the
        /// same result because the shifted bytes do not overlap.
        /// </summary>
        void on_client_hello_done_header_received(IAsyncResult ar)
        {
            try
            {
                int transferred = port_.EndReceive(ar);
                if (transferred == 0)
                {
                    client_disconnected_during_negotiation(
                        (NegotiationCompleteHandler)ar.AsyncState);
                    return;
                }
                transfer_pos_ += transferred;

                if (transfer_pos_ < 8)
                {
                    port_.BeginReceive(message_buffer_, transfer_pos_,
                        (8 - transfer_pos_), on_client_hello_done_header_received, ar.AsyncState);
                    return;
                }
                message_len_ = (message_buffer_[4] +
                    (message_buffer_[5] << 8)
                    + (message_buffer_[6] << 16)
                    + (message_buffer_[7] << 24));

                // The length must at least cover the 8-byte header.
                if (message_len_ < 8)
                {
                    communication_error_during_negotiation(
                        (NegotiationCompleteHandler)ar.AsyncState);
                    return;
                }

                continue_receive_client_hello_done_body((NegotiationCompleteHandler)ar.AsyncState);
            }
            catch (Exception e)
            {
                try { ((NegotiationCompleteHandler)ar.AsyncState)(this, e); }
                catch { }
            }
        }

        /// <summary>
        /// Parses hello-done, authenticates, builds crypto and checksum, then sends a logon result
        /// if the suite produces one.
        /// </summary>
        void continue_receive_client_hello_done_body(NegotiationCompleteHandler handler)
        {
            if (transfer_pos_ < message_len_)
            {
                grow_message_buffer();
                port_.BeginReceive(message_buffer_, transfer_pos_,
                    (Math.Min(message_len_, message_buffer_.Length) - transfer_pos_),
                    on_receive_client_hello_done_body, handler);
            }
            else
            {
                BinaryReader reader =
                    new BinaryReader(new MemoryStream(message_buffer_, 0, message_len_, false));

                if (reader.ReadUInt32() != ClientHelloDoneMagic)
                {
                    communication_error_during_negotiation(handler);
                    return;
                }
                reader.ReadUInt32(); /* skip length */

                // For EcAuth this field packs the encrypted secret, the logon name and the tag.
                security_suite_.client_nonce = SerializeUtil.sm_read_binary(reader);
                // Suites without authentication leave auth_succeeded null.
                security_suite_.authenticate();

                // Null counts as success here. Crypto and checksum are built for suites without
                // authentication and for a successful logon, and skipped after a failed one.
                if (security_suite_.auth_succeeded ?? true)
                {
                    security_suite_.create_crypto();
                    security_suite_.create_checksum();
                }

                /* at this point, negotiation is assumed successful. 
                 * A successful negotiation result will be sent to the client.*/

                if( security_suite_.auth_succeeded.HasValue )
                {
                    // A bare 4-byte result word, which the client reads in
                    // on_logon_response_received.
                    message_buffer_ = new byte[4];
                    transfer_pos_ = 0;

                    // Sent as little-endian, which matches the client's decode.
                    uint result = security_suite_.auth_succeeded.Value ?
                        AuthSuccessMagic : AuthFailMagic;
                    message_buffer_[0] = (byte)(result);
                    message_buffer_[1] = (byte)(result >> 8);
                    message_buffer_[2] = (byte)(result >> 16);
                    message_buffer_[3] = (byte)(result >> 24);

                    port_.BeginSend(message_buffer_, transfer_pos_,
                        (message_buffer_.Length - transfer_pos_), on_send_logon_result,
                        handler);
                }
                else
                {
                    // No authentication means no result frame, so negotiation completes at once.
                    try { handler(this, null); }
                    catch { }
                }
            }
        }


        /// <summary>
        /// Finishes sending the result word. After a failed logon the handler is told only once the
        /// failure word is fully written.
        /// </summary>
        void on_send_logon_result(IAsyncResult ar)
        {
            try
            {
                int transferred = port_.EndSend(ar);
                if (transferred == 0)
                {
                    client_disconnected_during_negotiation(
                        (NegotiationCompleteHandler)ar.AsyncState);
                    return;
                }
                // Loops until all 4 bytes are sent.
                transfer_pos_ += transferred;
                if (transfer_pos_ != message_buffer_.Length)
                {
                    port_.BeginSend(message_buffer_, transfer_pos_,
                        (message_buffer_.Length - transfer_pos_),
                        on_send_logon_result, ar.AsyncState);
                    return;
                }
                // Always has a value here, because this callback runs only on the branch that
                // checked HasValue.
                if (security_suite_.auth_succeeded.Value)
                {
                    try { ((NegotiationCompleteHandler)ar.AsyncState)(this, null); }
                    catch { }
                }
                else
                {
                    try { ((NegotiationCompleteHandler)ar.AsyncState)
                        (this, new LogonFailureExcepton()); }
                    catch { }
                }
            }
            catch (Exception e)
            {
                try { ((NegotiationCompleteHandler)ar.AsyncState)(this, e); }
                catch { }
            }
        }

        void on_receive_client_hello_done_body(IAsyncResult ar)
        {
            try
            {
                int transferred = port_.EndReceive(ar);

                if (transferred == 0)
                {
                    client_disconnected_during_negotiation(
                        (NegotiationCompleteHandler)ar.AsyncState);
                    return;
                }
                transfer_pos_ += transferred;

                continue_receive_client_hello_done_body((NegotiationCompleteHandler)ar.AsyncState);
            }
            catch (Exception e)
            {
                try { ((NegotiationCompleteHandler)ar.AsyncState)(this, e); }
                catch { }
            }
        }
        #endregion

        /// <summary>
        /// Turns an asynchronous negotiation into a blocking call: on_complete records the outcome
        /// and wakes every thread blocked in wait.
        /// </summary>
        class Synchronous
        {
            bool completed_ = false;
            Exception error_ = null;
            object monitor_ = new object();

            /// <summary>
            /// Passed as the NegotiationCompleteHandler; it stores the error, which is null on
            /// success.
            /// </summary>
            public void on_complete(SecureTransport transport, Exception error)
            {
                lock (monitor_)
                {
                    completed_ = true;
                    error_ = error;
                    Monitor.PulseAll(monitor_);
                }
            }

            /// <summary>
            /// Blocks until on_complete runs or the deadline passes. On timeout it throws
            /// IOException, but the negotiation callbacks are not cancelled and keep running.
            /// </summary>
            public void wait(int timeout)
            {
                int start = Environment.TickCount;
                // Example: a timeout of 5000 with TickCount at 1000 sets the deadline to 6000.
                // Waking at 4000 leaves 2000 ms to wait.
                int timeout_tick = start + timeout;

                lock (monitor_)
                {
                    while (!completed_)
                    {
                        int wait_time = timeout_tick - Environment.TickCount;
                        if (wait_time <= 0)
                            throw new IOException("Device did not respond in a timely fashion.");
                        // A wake-up does not prove completion, so the loop rechecks completed_ and
                        // recomputes the remaining time.
                        Monitor.Wait(monitor_, wait_time);
                    }
                }
                // Rethrows the negotiation error on the calling thread.
                if (error_ != null)
                    throw error_;
            }
        }

        /// <summary>
        /// Blocks for up to timeout ms while the client handshake runs.
        /// </summary>
        public void negotiate_client(int timeout)
        {
            Synchronous s = new Synchronous();
            begin_negotiate_client(s.on_complete);
            s.wait(timeout);
        }
        /// <summary>
        /// Blocks for up to timeout ms while the server handshake runs.
        /// </summary>
        public void negotiate_server(int timeout)
        {
            Synchronous s = new Synchronous();
            begin_negotiate_server(s.on_complete);
            s.wait(timeout);
        }
        /// <summary>
        /// Client negotiation with a 5000 ms limit.
        /// </summary>
        public void negotiate_client()
        {
            negotiate_client(5000);
        }

        #region - communication -

        /// <summary>
        /// Starts the receive loop once; later calls return without effect.
        /// </summary>
        public void start()
        {
            lock (monitor_)
            {
                if (started_)
                    return;
                started_ = true;
            }
            // Runs outside the lock, because it rearms the timer and starts port I/O.
            begin_receive_message();
        }

        /// <summary>
        /// Allocates the next local tid and registers a transaction under it. It throws if
        /// disposed, and throws from Dictionary.Add if that tid is still in use, in which case
        /// nothing is registered.
        /// </summary>
        public SecureTransaction create_transaction()
        {
            SecureTransaction transaction = new SecureTransaction();
            uint tid;
            lock (monitor_)
            {
                if (disposed_)
                    throw new ObjectDisposedException("SecureTransport");
                // Post-increment, then wrap. Example on the client: after tid 0x3FFFFFFF is handed
                // out, the next tid is 0 again.
                tid = local_tid_++;
                if (local_tid_ == local_tid_end_)
                    local_tid_ = local_tid_begin_;
                transactions_.Add(tid, transaction);
                transaction.transport_ = this;
                transaction.tid_ = tid;
            }
            return transaction;
        }

        /// <summary>
        /// Dictionary.Add throws if the tid is already registered.
        /// </summary>
        internal void add_transaction(SecureTransaction transaction, uint tid)
        {
            lock (monitor_)
            {
                transactions_.Add(tid, transaction);
            }
        }

        /// <summary>
        /// Unregisters a transaction. A parked message is dropped and the receive loop resumed; a
        /// waiting handler is called with a null message.
        /// </summary>
        internal void remove_transaction(SecureTransaction transaction)
        {
            ReceiveHandler handler = null;
            lock (monitor_)
            {
                // An unknown tid makes this a no-op, so a second removal does nothing.
                if (!transactions_.Remove(transaction.tid_))
                    return;
                // A parked message means the receive loop is paused for this transaction, so
                // dropping it has to restart the loop.
                if (transaction.received_message_ != null)
                {
                    transaction.received_message_ = null;
                    begin_receive_message(); /* remove pending packet from port */
                }
                if(transaction.receive_handler_ != null)
                {
                    handler = transaction.receive_handler_;
                    transaction.receive_handler_ = null;
                }
            }
            // Called outside the lock, so the handler can call back into the transport.
            if(handler != null)
            {
                try { handler(transaction, null); }
                catch { }
            }
        }

        /// <summary>
        /// Builds one packet as a 4-byte length followed by the body and checksum (encrypted when
        /// the suite has crypto), then writes it synchronously.
        /// </summary>
        internal void send(MessageBuilder message)
        {
            lock (send_lock_)
            {
                MemoryStream ms = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(ms);
                // Little-endian length placeholder, overwritten below once the packet size is
                // known.
                writer.Write(0U); /* reserve space for length of message */

                Stream message_stream = ms;
                CryptoStream crypto_stream = null;

                // Encryption uses the current encryptor_iv, which chains from the previous packet.
                if (security_suite_.crypto != null)
                {
                    crypto_stream = new CryptoStream(message_stream,
                        security_suite_.crypto.CreateEncryptor(
                        security_suite_.key, security_suite_.encryptor_iv), CryptoStreamMode.Write);
                    message_stream = crypto_stream;
                }

                byte[] message_body = message.get_bytes();
                message_stream.Write(message_body, 0, message_body.Length);

                // The checksum covers the plaintext body and is written after it, inside the
                // encrypted stream.
                if (security_suite_.checksum != null)
                {
                    byte[] cs = security_suite_.checksum.calculate(message_body, 0, message_body.Length);
                    message_stream.Write(cs, 0, cs.Length);
                }

                // FlushFinalBlock writes the padded last block. Example: 28 bytes of body plus
                // checksum pad to 32, so the length prefix holds 36.
                message_stream.Flush();
                if (crypto_stream != null)
                    crypto_stream.FlushFinalBlock();

                // The length counts the 4 prefix bytes as well as the payload.
                int message_len = (int)ms.Position;
                ms.Seek(0, SeekOrigin.Begin);
                // BinaryWriter writes little-endian, matching the receiver's decode.
                writer.Write(message_len);

                byte[] packet_buf = ms.ToArray();
                // The last ciphertext block becomes the next IV. The receiver does the same in
                // on_message_received, so both sides have to process packets in the same order.
                if (security_suite_.crypto != null)
                {
                    int block_size = security_suite_.crypto.BlockSize / 8;
                    for (int i = 0; i < block_size; i++)
                        security_suite_.encryptor_iv[i] = packet_buf[
                            packet_buf.Length - block_size + i];
                }

                // Blocks until all bytes are sent, calling EndSend right after each BeginSend.
                for (int transferred = 0; transferred != packet_buf.Length; )
                {
                    IAsyncResult ar = port_.BeginSend(packet_buf, transferred,
                        (packet_buf.Length - transferred), null, null);
                    transferred += port_.EndSend(ar);
                }
            }
        }

        /// <summary>
        /// Starts reading the next packet's 4-byte length and rearms the alive timer. It is called
        /// again only once the previous message has been delivered or dropped.
        /// </summary>
        void begin_receive_message()
        {
            alivecheck_timer_.Change(check_alive_interval_, Timeout.Infinite);

            // The buffer keeps its largest size between messages and is replaced only if it is too
            // small for the prefix.
            if (message_buffer_ == null || message_buffer_.Length < 4)
                message_buffer_ = new byte[4];
            transfer_pos_ = 0;

            // AsyncState is null: receive-loop failures go to error_occurred, not to a negotiation
            // handler.
            port_.BeginReceive(message_buffer_, 0,
                4, on_message_len_received, null);
        }

        /// <summary>
        /// Collects the 4-byte length prefix. Zero bytes read means the peer disconnected; any
        /// exception is reported through error_occurred.
        /// </summary>
        void on_message_len_received(IAsyncResult ar)
        {
            try
            {
                int transferred = port_.EndReceive(ar);
                if (transferred == 0)
                {
                    client_disconnected();
                    return;
                }
                transfer_pos_ += transferred;

                if (transfer_pos_ == 4)
                {
                    // Little-endian, with the prefix counted in the total. A high byte of 0x80 or
                    // more yields a negative value, which fails the check below.
                    message_len_ = ((int)message_buffer_[0] << 0) +
                        ((int)message_buffer_[1] << 8) + ((int)message_buffer_[2] << 16) +
                        ((int)message_buffer_[3] << 24);
                    if (message_len_ < 4)
                        throw new MessageTransportException("Received length of message was too small. " +
                            "The minimum length of a message is 4 bytes.");

                    // Reads the body into the same buffer after the prefix; transfer_pos_ is
                    // already 4.
                    continue_receive_message();
                }
                else port_.BeginReceive(message_buffer_, transfer_pos_,
                    (4 - transfer_pos_), on_message_len_received, null);
            
            }
            catch (Exception e)
            {
                error_occurred(e);
            }
        }

        /// <summary>
        /// Reads chunks until message_len_ bytes are present, growing the buffer as needed, then
        /// dispatches the message.
        /// </summary>
        void continue_receive_message()
        {
            if (transfer_pos_ < message_len_)
            {
                grow_message_buffer();
                port_.BeginReceive(message_buffer_, transfer_pos_,
                    (Math.Min(message_len_, message_buffer_.Length) - transfer_pos_),
                    on_message_body_received, null);
            }
            else on_message_received();
        }

        /// <summary>
        /// Adds each body chunk and resumes, handling disconnect and errors the same way as the
        /// length stage.
        /// </summary>
        void on_message_body_received(IAsyncResult ar)
        {
            try
            {
                int transferred = port_.EndReceive(ar);
                if (transferred == 0)
                {
                    client_disconnected();
                    return;
                }
                transfer_pos_ += transferred;

                continue_receive_message();
            }
            catch (Exception e)
            {
                error_occurred(e);
            }
        }

        /// <summary>
        /// Decrypts and checks the packet, then routes it. The receive loop resumes only when the
        /// message is handed to a handler or dropped; a parked message leaves the loop paused.
        /// </summary>
        void on_message_received()
        {
            // The payload excludes the 4-byte prefix.
            int message_len = (message_len_ - 4);
            Stream datastream = new MemoryStream(message_buffer_, 4, message_len);

            if (security_suite_.crypto != null)
            {
                int block_size = security_suite_.crypto.BlockSize / 8;
                // CBC ciphertext must be at least one whole block and a whole number of blocks
                // long.
                if (message_len < block_size)
                    throw new MessageTransportException("Received message length was smaller than block size of cryptography.");
                if (message_len % block_size != 0)
                    throw new MessageTransportException("Length of received message was not a multiple of block size of cryptography.");
                datastream = new CryptoStream(datastream,
                    security_suite_.crypto.CreateDecryptor(
                    security_suite_.key, security_suite_.decryptor_iv), CryptoStreamMode.Read);
                // Saves the last ciphertext block as the next IV, mirroring send.
                for (int i = 0; i < block_size; i++)
                    security_suite_.decryptor_iv[i] = message_buffer_[
                        message_len_ - block_size + i];
            }

            byte[] decrypted_data = new byte[message_len];
            // readed counts the bytes this one Read returned.
            int readed = datastream.Read(decrypted_data, 0, message_len);

            if (security_suite_.checksum != null)
            {
                // Rejects data too short to hold the checksum that verify expects.
                if (readed < security_suite_.checksum.checksum_length)
                    throw new MessageTransportException("Decrypted data of received message was too short : it cannot be less than length of message checksum.");
                // Verification runs over the data with its trailing checksum still attached.
                if (!security_suite_.checksum.verify(decrypted_data, 0, readed))
                    throw new MessageTransportException("Checksum of received message was incorrect.");
                // Strips the checksum so the parser sees only the message body.
                readed -= security_suite_.checksum.checksum_length;
            }

            MessageParser message = new MessageParser(decrypted_data, 0, readed);

            /* handle remote initiated transaction */
            SecureTransaction transaction;
            RemoteTransactionHandler rtcallback = null;
            ReceiveHandler rcallback = null;

            // Routing happens under the lock and callbacks run after it. A known tid goes to its
            // waiting handler or is parked. An unknown tid in the peer's range goes to the accept
            // handler or is parked. Any other message is dropped and the loop continues.
            lock (monitor_)
            {
                if (transactions_.TryGetValue(message.tid, out transaction))
                {
                    if (transaction.receive_handler_ != null)
                    {
                        rcallback = transaction.receive_handler_;
                        transaction.receive_handler_ = null;
                        begin_receive_message();
                    }
                    else transaction.received_message_ = message;
                }
                else if (message.tid >= remote_tid_begin_ && message.tid < remote_tid_end_)
                {
                    // The accept handler is one-shot; it is cleared before being called, and the
                    // caller must call begin_accept_transaction again for the next transaction.
                    if (remote_transaction_handler_ != null)
                    {
                        transaction = new SecureTransaction();
                        transactions_.Add(message.tid, transaction);
                        transaction.transport_ = this;
                        transaction.tid_ = message.tid;
                        rtcallback = remote_transaction_handler_;
                        remote_transaction_handler_ = null;
                        begin_receive_message();
                    }
                    else remote_transaction_message_ = message;
                }
                else begin_receive_message(); /* ignore unhandled message. */
            }
            // Called outside the lock, so handlers can send or start new receives.
            if (rtcallback != null)
                rtcallback(this, transaction, message);

            if(rcallback != null)
                rcallback(transaction, message);
        }

        /// <summary>
        /// Takes the parked remote transaction if there is one; otherwise stores the handler for
        /// the next one. Once disconnected, the handler is called asynchronously with null
        /// transaction and message.
        /// </summary>
        public void begin_accept_transaction(RemoteTransactionHandler handler)
        {
            MessageParser message = null;
            SecureTransaction transaction = null;
            lock (monitor_)
            {
                if (disposed_)
                    throw new ObjectDisposedException("SecureTransport");
                if (disconnected_)
                {
                    handler.BeginInvoke(this, null, null, null, null);
                    return;
                }
                // Registers the parked message's tid as a transaction before handing it out.
                if (remote_transaction_message_ != null)
                {
                    transaction = new SecureTransaction();
                    transactions_.Add(remote_transaction_message_.tid, transaction);
                    transaction.transport_ = this;
                    transaction.tid_ = remote_transaction_message_.tid;
                    message = remote_transaction_message_;
                    remote_transaction_message_ = null;
                }
                else
                {
                    remote_transaction_handler_ = handler;
                }
            }
            // The loop was paused while the message was parked, so it is resumed after the handler
            // returns.
            if (message != null)
            {
                handler(this, transaction, message);
                begin_receive_message();
            }
        }

        /// <summary>
        /// Delivers a parked message at once or stores the handler for the next one. Once
        /// disconnected, the handler gets a null message asynchronously.
        /// </summary>
        internal void begin_receive(SecureTransaction transaction, ReceiveHandler handler)
        {
            MessageParser message = null;
            lock (monitor_)
            {
                if (disposed_)
                    throw new ObjectDisposedException("SecureTransport");
                if (disconnected_)
                {
                    handler.BeginInvoke(transaction, null, null, null);
                    return;
                }
                if(transaction.received_message_ != null)
                {
                    message = transaction.received_message_;
                    transaction.received_message_ = null;
                }
                else transaction.receive_handler_ = handler;
            }
            // As with accepts, parking paused the loop, so it restarts after delivery.
            if (message != null)
            {
                handler(transaction, message);
                begin_receive_message();
            }
        }

        #endregion

        #region handling disconnection
        /// <summary>
        /// Marks the transport disposed and disconnected, closes and disposes the port, and stops
        /// the timer. on_disconnect fires only if no earlier path had already marked the transport
        /// disconnected.
        /// </summary>
        public void Dispose()
        {
            bool was_connected;
            lock (monitor_)
            {
                disposed_ = true;
                was_connected = !disconnected_;
                disconnected_ = true;
            }

            try
            {
                if (port_ != null)
                {
                    port_.Close();
                    port_.Dispose();
                }

                // Disposing the timer prevents a late alive-check expiry after disposal.
                alivecheck_timer_.Dispose();

                if (was_connected)
                {
                    DisconnectionHandler dd = disconnected_delegate_;
                    if (dd != null) dd(this);
                }

            }
            catch { }
        }

        /// <summary>
        /// Only the first caller acts, because the flag is tested and set under the lock. It closes
        /// the port, stops the timer, releases waiters, then fires on_error before on_disconnect.
        /// </summary>
        void error_occurred(Exception e)
        {
            lock (monitor_)
            {
                if (disconnected_)
                    return;
                disconnected_ = true;
            }

            try { port_.Close(); alivecheck_timer_.Change(Timeout.Infinite, Timeout.Infinite); }
            catch { }
            // Waiting handlers get a null message, so they see the loss instead of blocking.
            release_waiting();

            ErrorHandler ed = error_delegate_;
            if (ed != null)
                ed(this, e);
            DisconnectionHandler dd = disconnected_delegate_;
            if (dd != null) dd (this);
        }

        /// <summary>
        /// Ends a negotiation the peer closed. It sets the flag without checking it and fires no
        /// on_disconnect; the handler is called before the port is closed.
        /// </summary>
        void client_disconnected_during_negotiation(NegotiationCompleteHandler handler)
        {
            lock (monitor_)
            {
                disconnected_ = true;
            }

            try { alivecheck_timer_.Change(Timeout.Infinite, Timeout.Infinite); }
            catch { }

            handler(this,
                new MessageTransportException("Client disconnected during initial negotiation."));
            try { port_.Close(); }
            catch { }
        }

        /// <summary>
        /// Ends a negotiation whose frame was malformed: it closes the port first, then reports to
        /// the handler.
        /// </summary>
        void communication_error_during_negotiation(NegotiationCompleteHandler handler)
        {
            lock (monitor_)
            {
                disconnected_ = true;
            }
            try { port_.Close(); alivecheck_timer_.Change(Timeout.Infinite, Timeout.Infinite); }
            catch { }

            handler(this,
                new MessageTransportException("Communication error during initial negotiation."));
        }

        /// <summary>
        /// Handles a peer close, or the alive timer expiring, after negotiation. It acts once,
        /// releases waiters and fires on_disconnect but not on_error.
        /// </summary>
        void client_disconnected()
        {
            lock (monitor_)
            {
                if (disconnected_) return;
                disconnected_ = true;
            }

            try { port_.Close(); alivecheck_timer_.Change(Timeout.Infinite, Timeout.Infinite); }
            catch { }
            release_waiting();

            DisconnectionHandler dd = disconnected_delegate_;
            if (dd != null) dd (this);
        }

        /* handlers still waiting for a message get none once the link is gone,
         * as begin_receive and begin_accept_transaction give them after it. */
        void release_waiting()
        {
            // Handlers are collected and cleared under the lock, then called outside it, so each
            // one fires at most once here.
            var waiting = new List<KeyValuePair<SecureTransaction, ReceiveHandler>>();
            RemoteTransactionHandler accept;
            lock (monitor_)
            {
                foreach (SecureTransaction t in transactions_.Values)
                    if (t.receive_handler_ != null)
                    {
                        waiting.Add(new KeyValuePair<SecureTransaction, ReceiveHandler>(t, t.receive_handler_));
                        t.receive_handler_ = null;
                    }
                accept = remote_transaction_handler_;
                remote_transaction_handler_ = null;
            }
            // A null message tells a receiver that the link is gone.
            foreach (var w in waiting)
                w.Value(w.Key, null);
            // The accept handler gets null transaction and message.
            if (accept != null)
                accept(this, null, null);
        }

        /// <summary>
        /// If no message completes and resumes the loop within check_alive_interval ms, the timer
        /// fires and the link is treated as disconnected.
        /// </summary>
        void checkalive_expired(object state)
        {
            client_disconnected();
        }

        /// <summary>
        /// Lock-free add and remove: each retries the CompareExchange until no other thread changed
        /// the delegate between the read and the swap.
        /// </summary>
        public event ErrorHandler on_error
        {
            add
            {
                ErrorHandler previous, current;
                do
                {
                    // Combine and Remove build new delegate objects, so readers that copied the
                    // field beforehand keep a consistent list.
                    previous = error_delegate_;
                    ErrorHandler tmp = (ErrorHandler)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref error_delegate_, tmp, previous);
                }
                while (current != previous);
            }
            remove
            {
                ErrorHandler previous, current;
                do
                {
                    previous = error_delegate_;
                    ErrorHandler tmp = (ErrorHandler)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref error_delegate_, tmp, previous);
                }
                while (current != previous);
            }
        }

        /// <summary>
        /// Same lock-free retry scheme as on_error, applied to the disconnect handlers.
        /// </summary>
        public event DisconnectionHandler on_disconnect
        {
            add
            {
                DisconnectionHandler previous, current;
                do
                {
                    previous = disconnected_delegate_;
                    DisconnectionHandler tmp = (DisconnectionHandler)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref disconnected_delegate_, tmp, previous);
                }
                while (current != previous);
            }
            remove
            {
                DisconnectionHandler previous, current;
                do
                {
                    previous = disconnected_delegate_;
                    DisconnectionHandler tmp = (DisconnectionHandler)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref disconnected_delegate_, tmp, previous);
                }
                while (current != previous);
            }
        }
        #endregion

        /// <summary>
        /// One request and one response on a new transaction. The response must have type
        /// response_type and is turned into T by handler; every outcome, including errors, goes to
        /// completion.
        /// </summary>
        public void handshake<T>(MessageBuilder request, uint response_type,
            AsyncCompletion<T> completion, ResponseHandler<T> handler)
        {
            SecureTransaction t = create_transaction();
            try
            {
                t.send(request);
                // The transaction is disposed as soon as any response arrives. A null response
                // after a disconnect throws when its type is read, and that exception reaches
                // completion.
                t.begin_receive(delegate(SecureTransaction t2, MessageParser response)
                {
                    t2.Dispose();
                    try
                    {
                        if(response.type != response_type)
                        {
                            // A response of another type is passed to
                            // DeviceException.from_message, and completion gets the resulting
                            // exception.
                            completion(default(T), DeviceException.from_message(response));
                            return;
                        }
                        T result = handler(response.reader);
                        completion(result, null);
                    }
                    catch(Exception e)
                    {
                        completion(default(T), e);
                    }
                });
                // Clearing t stops the finally block from disposing a transaction whose receive is
                // already registered.
                t = null;
            }
            finally
            {
                // If send or begin_receive throws, the transaction is disposed here and the
                // exception propagates to the caller.
                if (t != null) t.Dispose();
            }
        }

        #region security suites
        /// <summary>
        /// Per-session negotiation state. A null crypto means no encryption and a null checksum
        /// means no checksum, and send and on_message_received test each one separately.
        /// </summary>
        abstract class SecuritySuite
        {
            public byte[] key = null;
            public string logon_name = null;
            public string logon_credential = null;
            public ILogonProvider logon_provider = null;
            public byte[] server_nonce = null, client_nonce = null;
            public byte[] encryptor_iv = null, decryptor_iv = null;
            /// <summary>
            /// Null means the suite does not authenticate; false or true is the result of
            /// authenticate.
            /// </summary>
            public bool? auth_succeeded = null;

            public SymmetricAlgorithm crypto = null;
            public MessageChecksum checksum = null;

            public abstract bool has_authentication { get; }
            public abstract void create_server_nonce();
            public abstract void create_client_nonce();
            public abstract void authenticate();
            public abstract void create_crypto();
            public abstract void create_checksum();
        }

        /// <summary>
        /// Every step is empty, so crypto and checksum stay null and messages travel as plain
        /// bodies.
        /// </summary>
        class SecuritySuite_None : SecuritySuite
        {
            public override bool has_authentication { get { return false; } }
            public override void create_server_nonce() { }
            public override void create_client_nonce()  { }
            public override void authenticate() { }
            public override void create_crypto() { }
            public override void create_checksum() { }
        }

        /// <summary>
        /// Both sides add 16 random bytes to the exchange; the IV is derived from the two nonces
        /// and the key comes from crypto_key.
        /// </summary>
        class SecuritySuite_AesSmall_Crc64 : SecuritySuite
        {
            public override bool has_authentication { get { return false; } }
            public override void create_server_nonce()
            {
                server_nonce = new byte[16];
                RandomNumberGenerator.Create().GetBytes(server_nonce);
            }
            public override void create_client_nonce()
            {
                client_nonce = new byte[16];
                RandomNumberGenerator.Create().GetBytes(client_nonce);
            }
            public override void authenticate() { }
            public override void create_crypto()
            {
                /* backwards compatibility with early implementation of security */
                Aes aes = Aes.Create();
                // Example: a KeySize of 128 gives a required length of 16 bytes for both the key
                // and the IVs.
                aes.KeySize = 128;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                crypto = aes;
                int required = aes.KeySize / 8;

                // A missing key throws here, inside a negotiation callback, so the handler
                // receives the exception.
                if (key == null)
                {
                    throw new MessageTransportException("The AES suite needs a crypto key.");
                }
                else if (key.Length != required)
                {
                    // A key of the wrong length is cut or zero-padded to 16 bytes. Example: a
                    // 10-byte key gets 6 zero bytes appended; a 20-byte key keeps its first 16.
                    byte[] tmp = new byte[required];
                    int common = Math.Min(required, key.Length);
                    for (int i = 0; i < common; i++)
                        tmp[i] = key[i];
                    key = tmp;
                }
                // The IV is server_nonce XOR client_nonce, which both sides can compute once
                // hello-done has been exchanged.
                encryptor_iv = new byte[required];
                if (server_nonce != null)
                {
                    for (int i = 0; i < Math.Min(server_nonce.Length, required); i++)
                        encryptor_iv[i] ^= server_nonce[i];
                }
                if (client_nonce != null)
                {
                    for (int i = 0; i < Math.Min(client_nonce.Length, required); i++)
                        encryptor_iv[i] ^= client_nonce[i];
                }

                // The decryptor IV starts equal to the encryptor IV; after that, each side chains
                // from the last ciphertext block.
                decryptor_iv = new byte[required];
                for (int i = 0; i < required; i++)
                    decryptor_iv[i] = encryptor_iv[i];
            }
            public override void create_checksum()
            {
                checksum = new Crc64();
            }
        }

        /// <summary>
        /// Inherits the empty steps of SecuritySuite_None except the checksum, so messages get a
        /// CRC but no encryption.
        /// </summary>
        class SecuritySuite_Crc64 : SecuritySuite_None
        {
            public override void create_checksum() { checksum = new Crc64(); }
        }

        /// <summary>
        /// ECDH-style exchange: the server sends a public key, and the client returns an encrypted
        /// secret together with a logon name and a tag built from its credential. On a match, both
        /// sides derive the AES key from the shared secret.
        /// </summary>
        class SecuritySuite_EcAuth_AesSmall_Crc64 : SecuritySuite
        {
            byte[] private_key;
            byte[] shared_secret;

            public override bool has_authentication { get { return true; } }

            public override void create_server_nonce()
            {
                /*
                 * create ECDH public / private key exchange pair and
                 * memorize private key in this object.
                 * */
                private_key = new byte[EcP256.PrivateKeySize];
                // The private key is random bytes of EcP256.PrivateKeySize and is kept in this
                // object for decrypt.
                RandomNumberGenerator.Create().GetBytes(private_key);

                byte[] public_key = new byte[EcP256.PublicKeySize];
                EcP256.generate_key(private_key, public_key);

                // The public key is sent as the server nonce.
                server_nonce = public_key;
            }

            public override void create_client_nonce()
            {
                /*
                 * Generate random numbers, encrypt it with ECDH public key
                 * that has been negotiated from the device, make an authentication
                 * tag with logon credential then concatenate all three with appropriate
                 * length delimiter.
                 * */
                byte[] device_spk = new byte[EcP256.PublicKeySize];
                // A short server nonce leaves the rest of the key zero-filled, and a long one is
                // cut to PublicKeySize.
                if (server_nonce != null)
                {
                    for (int i = 0; i < device_spk.Length && i < server_nonce.Length; i++)
                        device_spk[i] = server_nonce[i];
                }
                byte[] temp_key = new byte[EcP256.NonceSize];
                RandomNumberGenerator.Create().GetBytes(temp_key);
                shared_secret = new byte[EcP256.SharedSecretSize];
                byte[] message = new byte[EcP256.MessageSize];
                // Fills shared_secret, kept for create_crypto, and message, which is sent to the
                // server.
                EcP256.encrypt(device_spk, temp_key, shared_secret, message);

                SHA256 sha256 = SHA256.Create();
                MemoryStream ms = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(ms);
                if (server_nonce != null)
                    writer.Write(server_nonce);
                writer.Write(Encoding.UTF8.GetBytes(logon_credential == null ? "" : logon_credential));
                writer.Flush();
                // The tag is SHA-256 over server_nonce followed by the UTF-8 credential, so the
                // same credential yields a different tag for each server key.
                byte[] auth_code = sha256.ComputeHash(ms.ToArray());

                ms = new MemoryStream();
                writer = new BinaryWriter(ms);
                // Layout: MessageSize bytes of message, then the sm_write_utf8 name, then the
                // 32-byte tag. authenticate reads the fields back in the same order.
                writer.Write(message);
                SerializeUtil.sm_write_utf8(writer, logon_name == null ? "" : logon_name);
                writer.Write(auth_code);
                writer.Flush();
                client_nonce = ms.ToArray();
            }

            public override void authenticate()
            {
                // Without a provider no credential can be checked, so logon fails.
                if (logon_provider == null)
                {
                    auth_succeeded = false;
                }
                else
                {
                    /*
                     * Acquire the credential of user with name that has been sent from dev client,
                     * make an authentication tag with acquired credential then
                     * compare with the authentication tag sent from dev client.
                     * */
                    SHA256 sha256 = SHA256.Create();
                    byte[] emsg;
                    string logon_name;
                    byte[] auth_tag;
                    try
                    {
                        BinaryReader reader = new BinaryReader(new MemoryStream(client_nonce, false));
                        emsg = reader.ReadBytes(EcP256.MessageSize);
                        logon_name = SerializeUtil.sm_read_utf8(reader);
                        // A SHA-256 HashSize of 256 bits gives a 32-byte tag.
                        auth_tag = reader.ReadBytes(sha256.HashSize / 8);
                    }
                    catch (IOException)
                    {
                        auth_succeeded = false;
                        return;
                    }
                    // Every returned credential is tried in turn; a null result fails the logon.
                    var credentials = logon_provider.get_credentials(logon_name);
                    if (credentials == null)
                    {
                        auth_succeeded = false;
                    }
                    else
                    {
                        bool matched = false;
                        foreach (string credential in credentials)
                        {
                            MemoryStream ms = new MemoryStream();
                            BinaryWriter writer = new BinaryWriter(ms);
                            // Recomputes the client's tag formula for this candidate credential.
                            writer.Write(server_nonce);
                            writer.Write(Encoding.UTF8.GetBytes(credential));
                            writer.Flush();
                            byte[] computed = sha256.ComputeHash(ms.ToArray());
                            bool same_tag = true;
                            for (int i = 0; i < computed.Length; i++)
                            {
                                if (computed[i] != auth_tag[i])
                                { same_tag = false; break; }
                            }
                            if (same_tag)
                            { matched = true; break; }
                        }
                        if (!matched)
                        {
                            auth_succeeded = false;
                        }
                        else
                        {
                            // The secret is recovered only after a tag matches, and it gives the
                            // server the same shared_secret as the client.
                            shared_secret = new byte[EcP256.SharedSecretSize];
                            EcP256.decrypt(private_key, emsg, shared_secret);
                            auth_succeeded = true;
                        }
                    }
                }
            }

            /// <summary>
            /// The AES key is the first 16 bytes of shared_secret, and both IVs start as zero
            /// bytes; chaining from the last ciphertext block changes them after the first packet.
            /// </summary>
            public override void create_crypto()
            {
                Aes aes = Aes.Create();
                aes.KeySize = 128;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                crypto = aes;
                key = new byte[aes.KeySize / 8];
                for (int i = 0; i < key.Length && i < shared_secret.Length; i++)
                    key[i] = shared_secret[i];
                encryptor_iv = new byte[aes.KeySize / 8];
                decryptor_iv = new byte[aes.KeySize / 8];
            }

            /// <summary>
            /// The CRC checksum is added inside the encrypted payload, as in the plain AES suite.
            /// </summary>
            public override void create_checksum()
            {
                checksum = new Crc64();
            }
        }
        #endregion
    }
}
