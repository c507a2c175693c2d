/*
 * Defines the game's event payloads as nested subclasses of IgGameEvent, each a plain set of
 * public fields, together with a static broadcast hub for them. A producer fills an event object
 * and passes it to Fire, and the private singleton Dispatcher calls every handler registered
 * through AddHandler, synchronously. A handler can then pass the event to Dispatch, which uses
 * reflection to call an OnGameEvent overload on some object, chosen by the event's runtime type
 * and any extra argument types. RmHandler reaches the dispatcher only when isInstantiated reports
 * that it exists.
 */
using System;
using System.Reflection;
using UnityEngine;

/// <summary>
/// The base class carries no fields of its own, so handlers tell events apart by their runtime
/// type, either with type checks or through the reflective Dispatch below.
/// </summary>
public class IgGameEvent {
    public class MissionStart : IgGameEvent {
        public IgDatabase.Mission mission;
        public IgMissionDifficulty difficulty;
        public IgUnit[] team;
    }
    public class MissionEnd : IgGameEvent {
        public IgDatabase.Mission mission;
        public IgMissionDifficulty difficulty;
        public IgStats.MissionMode mode;
        public object missionResults;
        public int team;
        public bool victory;
        public bool surrender;
        public bool restart;
        public int enemies;
        public int survivors;
        public bool boss;
        public bool perfect;
        public int skirmishRounds;
    }
    public class Death : IgGameEvent {
        public IgUnit victim;
        public IgUnit killer;
        public IgDatabase.Mission mission;
        public IgSkill skill;
        public int distance;
        public IgUnit.DieReason reason;
        public bool isGunlayerTarget;
    }
    public class Bury : IgGameEvent {
        public IgUnit unit;
    }
    public class Damage : IgGameEvent {
        public IgUnit attacker;
        public IgUnit target;
        public int hp;
        public int armor;
        public bool returnFire;
    }
    public class SkillUse : IgGameEvent {
        public IgSkill skill;
        public IgUnit owner;
        public IgUnit[] targets;
        public bool returnFire;
    }
    public class SkillEffect : IgGameEvent {
        public IgUnit unit;
        public IgSkill skill;
        public bool add;
    }
    public class Move : IgGameEvent {
        public IgUnit unit;
        public IgUnit.Side side;
        public int steps;
        public bool special;
    }
    public class UnitInCell : IgGameEvent {
        public IgUnit unit;
        public IgCoord newCell;
        public IgCoord prevCell;
    }
    public class Trigger : IgGameEvent {
        public bool enter;
        public IgUnit unit;
        public IgCellTrigger trigger;
    }
    public class ItemUse : IgGameEvent {
        public IgSkill item;
        public IgUnit owner;
        public IgUnit target;
    }
    public class ItemPurchase : IgGameEvent {
        public enum From {
            Shop,
            Recipe,
        }
        public string item;
        public int count;
        public IgCurrencyConverter.Price price;
        public From from;
    }
    public class RecipeUsed : IgGameEvent {
        public IgDatabase.Recipe recipe;
        public bool canNextRecipeByItem;
    }
    public class ItemTransfer : IgGameEvent {
        public string item;
        public string unit;
    }
    public class UnitPurchase : IgGameEvent {
        public string unit;
        public IgCurrencyConverter.Price price;
    }
    public class AmmoPurchase : IgGameEvent {
        public string id;
        public IgCurrencyConverter.Price price;
    }
    public class UnitUpgrade : IgGameEvent {
        public string unit;
        public string what;
        public int level;
        public IgCurrencyConverter.Price price;
    }
    public class Money : IgGameEvent {
        public int amount;
        public IgReasonForSpending reason;
    }
    public class Gems : IgGameEvent {
        public int amount;
        public IgReasonForSpending reason;
    }
    public class ChestOpen : IgGameEvent {
        public string id;
        public string lootId;
        public int money;
        public string item;
    }
    public class ChestLoss : IgGameEvent {
        public string id;
        public bool removed;
    }
    public class Spotted : IgGameEvent {
        public int spotterId;
        public int spottedId;
    }
    public class Door : IgGameEvent {
        public IgDoor door;
    }
    public class Switch : IgGameEvent {
        public IgSwitch swtch;
    }
    public class Spawn : IgGameEvent {
        public IgUnit unit;
    }
    public class PreStartTurn : IgGameEvent {
        public int turn;
        public IgUnit.Side side;
    }
    public class StartTurn : IgGameEvent {
        public int turn;
        public IgUnit.Side side;
    }
    public class UnitResurrected : IgGameEvent {
        public string unit;
    }
    public class CurrencyPurchase : IgGameEvent {
        public IgCurrency type;
        public int amount;
    }
    public class EnergyEvent : IgGameEvent {
        public int count_old;
        public int count_new;
        public bool byUser;
        public string mid;
    }
    public class SpecialRewardEvent : IgGameEvent {
        public string id;
        public string type;
        public int count;
    }
    public class PickupLoot : IgGameEvent {
        public IgLoot loot;
        public IgUnit dropper;
        public IgUnit gravedigger;
        /// <summary>
        /// Declaring the three-argument constructor removes the implicit parameterless one, so this
        /// empty constructor keeps plain construction and object-initializer syntax working.
        /// </summary>
        public PickupLoot() {
        }
        public PickupLoot(IgLoot _loot, IgUnit _dropper, IgUnit _gravedigger) {
            loot = _loot;
            dropper = _dropper;
            gravedigger = _gravedigger;
        }
        /// <summary>
        /// These type tests are false when loot is null, and they are also true for subclasses of
        /// the tested loot type.
        /// </summary>
        public bool isMoney { get { return loot is IgLootMoney; } }
        public bool isChest { get { return loot is IgLootChest; } }
        public bool isBonus { get { return loot is IgLootBonus; } }
    }
    public class ReturnFire : IgGameEvent {
        public enum Mode {
            Cant,
            Normal,
            Additional,
            AdditionalByItem
        }
        public IgUnit unit;
        public IgUnit target;
        public Mode mode;
    }
    public class BossChangeState : IgGameEvent {
        public IgUnit unit;
        public int stage;
    }
    public class FinishBehavior : IgGameEvent {
        public LORROTEC.FendeTia.Ai.Units.IUnitAi unit;
    }
    /// <summary>
    /// A handler that is already registered is ignored, so it runs at most once per Fire however
    /// often it is added.
    /// </summary>
    static public void AddHandler( Action<IgGameEvent> hndlr ) {
        IgGameEvent.Dispatcher.i.AddHandler(hndlr);
    }
    static public void RmHandler( Action<IgGameEvent> hndlr ) {
        if( IgGameEvent.Dispatcher.isInstantiated )
            IgGameEvent.Dispatcher.i.RmHandler(hndlr);
    }
    /// <summary>
    /// Handlers run in registration order on the caller's thread before Fire returns, and an
    /// exception in one handler stops the handlers after it.
    /// </summary>
    static public void Fire( IgGameEvent evnt ) {
        IgGameEvent.Dispatcher.i.Fire(evnt);
    }

