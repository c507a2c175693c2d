/*
 * Empty component that requires StoreInformation and IgSkirmishScript on its GameObject.
 */
using IG.Ai.Combines;
using UnityEngine;

[RequireComponent(typeof(StoreInformation))]
[RequireComponent(typeof(IgSkirmishScript))]
[SaveGameCoroutineSerialize]
public class MEX_Skirmish_1 : MonoBehaviour {}
