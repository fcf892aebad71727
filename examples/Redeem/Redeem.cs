// Redeems one coupon: Redeem HOST PORT GAME_ID TYPE CODE. The library's own log shows the items
// or the refusal.
using System;
using System.Collections.Generic;
using System.Threading;

using Common;
using Server;

public class Redeem {
	public static void Main(string[] _args)
	{
		ServerInfo server	= new ServerInfo(_args[0], int.Parse(_args[1]));
		ServerInfo.set(ServerInfo.DEVICE_TYPE, ServerInfo.CLIENT_VERSION, new List<ServerInfo> { server, server }, false);

		ManualResetEvent finished	= new ManualResetEvent(false);
		ServerCoupon coupon	= new ServerCoupon(_args[2]);
		coupon.onConnectFailedListener	+= (type, packet, e) => Console.WriteLine("connect failed: {0}", e?.Message);
		coupon.onDisconnectListener		+= type => finished.Set();

		coupon.startServer(ClientPacket.COUPON, byte.Parse(_args[3]), _args[4]);
		finished.WaitOne();
	}
}
