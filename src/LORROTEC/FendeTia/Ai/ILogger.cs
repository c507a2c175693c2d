/*
 * Serializable logging interface for the AI with debug, warning and error levels.
 */
namespace LORROTEC.FendeTia.Ai
{
	[SaveGameSerializeInterface]
	public interface ILogger
	{
		void Debug ( object message );
		void Warn ( object message );
		void Error ( object message );
	}
}
