using System;

namespace Common {
	public class Log {
		/** 	콘솔에 한 줄 출력. args 가 없으면 format 을 그대로 쓴다. */
		public static void i(string _tag, string _format, params object[] _args)
		{
			Console.WriteLine("{0} {1}", _tag, _args.Length > 0 ? string.Format(_format, _args) : _format);
		}
	}
}
