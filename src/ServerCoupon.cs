/*
 * Implements the coupon client on top of Server. startServer picks the live or test coupon
 * address, stores the request, and either starts a connection or, if one is running, replays the
 * request at once. After connect, CouponServerConnection sends the stored COUPON request through
 * sendCoupon, which allows one outstanding request at a time. packetProc undoes base64 framing
 * when present, then passes COUPON and ERROR replies to onReceiveListener or, without one, only
 * logs their fields. A REMOVE from the server ends the connection.
 */
using System;
using System.Text;

using Common;

namespace Server {
	public class ServerCoupon : Server {
		public delegate void OnReceiveListener(Type _type, PacketBuffer _packet);
		public event OnReceiveListener onReceiveListener;

		protected static string DEBUG_TAG = "*** ServerCoupon **";

		/// <summary>
		/// Static, so the game id from the most recently constructed instance is what every
		/// instance's connection callback sends.
		/// </summary>
		public static string m_strGameID {get;set;}

		public ServerCoupon(string _game_id)   : base(Type.COUPON)
		{
			// m_bFlagLog is the static switch declared on Server, so this enables logging for
			// every Server instance, not only this one.
			ServerCoupon.m_bFlagLog = true;
			m_strGameID				= _game_id;

			// Subscribed after the base constructor has run init, which clears this event.
			this.onConnectListener += new OnConnectListener(CouponServerConnection);
		}
		
		/** 	접속.. 
			@param _packet : ClientPacket
			@param _objs : byte -> type, string -> coupon
			@return : true -> 메인 스레드 실행.
		*/
		public override bool startServer(ClientPacket _packet, params object[] _objs)
		{
			if(m_bFlagLog) Log.i(DEBUG_TAG, "startServer .. packet {0}, objs {1}", _packet, (_objs != null ? _objs.Length : 0));

			if(ServerInfo.isTestMode())
				setServerInfo(ServerInfo.getServer(Type.COUPON_TEST).getIP(), ServerInfo.getServer(Type.COUPON_TEST).getPort());
			else
				setServerInfo(ServerInfo.getServer(Type.COUPON).getIP(), ServerInfo.getServer(Type.COUPON).getPort());

			m_nLastPacket	= (byte)_packet;
			mLastObjs		= _objs;
			
			if(!isRunning()) runServer();
			else {
				CouponServerConnection(getType());
			}

			return true;
		}

