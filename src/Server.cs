/*
 * Runs a TCP client connection on its own worker thread and frames traffic as packets whose first
 * two bytes hold the total length. A subclass's startServer sets the address and calls runServer,
 * which starts run. run connects, raises the connect events, then polls the socket, gathers bytes
 * and hands each complete packet to the overridable packetProc. setInterrupt sets the flag the
 * loop checks and sends a REMOVE packet; the loop then exits, the socket is closed and
 * onDisconnectListener fires. The flags and mSocket are shared between the caller's thread and the
 * worker without locks.
 */
using System;
using System.Net;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Text;

using Common;

namespace Server {
	public class Server {
		protected static string DEBUG_TAG = "*** Server ***";
		protected static bool m_bFlagLog = false;

		public enum Type {
			COUPON,
			COUPON_TEST,
		}

		private class Error {
			public static int TIME_OUT = 1;
			public static int CONNECT_FAILED = 2;
		}

		/// <summary>
		/// Size of the reassembly buffer and also the largest packet length run accepts;
		/// BUFFER_TEMP_MAX caps what one Receive call may read.
		/// </summary>
		public static int BUFFER_MAX = 10000;
		public static int BUFFER_TEMP_MAX = 2000;

		protected Socket		mSocket;
		protected Type			m_nType;
		protected string		m_strServerAddr;
		protected int			m_nServerPort;
		protected string		m_strNotice;
		protected bool			m_bIsPacketSent;
		protected bool			m_bIsInterrupt;
		protected bool			m_bIsRunning;
		/// <summary>
		/// Id of the request to replay once connected, stored as its byte value, or -1 for none;
		/// mLastObjs holds that request's arguments.
		/// </summary>
		protected int			m_nLastPacket;
		protected object[]		mLastObjs = null;


		protected long	m_nLiveTimer = 0;
		protected long	m_nRecvTimer = 0;
		
		public delegate void OnConnectListener(Type _type);
		public event OnConnectListener onConnectListener;
		
		public delegate void OnConnectFailedListener(Type _type, Common.ClientPacket _packet, Exception e);
		public event OnConnectFailedListener onConnectFailedListener;

		public delegate void OnDisconnectListener(Type _type);
		public event OnDisconnectListener onDisconnectListener;

		public enum State {
			START,
			RECEIVED,
		}

		public delegate void OnProgressListener(Type _type, byte _packet, State _state);
		public event OnProgressListener onProgressListener;



		public Server() {

		}

		public Server(Type _type) {
			m_nType				= _type;
			init();
			
			if(m_bFlagLog)Log.i(DEBUG_TAG, string.Format("create .. _type {0}", getType()));
		}

		/// <summary>
		/// Resets the connection state and detaches every onConnectListener handler. A subclass
		/// must therefore subscribe after the base constructor has run this, and calling it again
		/// drops those handlers.
		/// </summary>
		public void init()
		{
			if(m_bFlagLog) Log.i(DEBUG_TAG, "init.. ");

			if(mSocket != null) {
				if(!mSocket.Connected) {
					try {
						mSocket.Close();
					} catch(IOException e) {
						Log.i(DEBUG_TAG, e.Message);
					}
				}
				mSocket = null;
			}

			
			m_bIsPacketSent = false;
			m_bIsInterrupt = false;
			m_bIsRunning = false;

			m_nLastPacket = -1;
			mLastObjs = null;

			m_strServerAddr		= "";
			m_nServerPort		= 0;
			m_strNotice			= "";

			this.onConnectListener = null;
		}

		public void setServerInfo(string _ip, int _port)
		{
			m_strServerAddr	= _ip;
			m_nServerPort	= _port;
		}

		public Type getType()
		{
			return m_nType;
		}

		/** 	접속.. 
			@return : true -> 메인 스레드 실행.
		*/
		public virtual bool startServer(ClientPacket _packet, params object[] _objs)
		{
			if(m_bFlagLog) Log.i(DEBUG_TAG, "startServer .. _packet {0}, _objs {1}", _packet, (_objs != null ? _objs.Length : 0));

			return false;
		}

		/// <summary>
		/// True only while the worker is inside run and no interrupt is pending; after runServer it
		/// stays false until the new thread sets m_bIsRunning.
		/// </summary>
		public bool isRunning()
		{
			return m_bIsRunning && !m_bIsInterrupt;
		}

		/** 	쓰레드 강제 종료 
		*/
		public void setInterrupt()
		{
			// The worker notices this flag on its next loop pass, within about one 50 ms sleep,
			// and leaves through the finally block.
			m_bIsInterrupt	= true;
			sendDisconnect();
			
			if(m_bFlagLog) Log.i(DEBUG_TAG, string.Format("setInterrupt .. type {0}", getType()));
		}

