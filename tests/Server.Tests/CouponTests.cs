using System;
using System.Collections.Concurrent;
using System.Text;
using Common;
using Server;
using Xunit;

// ServerInfo, m_strGameID and BASE64_ENCODING are static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
	public class CouponTests {
		static readonly TimeSpan WAIT = TimeSpan.FromSeconds(10);
		readonly BlockingCollection<string> m_events = new BlockingCollection<string>();

		public CouponTests()
		{
			ServerInfo.BASE64_ENCODING	= true;
		}

		/** 	ServerCoupon whose events land in m_events, the reply read field by field as it arrives. */
		ServerCoupon client(string _game_id)
		{
			ServerCoupon coupon	= new ServerCoupon(_game_id);
			coupon.onReceiveListener		+= (type, packet) => m_events.Add(read(packet));
			coupon.onConnectFailedListener	+= (type, packet, e) => m_events.Add("failed " + e?.GetType().Name);
			coupon.onDisconnectListener		+= type => m_events.Add("disconnect");
			return coupon;
		}

		static string read(PacketBuffer _packet)
		{
			StringBuilder text	= new StringBuilder(((ServerPacket)_packet.getPacket()).ToString());
			if(_packet.getPacket() == (byte)ServerPacket.COUPON) {
				text.Append($" {_packet.getInt32()}");
				for(int n = _packet.getByte(); n > 0; n--) text.Append($" {_packet.getShort()}:{_packet.getInt32()}:{_packet.getInt32()}");
			} else {
				ErrorCoupon reason;
				text.Append($" {_packet.getByte()} {reason = (ErrorCoupon)_packet.getByte()} {_packet.getString()}");
				if(reason == ErrorCoupon.COUPON_COUNT_OVER) text.Append($" {_packet.getInt32()}");
			}
			return text.ToString();
		}

		string next()
		{
			Assert.True(m_events.TryTake(out string e, WAIT), "no event in time");
			return e;
		}

		[Fact]
		public void CouponReplyReadsTheSameAsPlainPacketAndBase64Frame()
		{
			byte[] plain	= { 28, 0, (byte)ServerPacket.COUPON, 7, 0, 0, 0, 2,
								0xE9, 0x03, 10, 0, 0, 0, 4, 0, 0, 0,		// 1001, 10, 4
								0xEA, 0x03, 5, 0, 0, 0, 0, 0, 0, 0 };		// 1002, 5, 0
			byte[] base64	= Encoding.ASCII.GetBytes("  }}" + Convert.ToBase64String(plain));
			base64[0]		= (byte)base64.Length;
			base64[1]		= 0;
			ServerCoupon coupon	= client("game");

			ServerInfo.BASE64_ENCODING	= false;
			coupon.packetProc(plain, plain.Length);
			coupon.packetProc(base64, base64.Length);		// the "}}" marker alone selects base64
			ServerInfo.BASE64_ENCODING	= true;
			coupon.packetProc(base64, base64.Length);

			for(int i=0; i<3; i++) Assert.Equal("COUPON 7 1001:10:4 1002:5:0", next());
		}
	}
}
