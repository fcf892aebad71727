using System;
using System.Buffers.Binary;
using System.Text;

namespace Common {
	/// <summary>
	/// One packet: a 2-byte length that counts itself, the packet id at offset 2, then the fields.
	/// Numbers are little-endian; a string is a 2-byte length, then that many bytes of Encoding.Default.
	/// </summary>
	public class PacketBuffer {
		private byte[]	m_buffer;
		private int		m_nOffset;

		/** 	보낼 패킷. 길이 2 bytes 는 sendPacket 이 채운다. */
		public PacketBuffer(ClientPacket _packet, int _capacity)
		{
			m_buffer	= new byte[_capacity];
			m_nOffset	= 2 + Parse.setByte((byte)_packet, m_buffer, 2);
		}

		/** 	받은 패킷. 필드는 id 다음부터 차례로 읽는다. */
		public PacketBuffer(byte[] _buff)
		{
			m_buffer	= _buff;
			m_nOffset	= 3;
		}

		public void add(byte _value)
		{
			m_nOffset	+= Parse.setByte(_value, m_buffer, m_nOffset);
		}

		public void add(string _value)
		{
			byte[] bytes	= Encoding.Default.GetBytes(_value);
			m_nOffset		+= Parse.setShort((short)bytes.Length, m_buffer, m_nOffset);
			Array.Copy(bytes, 0, m_buffer, m_nOffset, bytes.Length);
			m_nOffset		+= bytes.Length;
		}

		public byte[] getBuffer()
		{
			return m_buffer;
		}

		/** 	길이 2 bytes 를 포함한 패킷 길이 */
		public int getLength()
		{
			return m_nOffset;
		}

		public byte getPacket()
		{
			return m_buffer[2];
		}

		public byte getByte()
		{
			return m_buffer[m_nOffset++];
		}

		public short getShort()
		{
			return Parse.getShort(m_buffer, ref m_nOffset);
		}

		public int getInt32()
		{
			int nValue	= BinaryPrimitives.ReadInt32LittleEndian(m_buffer.AsSpan(m_nOffset));
			m_nOffset	+= 4;
			return nValue;
		}

		public string getString()
		{
			short nLen		= getShort();
			string strValue	= Encoding.Default.GetString(m_buffer, m_nOffset, nLen);
			m_nOffset		+= nLen;
			return strValue;
		}
	}
}
