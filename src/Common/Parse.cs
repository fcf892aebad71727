using System;
using System.Buffers.Binary;

namespace Common {
	/// <summary>
	/// Little-endian reads and writes at a byte offset. The setters return the count of bytes written.
	/// </summary>
	public class Parse {
		public static short getShort(byte[] _buff, ref int _offset)
		{
			short nValue	= BinaryPrimitives.ReadInt16LittleEndian(_buff.AsSpan(_offset));
			_offset			+= 2;
			return nValue;
		}

		public static int setShort(short _value, byte[] _buff, int _offset)
		{
			BinaryPrimitives.WriteInt16LittleEndian(_buff.AsSpan(_offset), _value);
			return 2;
		}

		public static int setByte(byte _value, byte[] _buff, int _offset)
		{
			_buff[_offset]	= _value;
			return 1;
		}
	}
}
