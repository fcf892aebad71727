/*
 * Exercises ServerCoupon over loopback TCP, either against CouponServer serving coupons.txt or
 * against the test itself reading and writing raw frames on m_listener. Each client's receive,
 * connect-failure and disconnect events become strings queued in m_events, and the tests take them
 * in order, each within WAIT. A coupon request is expected to give one reply event and then a
 * disconnect. The constructor binds a free port and turns base64 framing on; tests that want plain
 * frames switch it off before connecting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Server;
using Xunit;

// ServerInfo, m_strGameID and BASE64_ENCODING are static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
	public class CouponTests : IDisposable {
		/// <summary>
		/// Bounds every wait on events, accepts and socket reads, so a hang fails the test instead
		/// of blocking it.
		/// </summary>
		static readonly TimeSpan WAIT = TimeSpan.FromSeconds(10);
		readonly BlockingCollection<string> m_events = new BlockingCollection<string>();
		/// <summary>
		/// Port 0 lets the system pick a free port; m_nPort reads it back once Start has bound it.
		/// </summary>
		readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
		readonly int m_nPort;

		public CouponTests()
		{
			// The flag is static, so each test starts from base64 here whatever the last test
			// left.
			ServerInfo.BASE64_ENCODING	= true;
			m_listener.Start();
			m_nPort	= ((IPEndPoint)m_listener.LocalEndpoint).Port;
		}

		public void Dispose()
		{
			m_listener.Stop();
		}

		void startStandIn()
		{
			CouponServer server	= new CouponServer("coupons.txt");
			// serve loops on a background thread until Dispose stops m_listener and the accept
			// throws, which serve catches.
			new Thread(() => server.serve(m_listener)) { IsBackground = true }.Start();
		}

		/** 	ServerCoupon whose events land in m_events, the reply read field by field as it arrives.
			COUPON is at _port, COUPON_TEST at _test_port. */
		ServerCoupon client(string _game_id, int _port = 1, int _test_port = 1, bool _test = false)
		{
			// Port 1 is the default for entries a test never lets the client dial.
			ServerInfo.set(1001, 100, new List<ServerInfo> { new ServerInfo("127.0.0.1", _port), new ServerInfo("127.0.0.1", _test_port) }, _test);
			ServerCoupon coupon	= new ServerCoupon(_game_id);
			coupon.onReceiveListener		+= (type, packet) => m_events.Add(read(packet));
			coupon.onConnectFailedListener	+= (type, packet, e) => m_events.Add("failed " + e?.GetType().Name);
			coupon.onDisconnectListener		+= type => m_events.Add("disconnect");
			return coupon;
		}

		static string read(PacketBuffer _packet)
		{
			// Reads fields in wire order: COUPON gives "COUPON type id:count:remains ...", any
			// other id is read as an error, e.g. kind 1, COUPON_COUNT_OVER, "ONCE", 1 gives "ERROR
			// 1 COUPON_COUNT_OVER ONCE 1".
			StringBuilder text	= new StringBuilder(((ServerPacket)_packet.getPacket()).ToString());
			if(_packet.getPacket() == (byte)ServerPacket.COUPON) {
				text.Append($" {_packet.getInt32()}");
				for(int n = _packet.getByte(); n > 0; n--) text.Append($" {_packet.getShort()}:{_packet.getInt32()}:{_packet.getInt32()}");
			} else {
				byte error			= _packet.getByte();
				ErrorCoupon reason	= (ErrorCoupon)_packet.getByte();
				text.Append($" {error} {reason} {_packet.getString()}");
				if(reason == ErrorCoupon.COUPON_COUNT_OVER) text.Append($" {_packet.getInt32()}");
			}
			return text.ToString();
		}

		string next()
		{
			Assert.True(m_events.TryTake(out string e, WAIT), "no event in time");
			return e;
		}

		string redeem(ServerCoupon _coupon, string _code)
		{
			// The reply event comes first, then the disconnect that follows the server's REMOVE.
			_coupon.startServer(ClientPacket.COUPON, (byte)1, _code);
			string reply	= next();
			Assert.Equal("disconnect", next());
			return reply;
		}

		TcpClient accept()
		{
			Task<TcpClient> peer	= m_listener.AcceptTcpClientAsync();
			Assert.True(peer.Wait(WAIT), "no connection in time");
			// Makes readRequest fail after WAIT rather than block on a silent client.
			peer.Result.ReceiveTimeout	= (int)WAIT.TotalMilliseconds;
			return peer.Result;
		}

		/** 	One base64 frame as Server.sendPacket writes it, decoded: the packet id and its fields. */
		static byte[] readRequest(TcpClient _peer)
		{
			BinaryReader reader	= new BinaryReader(_peer.GetStream());
			// The length counts its own two bytes, so length - 2 bytes follow; the "}}" check
			// means this only suits base64 framing.
			string frame		= Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadInt16() - 2));
			Assert.StartsWith("}}", frame);
			return Convert.FromBase64String(frame.Substring(2));
		}

		[Fact]
		public void CouponReplyReadsTheSameAsPlainPacketAndBase64Frame()
		{
			// Length 28 = 2 length + 1 id + 4 type + 1 count + 2 items of 10 bytes (short id, int
			// count, int remains); 0xE9,0x03 is 1001 little-endian.
			byte[] plain	= { 28, 0, (byte)ServerPacket.COUPON, 7, 0, 0, 0, 2,
								0xE9, 0x03, 10, 0, 0, 0, 4, 0, 0, 0,		// 1001, 10, 4
								0xEA, 0x03, 5, 0, 0, 0, 0, 0, 0, 0 };		// 1002, 5, 0
			// The two leading spaces hold the place of the length, which fits its low byte here.
			byte[] base64	= Encoding.ASCII.GetBytes("  }}" + Convert.ToBase64String(plain, 2, plain.Length - 2));
			base64[0]		= (byte)base64.Length;
			base64[1]		= 0;
			ServerCoupon coupon	= client("game");

			ServerInfo.BASE64_ENCODING	= false;
			coupon.packetProc(plain, plain.Length);
			coupon.packetProc(base64, base64.Length);		// the "}}" marker alone selects base64
			ServerInfo.BASE64_ENCODING	= true;
			coupon.packetProc(base64, base64.Length);

			// Plain, base64 with the flag off and base64 with it on must all read the same.
			for(int i=0; i<3; i++) Assert.Equal("COUPON 7 1001:10:4 1002:5:0", next());
		}

		[Fact]
		public void RedeemTwoItemCouponThenAnotherOnTheSameClient()
		{
			startStandIn();
			ServerCoupon coupon	= client("alice", m_nPort);

			Assert.Equal("COUPON 1 1001:10:99 1002:5:99", redeem(coupon, "WELCOME"));
			Assert.Equal("COUPON 3 3001:50:99", redeem(coupon, "GEMS"));
		}

		[Fact]
		public void RefusalsForUnknownUsedAndExhaustedCoupons()
		{
			startStandIn();
			ServerCoupon alice	= client("alice", m_nPort);
			Assert.Equal("ERROR 1 COUPON_NOT NOPE", redeem(alice, "NOPE"));
			// Remains 0 after one use, so ONCE allows a single user; bob's refusal then carries
			// that maximum, 1.
			Assert.Equal("COUPON 2 2001:1:0", redeem(alice, "ONCE"));
			Assert.Equal("ERROR 1 COUPON_ALREADY_USE ONCE", redeem(alice, "ONCE"));

			ServerCoupon bob	= client("bob", m_nPort);
			Assert.Equal("ERROR 1 COUPON_COUNT_OVER ONCE 1", redeem(bob, "ONCE"));
		}

		[Fact]
		public void PlainFramingRedeemsToo()
		{
			ServerInfo.BASE64_ENCODING	= false;
			startStandIn();
			Assert.Equal("COUPON 1 1001:10:99 1002:5:99", redeem(client("alice", m_nPort), "WELCOME"));
		}

		[Fact]
		public void StartWithoutUsableRequestSendsRemoveAndDisconnects()
		{
			// No coupon code is given, so the client is expected to send only REMOVE and
			// disconnect.
			client("alice", m_nPort).startServer(ClientPacket.COUPON, (byte)1);
			using TcpClient peer	= accept();

			Assert.Equal("disconnect", next());
			Assert.Equal(new[] { (byte)ClientPacket.REMOVE }, readRequest(peer));
		}

		[Fact]
		public void ConnectFailureReportsTheExceptionThenDisconnects()
		{
			m_listener.Stop();
			client("alice", m_nPort).startServer(ClientPacket.COUPON, (byte)1, "WELCOME");

			Assert.Equal("failed SocketException", next());
			Assert.Equal("disconnect", next());
		}

		[Fact]
		public void TestModeDialsCouponTestAndSetInterruptEndsTheThread()
		{
			ServerCoupon coupon	= client("g", 1, m_nPort, true);
			coupon.startServer(ClientPacket.COUPON, (byte)5, "X");
			using TcpClient peer	= accept();
			// Id, game id as length 1 then 'g', type 5, code as length 1 then 'X'; arriving here
			// shows test mode dialled the second entry, since the first is port 1.
			Assert.Equal(new byte[] { (byte)ClientPacket.COUPON, 1, 0, (byte)'g', 5, 1, 0, (byte)'X' }, readRequest(peer));

			coupon.setInterrupt();
			Assert.Equal("disconnect", next());
			Assert.Equal(new[] { (byte)ClientPacket.REMOVE }, readRequest(peer));
		}

		[Fact]
		public void ReceiveLoopSplitsJoinedPacketsJoinsSplitOnesNoticesACloseAndRejectsShortLengths()
		{
			ServerInfo.BASE64_ENCODING	= false;
			ServerCoupon coupon	= client("alice", m_nPort);
			byte[] first	= { 8, 0, (byte)ServerPacket.COUPON, 7, 0, 0, 0, 0 };
			byte[] second	= { 8, 0, (byte)ServerPacket.COUPON, 8, 0, 0, 0, 0, 4, 0, (byte)ServerPacket.REMOVE, 1 };

			coupon.startServer(ClientPacket.COUPON, (byte)1, "X");
			using(TcpClient peer = accept()) {
				// A whole packet plus 3 bytes of the next, so the client must keep the part until
				// the rest arrives after the pause.
				peer.GetStream().Write(first.Concat(second.Take(3)).ToArray());	// a whole packet and a part
				Thread.Sleep(300);
				// The trailing REMOVE yields no receive event, only the disconnect.
				peer.GetStream().Write(second.Skip(3).ToArray());				// the rest and REMOVE
				Assert.Equal("COUPON 7", next());
				Assert.Equal("COUPON 8", next());
				Assert.Equal("disconnect", next());
			}

			coupon.startServer(ClientPacket.COUPON, (byte)1, "X");
			using(TcpClient peer = accept()) {
				BinaryReader request	= new BinaryReader(peer.GetStream());
				// Closing with no reply must still end in a disconnect.
				request.ReadBytes(request.ReadInt16() - 2);			// the whole request, then a close with no reply
			}
			Assert.Equal("disconnect", next());

			coupon.startServer(ClientPacket.COUPON, (byte)1, "X");
			using(TcpClient peer = accept()) {
				// A length of 2 counts only itself, yet an id follows; the client reports an
				// IOException, then disconnects.
				peer.GetStream().Write(new byte[] { 2, 0, (byte)ServerPacket.COUPON });
				Assert.Equal("failed IOException", next());
				Assert.Equal("disconnect", next());
			}
		}
	}
}
