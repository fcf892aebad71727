/*
 * Holds global client settings and a static table that maps each Server.Type to an address and
 * port. set replaces the table, getServer returns null for an unknown type, and the test-mode flag
 * chooses which entry ServerCoupon uses.
 */
using System;
using System.Collections.Generic;

namespace Server {
	public class ServerInfo {
		public static int DEVICE_TYPE		= 1001;
		public static int CLIENT_VERSION	= 100;
		public static bool BASE64_ENCODING	= true;        // base64인코딩모드로 사용하려면 true로
		
		private static SortedList<Server.Type, ServerInfo> mServerList = new SortedList<Server.Type, ServerInfo>();
		
		public static ServerInfo getServer(Server.Type _type)
		{
			if(mServerList.ContainsKey(_type))	return mServerList[_type];
			else								return null;
		}
		
		public static void setServer(Server.Type _type, ServerInfo _server)
		{
			if(mServerList.ContainsKey(_type))	mServerList[_type]	= _server;
			else								mServerList.Add(_type, _server);
		}

		/** Server 관련 초기값 설정 
			@param _device_type : Packet에 실릴 DeviceType. default : 1001
			@param _client_ver : 클라이언트 버젼
			@param _server : 서버 타입 및 IP 와 Port 정보
		*/
		public static void set(int _device_type, int _client_ver, List<ServerInfo> _server, bool _is_test)
		{
			DEVICE_TYPE		= _device_type;
			CLIENT_VERSION	= _client_ver;
			m_bIsTestMode	= _is_test;
			
			mServerList.Clear();
			if(_server != null && _server.Count > 0) {

				// Entries are keyed by list position, so the list must follow Server.Type order:
				// index 0 becomes COUPON and index 1 COUPON_TEST.
				for(byte i=0; i<_server.Count; i++)	mServerList.Add((Server.Type)i, _server[i]);
			}
		}
		
		public ServerInfo (string ip, int port)
		{
			m_strIP		= ip;
			m_nPort		= port;
		}

		public string getIP()
		{
			return m_strIP;
		}
		
		public int getPort()
		{
			return m_nPort;
		}

		private string m_strIP;
		private int m_nPort;
		/// <summary>
		/// Defaults to true, so the test entry is used until set or setTestMode changes it.
		/// </summary>
		private static bool			m_bIsTestMode = true;

		public static bool isTestMode()
		{
			return m_bIsTestMode;
		}

		public static void  setTestMode(bool isTest)
		{
			m_bIsTestMode = isTest;
		}
	}
}