    /// <summary>
    /// Looks up a public OnGameEvent overload for the event's runtime type and invokes it. If
    /// either argument is null or no overload matches, it silently does nothing. An exception
    /// thrown inside the handler arrives wrapped in a TargetInvocationException, as
    /// MethodInfo.Invoke does.
    /// </summary>
    static public void Dispatch( object processor, IgGameEvent evnt ) {
        if( processor == null || evnt == null )
            return;
        Type typeEvent = evnt.GetType();
        Type typeObj = processor.GetType();
        // GetMethod with only a type array searches public methods, so a private or protected
        // OnGameEvent is never found.
        MethodInfo method = typeObj.GetMethod( "OnGameEvent", new Type[]{typeEvent} );
        if( method != null )
            method.Invoke( processor, new object[]{evnt} );
    }
    /// <summary>
    /// Extends Dispatch with extra arguments. For example, Dispatch&lt;bool&gt;(obj, deathEvent,
    /// someUnit) searches for OnGameEvent(Death, &lt;runtime type of someUnit&gt;) and returns its
    /// result cast to bool. When no method matches or an input is null, the result is default(T).
    /// Each element of prms must be non-null, because its runtime type is read to build the
    /// signature.
    /// </summary>
    static public T Dispatch< T >( object processor, IgGameEvent evnt, params object[] prms ) {
        if( processor != null && evnt != null ) {
            Type typeObj = processor.GetType();
            Type typeEvent = evnt.GetType();
            Type[] types;
            // With null or empty prms the signature holds only the event type, which is the same
            // lookup as the non-generic Dispatch.
            if( prms != null && prms.Length > 0 ) {
                types = new Type[ prms.Length + 1 ];
                types[0] = typeEvent;
                for( int i = 0; i < prms.Length; i++ )
                    types[i+1] = prms[i].GetType();
            } else
                types = new Type[]{ typeEvent };

            MethodInfo method = typeObj.GetMethod( "OnGameEvent", types );
            if( method != null ) {
                object[] parameters = new object[ types.Length ];
                parameters[0] = evnt;
                if( prms != null ) {
                    for( int i = 0; i < prms.Length; i++ )
                        parameters[i+1] = prms[i];
                }
                object result = method.Invoke( processor, parameters );
                // The invoked method's return value must be convertible to T by a cast.
                return (T)result;
            }
        }
        return default(T);
    }

    /// <summary>
    /// Private, so the static methods above are the only way to register, remove or fire handlers.
    /// </summary>
    private class Dispatcher : IgSingletonClassic< Dispatcher > {
        event Action< IgGameEvent > onEvent;
        public void AddHandler( Action<IgGameEvent> hndlr ) {
            if( onEvent != null ) {
                // Delegate equality compares target and method, so a second delegate made from the
                // same method on the same object counts as a duplicate.
                foreach( Delegate act in onEvent.GetInvocationList() )
                    if( act == (Delegate)hndlr )
                        return;
            }
            onEvent += hndlr;
        }
        public void RmHandler( Action<IgGameEvent> hndlr ) {
            // Removing a handler that was never added leaves the list unchanged.
            onEvent -= hndlr;
            if( onEvent == null )
                return;
            Delegate[] dels = onEvent.GetInvocationList();
            onEvent = Delegate.Combine( dels ) as Action<IgGameEvent>;
        }
        public void Fire( IgGameEvent evnt ) {
            // Delegates are immutable, so this local copy fixes the handler list for the current
            // broadcast. Handlers added or removed while it runs take effect from the next Fire.
            Action< IgGameEvent > dispatcher = onEvent;
            if( dispatcher != null )
                dispatcher( evnt );
        }
    }
}