		/** 	서버로부터 응답상태 체크 
		*/
		public bool isPacketSent()
		{
			return m_bIsPacketSent;
		}

		public int getLastPacket()
		{
			return m_nLastPacket;
		}

		public void resetLastPacket()
		{
			m_nLastPacket	= -1;
			mLastObjs		= null;
		}

		/** 	서버접속
		*/
		protected void runServer()
		{
			if(m_bFlagLog) Log.i(DEBUG_TAG, "runServer .. ");
			
			m_bIsPacketSent = false;
			m_bIsInterrupt = false;
			m_bIsRunning	= false;
			
			m_nLiveTimer	= DateTime.Now.Ticks;
			m_nRecvTimer	= DateTime.Now.Ticks;
			
			new Thread(new ThreadStart(run)).Start();
		}

		/** 	쓰레드 상에서 실행 */
		private void run()
		{
			if(m_bFlagLog) Log.i(DEBUG_TAG, "run .. {0} start", getType());

			try {
				m_bIsRunning	= true;
				m_bIsInterrupt	= false;

				if(onProgressListener != null) onProgressListener(getType(), (byte)m_nLastPacket, State.START);

				if(m_bFlagLog) Log.i(DEBUG_TAG, "run .. {0} start server connecting... server ip : {1}, port : {2}", getType(), m_strServerAddr, m_nServerPort);

				
				IPEndPoint	endPoint = null;
				try {
					// An address that IPAddress.Parse rejects is treated as a host name, and the
					// first DNS result is used.
					endPoint = new IPEndPoint (IPAddress.Parse (m_strServerAddr), m_nServerPort);
				} catch {
					IPAddress ip = Dns.GetHostAddresses(m_strServerAddr)[0];
					if(m_bFlagLog) Log.i(DEBUG_TAG, "dns {0} -> ip {1}", m_strServerAddr, ip);

					endPoint = new IPEndPoint(ip, m_nServerPort);
				}

				mSocket	= new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				mSocket.Connect(endPoint);

				if(mSocket.Connected) {
					if(onConnectListener != null) onConnectListener(getType());
					if(m_bFlagLog) Log.i(DEBUG_TAG, "run .. {0} connect success!!", getType());
				} else {
					if(onConnectFailedListener != null) onConnectFailedListener(getType(), (ClientPacket)m_nLastPacket, null);
					if(m_bFlagLog) Log.i(DEBUG_TAG, "run .. {0} connect failed!!", getType());

					setInterrupt();
				}

				int nOffsetLen		= 0;
				int nBuffLen		= 0;
				byte[] recv_buffer	= new byte[BUFFER_MAX];
				byte[] temp_buffer	= new byte[BUFFER_TEMP_MAX];

				// Each pass appends what is available, then cuts as many complete packets as the
				// buffer holds off its front.
				while(!m_bIsInterrupt) {
					// Readable with nothing available means the server closed the connection.
					if(mSocket.Poll(0, SelectMode.SelectRead)) {
						// This is the room left in recv_buffer, at most 2000 bytes per call. It
						// never reaches zero while waiting: lengths above BUFFER_MAX are rejected,
						// so a full buffer of 10000 bytes always holds a whole packet, and the
						// inner loop drains it first.
						int nRecvMax	= Math.Min(BUFFER_TEMP_MAX, BUFFER_MAX - nOffsetLen);
						nBuffLen	= mSocket.Receive(temp_buffer, 0, nRecvMax, SocketFlags.None);

						if(nBuffLen > 0) {
							for(int i=0; i<nBuffLen; i++) recv_buffer[nOffsetLen+i] = temp_buffer[i];
							nOffsetLen	+= nBuffLen;
						} else m_bIsInterrupt	= true;		// closed: the loop ends as on setInterrupt

						// The length field counts its own two bytes. For example, with 7 bytes
						// buffered and a length of 5, packetProc gets the first 5, the last 2 move
						// to the front and nOffsetLen becomes 2. If those two bytes announce 9,
						// the loop breaks and waits for 7 more bytes.
						while(nOffsetLen >= 2) {
							int nOffset	= 0;
							short nLen	= Parse.getShort(recv_buffer, ref nOffset);

							// A length of 2 or less carries no packet id and would never advance
							// the buffer. Such a length, or an oversize one, ends the connection
							// through the catch below.
							if(nLen <= 2 || nLen > BUFFER_MAX) {
								throw new IOException(string.Format("invalid packet length {0}", nLen));
							}

							if(nOffsetLen >= nLen) {
								if(m_bFlagLog) Log.i(DEBUG_TAG, "run .. {0} Packet length : {1}", getType(), nLen);
								if(onProgressListener != null) onProgressListener(getType(), (byte)m_nLastPacket,  State.RECEIVED);

								this.packetProc( recv_buffer, nLen );

								if(nOffsetLen > nLen) {
									for(int i=nLen; i<nOffsetLen; i++) recv_buffer[i-nLen] = recv_buffer[i];
								}
								
								if(m_bFlagLog) Log.i(DEBUG_TAG, "nOffset {0}, nLen {1} = {2}", nOffsetLen, nLen, nOffsetLen - nLen);
								nOffsetLen	-= nLen;

							} else {
								break;
							}
						}

					}       
					
					Thread.Sleep(50);
				}

			} catch(Exception e) {
				// Any failure, such as DNS, connect, receive or framing, reports the last request
				// with the exception. The finally block still closes the socket and raises
				// onDisconnectListener.
				if(onConnectFailedListener != null) onConnectFailedListener(getType(), (ClientPacket)m_nLastPacket, e);
				if(m_bFlagLog) {
					Log.i(DEBUG_TAG, "run .. {0} connect failed!!", getType());
					Log.i(DEBUG_TAG, e.ToString());
				}
			} finally {
				if(mSocket != null) {
					if(mSocket.Connected) {
						try {
							mSocket.Shutdown(SocketShutdown.Both);
						} catch(SocketException e) {
							Log.i(DEBUG_TAG, "close exception {0}", e.Message);
						}
						mSocket.Disconnect(false);
					}
					mSocket.Close();

					mSocket	= null;
				}

				if(onDisconnectListener != null) onDisconnectListener(getType());
			}
			
			if(m_bFlagLog) Log.i(DEBUG_TAG, "run .. {0} finish", getType());
			
			// Reached after the finally block; clearing the flags lets isRunning report false so a
			// later startServer runs a new connection.
			m_bIsRunning	= false;
			m_bIsInterrupt	= false;
		}

