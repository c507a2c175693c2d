/*
 * Declares how a behaviour is made from its behaviour type.
 */
namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
	public interface IBehaviourFactory
	{
		IBehaviour CreateBehaviourByType ( BehaviourType behaviourType );
	}
}
