/*
 * Finds services by type and reports deserialization; initializable services receive the locator.
 */
namespace LORROTEC.FendeTia.Ai.Services
{
	public interface IInitializableService
	{
		void Init ( IServiceLocator locator );
	}

	public interface IServiceLocator
	{
		T FindService<T> ();
		bool IsDeserialization ();
	}
}
