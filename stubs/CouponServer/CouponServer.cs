// A plain stand-in for the game's coupon server, which can't be had here. It answers COUPON
// requests from a coupons file and keeps redemptions in memory while it runs. It reads and writes
// packets with its own few lines, not the library's PacketBuffer, so the two sides check each other.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using Common;

public class CouponServer {
	/** 	coupons.txt 의 한 줄: code, coupon type, 사용 가능 횟수, item id:count ... */
	class Coupon {
		public int					m_nType;
		public int					m_nMaxCount;
		public List<short>			m_itemIDs		= new List<short>();
		public List<int>			m_itemCounts	= new List<int>();
		public HashSet<string>		m_users			= new HashSet<string>();
	}

	private Dictionary<string, Coupon>	m_coupons	= new Dictionary<string, Coupon>();

	public CouponServer(string _path)
	{
		foreach(string line in File.ReadAllLines(_path)) {
			string[] fields	= line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if(fields.Length < 3) continue;

			Coupon coupon		= new Coupon { m_nType = int.Parse(fields[1]), m_nMaxCount = int.Parse(fields[2]) };
			for(int i=3; i<fields.Length; i++) {
				string[] item	= fields[i].Split(':');
				coupon.m_itemIDs.Add(short.Parse(item[0]));
				coupon.m_itemCounts.Add(int.Parse(item[1]));
			}
			m_coupons[fields[0]]	= coupon;
		}
	}

	/** 	CouponServer PORT COUPONS_FILE */
	public static void Main(string[] _args)
	{
		TcpListener listener	= new TcpListener(IPAddress.Loopback, int.Parse(_args[0]));
		listener.Start();
		Console.WriteLine("CouponServer (stand-in) listening on {0}", listener.LocalEndpoint);
		new CouponServer(_args[1]).serve(listener);
	}

	/** 	연결마다 스레드 하나. listener 가 멈추면 끝난다. */
	public void serve(TcpListener _listener)
	{
		try {
			while(true) {
				TcpClient client	= _listener.AcceptTcpClient();
				new Thread(() => session(client)) { IsBackground = true }.Start();
			}
		} catch(SocketException) {
		} catch(ObjectDisposedException) {
		}
	}

	private void session(TcpClient _client)
	{
		using(_client) {
			Stream stream		= _client.GetStream();
			BinaryReader reader	= new BinaryReader(stream);
			try {
				while(true) {
					// "}}" at offset 2: the rest is the base64 of the bytes after the length.
					byte[] body	= reader.ReadBytes(reader.ReadInt16() - 2);
					bool bBase64	= body.Length >= 2 && body[0] == '}' && body[1] == '}';
					if(bBase64) body	= Convert.FromBase64String(Encoding.ASCII.GetString(body, 2, body.Length - 2));

					BinaryReader request	= new BinaryReader(new MemoryStream(body));
					byte nPacket	= request.ReadByte();
					if(nPacket == (byte)ClientPacket.REMOVE) return;
					if(nPacket != (byte)ClientPacket.COUPON) continue;

					string strGameID	= readString(request);
					request.ReadByte();								// type
					string strCoupon	= readString(request);
					Console.WriteLine("COUPON game '{0}' coupon '{1}'", strGameID, strCoupon);

					send(stream, bBase64, w => redeem(w, strGameID, strCoupon));
					send(stream, bBase64, w => { w.Write((byte)ServerPacket.REMOVE); w.Write(nPacket); });
				}
			} catch(IOException) {
			}
		}
	}

	/** 	COUPON (int type, byte count, count x (short id, int count, int remains)) 또는 ERROR */
	private void redeem(BinaryWriter _w, string _game_id, string _coupon)
	{
		lock(m_coupons) {
			Coupon coupon	= null;
			ErrorCoupon reason;
			if(_game_id.Length == 0)								reason	= ErrorCoupon.NO_USER;
			else if(!m_coupons.TryGetValue(_coupon, out coupon))	reason	= ErrorCoupon.COUPON_NOT;
			else if(coupon.m_users.Contains(_game_id))				reason	= ErrorCoupon.COUPON_ALREADY_USE;
			else if(coupon.m_users.Count >= coupon.m_nMaxCount)		reason	= ErrorCoupon.COUPON_COUNT_OVER;
			else {
				coupon.m_users.Add(_game_id);
				_w.Write((byte)ServerPacket.COUPON);
				_w.Write(coupon.m_nType);
				_w.Write((byte)coupon.m_itemIDs.Count);
				for(int i=0; i<coupon.m_itemIDs.Count; i++) {
					_w.Write(coupon.m_itemIDs[i]);
					_w.Write(coupon.m_itemCounts[i]);
					_w.Write(coupon.m_nMaxCount - coupon.m_users.Count);	// remains
				}
				return;
			}

			_w.Write((byte)ServerPacket.ERROR);
			_w.Write((byte)1);										// coupon error
			_w.Write((byte)reason);
			writeString(_w, _coupon);
			if(reason == ErrorCoupon.COUPON_COUNT_OVER) _w.Write(coupon.m_nMaxCount);
		}
	}

	/** 	길이를 붙여 보낸다. base64 이면 길이 뒤의 바이트를 "}}" 뒤에 base64 로 싣는다. */
	private static void send(Stream _stream, bool _base64, Action<BinaryWriter> _body)
	{
		MemoryStream body	= new MemoryStream();
		_body(new BinaryWriter(body));
		byte[] packet	= body.ToArray();
		if(_base64) packet	= Encoding.ASCII.GetBytes("}}" + Convert.ToBase64String(packet));
		packet	= frame(packet);
		_stream.Write(packet, 0, packet.Length);
	}

	private static byte[] frame(byte[] _body)
	{
		MemoryStream packet	= new MemoryStream();
		BinaryWriter w		= new BinaryWriter(packet);
		w.Write((short)(_body.Length + 2));
		w.Write(_body);
		return packet.ToArray();
	}

	private static string readString(BinaryReader _r)
	{
		return Encoding.UTF8.GetString(_r.ReadBytes(_r.ReadInt16()));
	}

	private static void writeString(BinaryWriter _w, string _value)
	{
		byte[] bytes	= Encoding.UTF8.GetBytes(_value);
		_w.Write((short)bytes.Length);
		_w.Write(bytes);
	}
}
