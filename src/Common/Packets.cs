namespace Common {
	/// <summary>
	/// Packet ids the client sends, at offset 2 of every packet.
	/// </summary>
	public enum ClientPacket : byte {
		COUPON	= 1,
		REMOVE	= 2,
	}

	/// <summary>
	/// Packet ids the server sends, at offset 2 of every packet. None may be 0x7D ('}'), the first
	/// byte of the base64 marker.
	/// </summary>
	public enum ServerPacket : byte {
		HEARTBEAT	= 1,
		COUPON		= 2,
		ERROR		= 3,
		REMOVE		= 4,
	}

	/// <summary>
	/// Reasons of an ERROR packet of kind 1 (coupon error).
	/// </summary>
	public enum ErrorCoupon : byte {
		NO_USER						= 1,
		COUPON_NOT					= 2,
		COUPON_ALREADY_USE			= 3,
		COUPON_VALIDITY_EXCEEDS		= 4,
		COUPON_COUNT_OVER			= 5,
		COUPON_FAILED				= 6,
		COUPON_DAY_NOT				= 7,
	}
}
