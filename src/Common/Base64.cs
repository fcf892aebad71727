using System;
using System.Text;

namespace Common.Base64 {
	/// <summary>
	/// The packets' base64 framing, handed on to the framework's base64.
	/// </summary>
	public class Base64 {
		public static byte[] encode(byte[] _data, int _offset, int _count)
		{
			return Encoding.ASCII.GetBytes(Convert.ToBase64String(_data, _offset, _count));
		}

		public static byte[] decode(byte[] _data, int _offset, int _count)
		{
			return Convert.FromBase64String(Encoding.ASCII.GetString(_data, _offset, _count));
		}
	}
}
