// Stand-in for KinematicCharacterController, the game's character mover, which can't be had here: a motor
// is listed in the system while enabled; SetPosition moves its character.
using System.Collections.Generic;
using UnityEngine;

namespace KinematicCharacterController
{
    public partial class KinematicCharacterMotor : MonoBehaviour
    {
        void OnEnable() { if (!KinematicCharacterSystem.CharacterMotors.Contains(this)) KinematicCharacterSystem.CharacterMotors.Add(this); }
        void OnDisable() => KinematicCharacterSystem.CharacterMotors.Remove(this);
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;
    }
    public static partial class KinematicCharacterSystem
    {
        /// <summary>The motors the system moves.</summary>
        public static List<KinematicCharacterMotor> CharacterMotors { get; } = new();
    }
}