		public override void packetProc(byte[] _buff, int _length)
		{
			// base64인코딩모드로 사용중이거나 자체적으로 판단하여 서버측에서 base64 인코딩인 경우 base64 디코딩 해준다.
			if(ServerInfo.BASE64_ENCODING || Encoding.Default.GetString(_buff, 2, 2).CompareTo("}}") == 0) {
				Log.i(DEBUG_TAG, "PacketProc .. Base64 '{0}'", Encoding.Default.GetString(_buff, 2, _length - 2));
				// The base64 holds what follows the length, as in sendPacket: it goes back at offset 2.
				byte[] bDecoded	= Common.Base64.Base64.decode(_buff, 4, _length - 4);
				_buff	= new byte[bDecoded.Length + 2];
				Array.Copy(bDecoded, 0, _buff, 2, bDecoded.Length);
			}

			PacketBuffer packet = new PacketBuffer(_buff);

			// Only COUPON, ERROR and REMOVE are handled. Other ids, heartbeats included, are
			// dropped, since base.packetProc is not called.
			switch(packet.getPacket()) {
				case (byte)ServerPacket.COUPON:
					if(onReceiveListener != null) {
						onReceiveListener(getType(), packet);
						
					} else {
						// Without a listener the reply is read only for logging: a type, a count,
						// then that many entries of short id, int count and int remains.
						int nType	= packet.getInt32();			// nType
						byte count	= packet.getByte();				// count
						
						if(m_bFlagLog) Log.i(DEBUG_TAG, "receive S_COUPON .. Coupon nType {0}, nCount {1}", nType, count);
						
						for(byte i=0; i<count; i++) {
							short nID		= packet.getShort();	// nID
							int nCount		= packet.getInt32();	// nCount
							int nRemains	= packet.getInt32();	// nRemains
							
							
							if(m_bFlagLog) Log.i(DEBUG_TAG, "receive S_COUPON .. nItemID {0} Count {1} Remains {2}", nID, nCount, nRemains);
						}
					}
					break;
				case (byte)ServerPacket.ERROR:
					
					if(onReceiveListener != null) {
						onReceiveListener(getType(), packet);
					} else {
					
						byte error				= packet.getByte();		// error
						Log.i(DEBUG_TAG, "receive S_ERROR .. {0}", error); 
						
						switch(error) {
							// Error 1 is a coupon error whose reason byte decides which fields
							// follow. Every reason except NO_USER adds the coupon string, and
							// COUNT_OVER and DAY_NOT add an int after it.
							case 1:	{	// coupon error
								byte reason				= packet.getByte();		// reason
								if(reason == (byte)ErrorCoupon.NO_USER) {
									if(m_bFlagLog) Log.i(DEBUG_TAG, "receive E_COUPON NO_USER .. \uC720\uC800 \uC815\uBCF4\uAC00 \uC874\uC7AC\uD558\uC9C0 \uC54A\uC2B5\uB2C8\uB2E4.");
								} else if(reason == (byte)ErrorCoupon.COUPON_NOT) {
									string strCoupon		= packet.getString();	// coupon
									if(m_bFlagLog) Log.i(DEBUG_TAG, "receive E_COUPON COUPON_NOT .. '{0}' \uCFE0\uD3F0\uC740 \uC874\uC7AC\uD558\uC9C0 \uC54A\uC2B5\uB2C8\uB2E4.", strCoupon);
								} else if(reason == (byte)ErrorCoupon.COUPON_ALREADY_USE) {
									string strCoupon		= packet.getString();	// coupon
									if(m_bFlagLog) Log.i(DEBUG_TAG, "receive E_COUPON COUPON_ALREADY_USE .. '{0}' \uCFE0\uD3F0\uC740 \uC774\uBBF8 \uC0AC\uC6A9\uB418\uC5C8\uC2B5\uB2C8\uB2E4.", strCoupon);
								} else if(reason == (byte)ErrorCoupon.COUPON_VALIDITY_EXCEEDS) {
									string strCoupon		= packet.getString();	// coupon
									if(m_bFlagLog) Log.i(DEBUG_TAG, "receive E_COUPON COUPON_VALIDITY_EXCEEDS .. '{0}' \uCFE0\uD3F0\uC740 \uC0AC\uC6A9\uAE30\uD55C\uC774 \uB9CC\uB8CC\uB418\uC5C8\uC2B5\uB2C8\uB2E4.", strCoupon);
								} else if(reason == (byte)ErrorCoupon.COUPON_COUNT_OVER) {
									string strCoupon		= packet.getString();	// coupon
									int nMaxCount			= packet.getInt32();
									if(m_bFlagLog) Log.i(DEBUG_TAG, "receive E_COUPON COUPON_COUNT_OVER .. '{0}' \uCFE0\uD3F0\uC740 {1} \uAC1C\uAE4C\uC9C0\uB9CC \uC911\uBCF5 \uC0AC\uC6A9\uD560 \uC218 \uC788\uC2B5\uB2C8\uB2E4.", strCoupon, nMaxCount);
								} else if(reason == (byte)ErrorCoupon.COUPON_FAILED) {
									string strCoupon		= packet.getString();	// coupon
									if(m_bFlagLog) Log.i(DEBUG_TAG, "receive E_COUPON COUPON_FAILED .. '{0}' \uCFE0\uD3F0\uC740 \uC0AC\uC6A9\uD560 \uC218 \uC5C6\uB294 \uCFE0\uD3F0\uC785\uB2C8\uB2E4.", strCoupon);
								} else if(reason == (byte)ErrorCoupon.COUPON_DAY_NOT) {
									string strCoupon		= packet.getString();	// coupon
									int nCouponType			= packet.getInt32();
									if(m_bFlagLog) Log.i(DEBUG_TAG, "receive E_COUPON COUPON_DAY_NOT .. '{0}' \uB0A0\uC9DC\uBCC4\uCFE0\uD3F0\uC740 \uC0AC\uC6A9\uD560 \uC218 \uC5C6\uB294 \uCFE0\uD3F0\uC785\uB2C8\uB2E4.", strCoupon);
								} 
								
								break;
							}
						}
					}
					break;
				case (byte)ServerPacket.REMOVE:
					byte nSendPacket 	= packet.getByte();
					if(m_bFlagLog) Log.i(DEBUG_TAG, "receive S_REMOVE .. \uC11C\uBC84\uB85C\uBD80\uD130 \uC811\uC18D\uC885\uB8CC \uC694\uCCAD - \uC694\uCCAD\uD55C \uD328\uD0B7\uC774 \uC885\uB8CC\uB418\uC5C8\uC74C. nSendPacket {0}", nSendPacket);
					
					// Clearing the sent flag lets sendCoupon send again; setInterrupt also sends
					// REMOVE back before the loop stops.
					m_bIsPacketSent	= false;
					setInterrupt();
					break;
			}
		}



		/** 	서버로 패킷전송 */
		public void sendCoupon(string _game_id, byte _type, string _coupon)
		{
			if(m_bFlagLog) Log.i(DEBUG_TAG, "sendCoupon .. game_id '{0}', _type {1}, _coupon '{2}'", _game_id, _type, _coupon);

			// The flag is set only when sendPacket reports a send, and is cleared by a REMOVE
			// reply, runServer or init.
			if(!m_bIsPacketSent) {
				PacketBuffer packet	= new PacketBuffer(ClientPacket.COUPON, 512);

				packet.add(_game_id);	// game_id
				packet.add(_type);		// type
				packet.add(_coupon);	// coupon

				if(sendPacket(packet)) 
					m_bIsPacketSent	= true;
			}
			
		}
		
		/// <summary>
		/// Runs on the worker thread after connect, or on the caller's thread when startServer
		/// finds a connection already running. mLastObjs[0] must be a boxed byte and [1] a string,
		/// or the casts throw. Any other stored request, or too few objects, closes the connection
		/// and forgets the request.
		/// </summary>
		private void CouponServerConnection(Type _type)
		{
			if(m_bFlagLog) Log.i(DEBUG_TAG, string.Format("CouponServerConnection m_nLastPacket : {0}, objs : {1}", m_nLastPacket, (mLastObjs != null ? mLastObjs.Length : 0)));

			switch(m_nLastPacket) {
				case (byte)ClientPacket.COUPON:
					if(mLastObjs != null && mLastObjs.Length >= 2) {
						sendCoupon(m_strGameID, (byte)mLastObjs[0], (string)mLastObjs[1]);
						return;
					}
					
					break;
			}
			
			setInterrupt();
			resetLastPacket();
		}

	}
}
