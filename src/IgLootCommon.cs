/*
 * Defines loot kinds and how each reacts to pickup. IgLootCommon spawns its description's prefab
 * at the pickup point. When money is nonzero, it also shows the amount as floating text, at the
 * prefab's flyout point if one exists. IgLootMoney uses the "money" loot description, and
 * IgLootChest defaults to zero money. IgLootBonus acts on a skill, and SerializeLootAsString saves
 * loot descriptions by id and restores them from the database. Parameterless constructors leave
 * fields at their defaults for the serializer to fill.
 */
using UnityEngine;

using Serialization;

[SaveGameSerialize]
public abstract class IgLootCommon : IgLoot
{
    [Serialize]
    public int money;

    /// <summary>
    /// Saved as its id and looked up again on load, so a save only restores this if the database
    /// still has that id.
    /// </summary>
    [Serialize, Specialist(typeof(SerializeLootAsString))]
    IgDatabase.Loot desc;

    protected IgLootCommon(IgDatabase.Loot desc, int money)
    {
        this.money = money;
        this.desc = desc;
    }

    protected IgLootCommon () {}

    public void Pickup (Vector3 position, IgUnit gravedigger)
    {
        var obj = (desc != null) ? IgLootObject.Create(desc.prefab, position) : null;

        if (money != 0)
        {
            string moneystring = money.ToString();               
            // Falls back to the pickup position when there is no spawned object or it has no
            // flyout transform.
            Vector3 showPointsPos = obj != null && obj.flyoutPos != null? obj.flyoutPos.position : position;
            IgSingletonMonoBehaviour<IgCombatUI>.i.CreateUnitActionPointsAt(showPointsPos, moneystring, IgSingletonMonoBehaviour<IgCombatUI>.i.MoneyPointsColor, false);
        }
	}
	
}

[SaveGameSerialize]
public class IgLootMoney : IgLootCommon
{
    public IgLootMoney(int money) : 
        base(IgSingletonClassic<IgDatabase>.i.GetLootByIndex("money"), money) 
    {
    }
   
    public IgLootMoney () {}
}

[SaveGameSerialize]
public class IgLootChest : IgLootCommon
{
    public IgLootChest(IgDatabase.Loot desc) : base(desc, 0)
    {
    }

    public IgLootChest(IgDatabase.Loot desc, int money) : base(desc, money)
    {
    }
    
    public IgLootChest() { }
}

[SaveGameSerialize]
public class IgLootBonus : IgLoot
{
    [Serialize] IgSkill bonus;
	
	public IgLootBonus(IgSkill bonus)
	{
        this.bonus = bonus;			
	}

    public IgLootBonus () {}

    /// <summary>
    /// Three cases: a skill with a drop object is removed from its cell and replaced by a drop
    /// animation; a self-use skill is applied to its owner; any other skill is applied at the grid
    /// cell.
    /// </summary>
    public void Pickup (Vector3 position, IgUnit gravedigger)
    {
        var bpos = IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord (position);
        
        if (bonus.dropObject != null)
        {
            // Remove bonus from map
            IgSingletonMonoBehaviour<IgCombat>.i.RemoveBonusAtCell(bpos);

            // Add pickup animation
            var drop = IgSingletonMonoBehaviour<IgCombat>.i.AddDropObject(bonus, bpos);
			
            #region tutorial logic		
            
            if (IgGuideDialog.NeedShowBonusDialog())
            {
				// The picking unit may be absent; when present, its path is interrupted before the
				// tutorial dialog appears.
				if (gravedigger)
				{
					gravedigger.InterruptFollowPath();
				}
                IgGuideDialog.ShowBonusDialog(drop.model);                
            }
            
            #endregion
            
        }
        else if (bonus.useOnSelf)
        {
            IgSingletonMonoBehaviour<IgCombat>.i.UseSkill(bonus, bonus.owner);
        }
        else
        {
            IgSingletonMonoBehaviour<IgCombat>.i.UseSkill (bonus, bpos);
        }
    }
}


[SpecialistProvider]
public class SerializeLootAsString : ISpecialist
{
    public object Serialize(object value)
    {            
        // Only the id string goes into the save.
        return ((IgDatabase.Loot)value).id;
    }

    public object Deserialize(object value)
    {
        string id = (string)value;

        return IgSingletonClassic<IgDatabase>.i.GetLootByIndex(id);
    }
}
