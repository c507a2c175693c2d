namespace LORROTEC.FendeTia.Ai.Services
{
	/// <summary>
	/// Marks a service that keeps state of its own (a behaviour bound to one unit): the locator
	/// makes a new one each time it is asked for, where other services are shared.
	/// </summary>
	public interface IServiceCreator
	{
	}
}
