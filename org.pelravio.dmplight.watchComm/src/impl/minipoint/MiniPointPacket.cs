using System;
using org.pelravio.dmplight.watchComm.api;

namespace org.pelravio.dmplight.watchComm.impl.minipoint
{
	/// <summary>
	/// This class represents a miniPoint data packet as refered in ITP-0980
	/// </summary>
	internal class MiniPointPacket : AbstractPacket
	{
		#region Local Data
		/// <summary>This is the constant value that each packet has as start ID.</summary>
		private const byte START_ID					= 0xFE;
		/// <summary>This is the constant value that each packet has as stop ID.</summary>
		private const byte STOP_ID					= 0xF0;
		/// <summary>This is the size of the complete packet (startID,watchAddress,function,dataSize,data,checkSum,stopID).</summary>
		public const int MINIPOINT_PACKET_SIZE		= 6;
		/// <summary>This is the max data size possible to send.</summary>
		public const int MINI_POINT_MAX_DATA_SIZE	= 0xEF; 
		/// <summary>This is the auxiliar value used to decrease the complexity of storing the checksum as BCD.</summary>
		private const byte CHECK_SUM_AUX_VALUE		= 0x7F; 
		#endregion

		#region Constructor
		/// <summary>
        /// This is the constructor of the MiniPointPacket object. It builds the object with 
        /// the starID and the stopID and updates the checksum byte.
        /// </summary>
		/// <param name="type">The type of the messege that will be on the data packet.</param>
		/// <param name="data">The object that will hold the message / data.</param>
		public MiniPointPacket(MessageType type, AbstractMessage data,byte address)
        {
            this.StartID = START_ID;
            this.StopID = STOP_ID;

			this.type			= type;
			this.data			= data;
			this.watchAddress	= address;

			this.UpdateCheckSum();
        }


		/// <summary>
		/// This is the default constructor of the MiniPointPacket object. It builds the object with 
		/// the starID and the stopID.
		/// </summary>
		public MiniPointPacket()
		{
            this.StartID = START_ID;
			this.StopID  = STOP_ID;
		}
		#endregion

        /// <summary>
        /// This method returns the message function (type, cast in a byte).
        /// </summary>
        /// <returns>Function byte.</returns>
        public override Byte GetFunction()
        {
			return (byte)MiniPointPacket.GenericToSpecificMessageType(this.type);
        }

		/// <summary>
		/// This method returns the total size of the packet (sum of all data that composes it).
		/// </summary>
		/// <returns>The size of the packet.</returns>
		protected override int GetPacketSize()
		{
			// MINIPOINT_PACKET_SIZE counts the six framing bytes, so a packet carrying 3 data
			// bytes is 9 bytes long.
			return MiniPointPacket.MINIPOINT_PACKET_SIZE + this.data.GetSize();
		}

		/// <summary>
        /// This method updates the check sun of the packet.
        /// </summary>
		protected override void UpdateCheckSum()
		{
			// XOR of address, function, size byte and every data byte, masked to 7 bits; for
			// address 0x01, function 0x02, size 0 and no data the result is 0x03.
			byte aux  = (byte)this.watchAddress;
			aux		 ^= this.GetFunction();
			// Uses GetDataSize, while GetPacket writes data.GetSize() as the size byte; the two
			// must agree for the checksum to match.
			aux		 ^= (byte)this.GetDataSize();
			byte[] auxData = this.data.GetData();
			if ((auxData != null))
			{
				for (int i = 0; i < auxData.Length; i++)
				{
					aux ^= auxData[i];
				}
			}
			// The mask keeps the checksum at or below 0x7F.
			aux         &= CHECK_SUM_AUX_VALUE;
			this.checkSum = aux;
		}

