// Stand-in for the character controller library: the motor under a character's movement.
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour { }
}
