/*
 * Exception thrown when an FPGA response's ID does not match the requesting ID.
 */
namespace Branoria.RapidScope.FpgaCom
{
	using System;

	/// <summary>データ要求IDとFPGAからの応答データのIDが不一致</summary>
	public class RequestIdMismatchException : ApplicationException
	{
        public RequestIdMismatchException(string message) : base(message) { }
    }
}