        /// <summary>
        /// This method returns the whole packet in a array of bytes.
        /// </summary>
        /// <returns>The array of bytes that holds the packet information</returns>
        public override Byte[] GetPacket()
        {
			int size		= 0;
			int index		= 0;
			byte[] packet	= null;

			//first, we need to update the checksum value
			this.UpdateCheckSum();
			
			// then, proceed to pack the packet.
			size   = this.GetPacketSize();
			packet = new byte[size];
			packet[index] = START_ID;
			index++;
			packet[index] = (byte)this.watchAddress;
			index++;
			packet[index] = this.GetFunction();
			index++;
			// The size byte holds only the low 8 bits of the data length.
			packet[index] = (byte)this.data.GetSize();
			index++;
						
			byte[] aux = this.data.GetData();
			if ((aux != null))
			{
				foreach (byte b in this.data.GetData())
				{
					packet[index] = b;
					index++;
			}
			}
			
			packet[index] = this.checkSum;
			index++;
			packet[index] = STOP_ID;

        	// return the array of bytes.
			return packet;
        }

		/// <summary>
		/// This method constructs a new miniPoint packet.
		/// </summary>
		/// <param name="type">Type of the messege</param>
		/// <param name="watchAddress">Address of the watch</param>
		/// <returns>The new object</returns>
		public static MiniPointPacket PacketFactory(MessageType type, byte watchAddress)
		{
			MiniPointPacket packet;
			AbstractMessage message = MessageFactory(type, null);
			packet                  = new MiniPointPacket(type, message, watchAddress);
			return packet;
		}

		/// <summary>
		/// This method constructs a new miniPoint packet.
		/// </summary>
		/// <param name="packet">The array with the message data</param>
		/// <returns>The new miniPointPacket object.</returns>
		public static MiniPointPacket PacketFactory(byte[] packet)
		{
			// Shorter input cannot hold the six framing bytes and is rejected; the start byte at
			// index 0 is not checked.
			if (packet.Length < MiniPointPacket.MINIPOINT_PACKET_SIZE)
			{
				throw new InvalidOperationException();
			}
			MiniPointPacket message = new MiniPointPacket();
			int index               = 1;

			byte[] aux = new byte[1];
			aux[0]		 = packet[index++];
			// The address byte is BCD-decoded on receive, although GetPacket writes the address as
			// a plain byte.
			message.watchAddress = (byte)Util.BCDtoInt32(aux);
			// Punch is mapped using AbstractProtocol.LastSentMessage, so parsing depends on which
			// message was sent last.
			message.Function     = MiniPointPacket.SpecificToGenericMessageType((MiniPointMessageType)packet[index++]);
			int dataSize        = packet[index++];
			if (dataSize > 0)
			{
				byte[] messageBuffer = new byte[dataSize];
				for (int i = 0; i < dataSize; i++)
				{
					messageBuffer[i] = packet[index++];
				}
				message.Data = MessageFactory(message.Function, messageBuffer);
			}

			// The received checksum is stored as is and is not compared against a recomputed
			// value; the stop byte is not read.
			message.checkSum = packet[index++];

			return message;
		}

		/// <summary>
		/// This method constructs a new miniPointMessage based on the type and the data packeted
		/// in an array of bytes.
		/// </summary>
		/// <param name="type">The type of the messege</param>
		/// <param name="data">The array of data</param>
		/// <returns>The constructed AbstractMessage object.</returns>
		public static AbstractMessage MessageFactory(MessageType type, Byte[] data)
		{
			AbstractMessage message = null;

			switch (type)
			{
				case MessageType.StatusInquiry:
				case MessageType.Received:
				case MessageType.Empty:
					{
						message = new NoDataMessage();
						break;
					}

				case MessageType.StatusResponse:
					{
						message = (data == null) ? new MiniPointStatusMessage() : new MiniPointStatusMessage(data);
						break;
					}

				case MessageType.CollectRemoving:
				case MessageType.CollectWithoutRemoving:
					{
						message = new NoDataMessage();
						break;
					}

				case MessageType.Punch:
					{
						message = (data == null) ? new ConcretePunchMessage() : new ConcretePunchMessage(data);
						break;
					}

				case MessageType.SetDateTime:
					{
						message = new MiniPointSetDateMessage();
						break;
					}

				case MessageType.SetDST:
					{
						message = new MiniPointSetDSTMessage();
						break;
					}

				case MessageType.ConfigureCard:
					{
						message = new MiniPointConfigureCardMessage();
						break;
					}

				default:
					{
						throw new NotSupportedException("MessageType not supported.");
					}
			}
			return message;
		}

