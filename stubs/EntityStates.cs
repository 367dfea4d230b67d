// Stand-in for the game Risk of Rain 2's entity states (EntityStates), which can't be had here: the states an
// EntityStateMachine runs, and the void seed's idle state.
using System;
using RoR2;
using UnityEngine.Networking;

namespace EntityStates
{
    public partial struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
        public Type stateType { get; set; }
    }

    public partial class EntityState
    {
        public EntityStateMachine outer { get; internal set; }
        /// <summary>Whether this machine acts here: its object's authority (the server's when it has no identity).</summary>
        public bool isAuthority => outer && outer.networkIdentity ? outer.networkIdentity.hasAuthority : NetworkServer.active;
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { }
        public virtual void Update() { }
        internal static EntityState Instantiate(Type stateType) => stateType != null && typeof(EntityState).IsAssignableFrom(stateType) ? (EntityState)Activator.CreateInstance(stateType) : null;
    }

    public partial class BaseState : EntityState { }
}

namespace EntityStates.VoidCamp
{
    /// <summary>A void seed waiting for players.</summary>
    public partial class Idle : BaseState { }
}