		/// <summary>
		/// Byte 2, right after the length field, is the packet id. The base only records when a
		/// heartbeat arrives; subclasses override this for their own packets.
		/// </summary>
		public virtual void packetProc(byte[] _buff, int _length)
		{
			int nOffset = 2;
			if(m_bFlagLog) Log.i(DEBUG_TAG, "PacketProc .. packet {0}, length {1}", _buff[nOffset], _length);

			if(_buff[nOffset] == (byte)ServerPacket.HEARTBEAT) {
				++nOffset;
				m_nRecvTimer	= DateTime.Now.Ticks;
			}
			
		}

		/** 	서버로 패킷전송 */
		public bool sendPacket(PacketBuffer _packet)
		{
			return sendPacket(_packet.getBuffer(), _packet.getLength());
		}

		/** 	서버로 패킷전송 */
		public bool sendPacket(byte[] _data, int _len)
		{
			bool bResult = false;

			try {
				Socket socket	= mSocket;		// the worker may null mSocket meanwhile
				if(ServerInfo.BASE64_ENCODING) {
					// Only the bytes after the caller's length field are encoded. The frame is the
					// new length, two '}' bytes, then the encoded text, so an 8-byte encoding
					// gives a 12-byte send with 12 in the length field.
					byte[]	bBase64		= Common.Base64.Base64.encode(_data, 2, _len - 2);
					int		nBase64Len	= bBase64.Length;
					Log.i(DEBUG_TAG, "bBase64 '{0}'", Encoding.Default.GetString(bBase64));

					byte[]	bPacket		= new byte[nBase64Len + 4];	// { } + PacketLen 2 bytes + body 

					Array.Copy(Encoding.Default.GetBytes("}}"), 0, bPacket, 2, 2);
					Array.Copy(bBase64, 0, bPacket, 4, nBase64Len);
					Parse.setShort((short)(nBase64Len + 4), bPacket, 0);		// PacketLen setting

					if(socket != null) socket.Send(bPacket, 0, nBase64Len + 4, SocketFlags.None);
				} else {
					// Plain mode writes the length into the caller's own array, so _data must
					// reserve its first two bytes.
					Parse.setShort((short)_len, _data, 0);
					if(socket != null) socket.Send(_data, 0, _len, SocketFlags.None);
				}
				
				// When there is no socket, nothing is sent and this reports false.
				bResult		= socket != null;
			} catch(Exception e) when(e is SocketException || e is ObjectDisposedException) {
				Log.i(DEBUG_TAG, e.StackTrace);
			}
			
			return bResult;
		}

		public void sendDisconnect()
		{
			// The first two bytes stay free for the length that sendPacket writes. The body is the
			// REMOVE id alone, and the send length is the header plus whatever setByte reports
			// written.
			int nOffset = 2;				// header[2]
			byte[] buff	= new byte[32];
		
			nOffset += Common.Parse.setByte((byte)ClientPacket.REMOVE, buff, nOffset);

			this.sendPacket(buff, nOffset);
		}

	}
}
