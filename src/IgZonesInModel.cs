/*
 * Component holding Inspector-assigned IgUnit.SkillZone entries for a model.
 */
using UnityEngine;

public class IgZonesInModel : MonoBehaviour
{
    #pragma warning disable 0649
    public IgUnit.SkillZone[] skillZones = null;
    #pragma warning restore 0649
}
