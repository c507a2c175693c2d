namespace LORROTEC.FendeTia.Ai
{
	/// <summary>
	/// The AI's log, written to the engine's log.
	/// </summary>
	public class AiLogger : ILogger
	{
		private const string prefix = "[AI] ";

		public void Debug ( object message )
		{
			UnityEngine.Debug.Log(prefix + message);
		}

		public void Warn ( object message )
		{
			UnityEngine.Debug.LogWarning(prefix + message);
		}

		public void Error ( object message )
		{
			UnityEngine.Debug.LogError(prefix + message);
		}
	}
}