		/// <summary>
		/// This method converts the miniPoint specific message type into a generic one.
		/// </summary>
		/// <param name="type">The miniPoint specific type</param>
		/// <returns>The generic MessageType</returns>
		public static MessageType SpecificToGenericMessageType(MiniPointMessageType type)
		{
			MessageType genericType;
			switch (type)
			{
				case MiniPointMessageType.InquiryStatus:
					{
						genericType = MessageType.StatusInquiry;
						break;
					}

				case MiniPointMessageType.Punch:
					{
						// The device answers a status inquiry with the punch function code, so the
						// reply is told apart by the last sent message type.
						if (AbstractProtocol.LastSentMessage == MessageType.StatusInquiry)
						{
							genericType = MessageType.StatusResponse;
							break;
						}
						genericType = MessageType.Punch;
						break;
					}

				case MiniPointMessageType.ConfigureCard:
					{
						genericType = MessageType.ConfigureCard;
						break;
					}
				

				case MiniPointMessageType.SetDateTime:
					{
						genericType = MessageType.SetDateTime;
						break;
					}

                case MiniPointMessageType.SetDST:
					{
						genericType = MessageType.SetDST;
						break;
					}

				case MiniPointMessageType.OK:
					{
						genericType = MessageType.OK;
						break;
					}
				case MiniPointMessageType.Invalid:
					{
						genericType = MessageType.Invalid;
						break;
					}
				default:
					{
						throw new NotImplementedException("MessageType not supported.");
					}
			}
			return genericType;
		}

		/// <summary>
		/// This method converts the generic message type into a specifc miniPoint type.
		/// </summary>
		/// <param name="type">The generic type</param>
		/// <returns>The specific type correspondent</returns>
		public static MiniPointMessageType GenericToSpecificMessageType(MessageType type)
		{
			MiniPointMessageType specificType;

			switch (type)
			{
				case MessageType.StatusInquiry:
					{
						specificType = MiniPointMessageType.InquiryStatus;
						break;
					}

				case MessageType.StatusResponse:
					{
						// StatusResponse shares the punch function code on the wire.
						specificType = MiniPointMessageType.Punch;
						break;
					}
                case MessageType.SetDST:
                    {
                        specificType = MiniPointMessageType.SetDST;
                        break;
                    }

				case MessageType.SetDateTime:
					{
						specificType = MiniPointMessageType.SetDateTime;
						break;
					}

				case MessageType.OK:
					{
						specificType = MiniPointMessageType.OK;
						break;
					}
					// Collect without removing is sent with the Invalid function code, while
					// collect with removing and Empty are sent as OK.
					case MessageType.CollectWithoutRemoving:
					{
						specificType = MiniPointMessageType.Invalid;
						break;
					}

				case MessageType.CollectRemoving:
					{
						specificType = MiniPointMessageType.OK;
						break;
					}

				case MessageType.Invalid:
					{
						specificType = MiniPointMessageType.Invalid;
						break;
					}

				case MessageType.Punch:
					{
						specificType = MiniPointMessageType.Punch;
						break;
					}

				case MessageType.Empty:
					{
						specificType = MiniPointMessageType.OK;
						break;
					}
				
				case MessageType.ConfigureCard:
					{
						specificType = MiniPointMessageType.ConfigureCard;
						break;
					}
				default:
					{
						throw new NotImplementedException("MessageType not supported.");
					}
			}
			return specificType;
		}
	}
}
