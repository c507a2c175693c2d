using System;

namespace LORROTEC.FendeTia.Ai
{
	/// <summary>
	/// A misuse of the AI's objects (a behaviour bound twice, an unknown behaviour type).
	/// </summary>
	public class AiException : Exception
	{
		public AiException ( string message )
			: base(message)
		{
		}
	}
}
