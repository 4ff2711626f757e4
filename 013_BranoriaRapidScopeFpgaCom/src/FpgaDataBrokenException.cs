/*
 * Exception thrown when data obtained from the FPGA is invalid.
 */
namespace Branoria.RapidScope.FpgaCom
{
	using System;

	/// <summary>FPGAから取得したデータが不正</summary>
	public class FpgaDataBrokenException : ApplicationException
	{
		public FpgaDataBrokenException(string message) : base(message) { }
	}
}
