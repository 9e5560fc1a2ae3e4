// Stand-in for the game's types: NPCs and their avatars, map pieces, properties, building, weather.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.NPCs
{
    public partial class NPC : MonoBehaviour
    {
        public string ID;
        public NPCMovement Movement;
        public Avatar Avatar;
    }

    public static partial class NPCManager
    {
        public static Il2CppSystem.Collections.Generic.List<NPC> NPCRegistry = new();
    }

    /// <summary>Not inlined, so Harmony patches on these hold for every caller.</summary>
    public partial class NPCMovement : MonoBehaviour
    {
        public Vector3 Velocity { [MethodImpl(MethodImplOptions.NoInlining)] get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Warp(Vector3 position) => transform.position = position;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Warp_Client(Vector3 position) => Warp(position);

        /// <summary>Somewhere an NPC can stand: there is ground within 2 m below it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsNPCPositionValid(Vector3 position)
            => Physics.Raycast(position + Vector3.up, Vector3.down, out _, 3f, -1, QueryTriggerInteraction.Ignore);
    }

    public partial class NPCAnimation : MonoBehaviour
    {
        public NPC npc;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void UpdateMovementAnimation()
        {
            var a = npc != null && npc.Avatar != null ? npc.Avatar.Animation : null;
            if (a != null && npc.Movement != null) a.SetMotion(npc.Movement.Velocity, false);
        }
    }
}

namespace Il2CppScheduleOne.AvatarFramework
{
    public partial class Avatar : MonoBehaviour
    {
        public float _cullingRange = 60f, _visibilityRangeSqr = 3600f;
        public AvatarAnimation Animation;
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Animation
{
    /// <summary>Holds the pose it is given (nothing is drawn here).</summary>
    public partial class AvatarAnimation : MonoBehaviour
    {
        Vector3 _motion; bool _run; float _direction, _strafe;
        public void SetMotion(Vector3 motion, bool run) { _motion = motion; _run = run; }
        public void SetDirection(float direction) => _direction = direction;
        public void SetStrafe(float strafe) => _strafe = strafe;
    }
}

namespace Il2CppScheduleOne.Map
{
    /// <summary>Sits on an object whose box collider's top is the water line.</summary>
    public partial class WaterCollider : MonoBehaviour { }

    public partial class NPCEnterableBuilding : MonoBehaviour
    {
        public string BuildingName;
        public Il2CppReferenceArray<StaticDoor> Doors = new(0);
    }
}

namespace Il2CppScheduleOne.Doors
{
    public partial class StaticDoor : MonoBehaviour
    {
        /// <summary>Where one stands to use the door, outside.</summary>
        public Transform AccessPoint;
    }
}

namespace Il2CppScheduleOne.Property
{
    public partial class Property : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Property> Properties = new(), OwnedProperties = new();
        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Tiles.Grid> Grids = new();
        public Il2CppReferenceArray<BoxCollider> propertyBoundsColliders = new(0);
    }
}

namespace Il2CppScheduleOne.Building
{
    public partial class BuildManager : MonoBehaviour
    {
        public Material ghostMaterial_White, ghostMaterial_Red;
        public void PlayBuildSound(BuildableItemDefinition.EBuildSoundType type, Vector3 point)
            => AudioSource.PlayClipAtPoint(AudioClip.Create("Build_" + type, 1, 1, 44100, false), point, 1f);
    }
}

namespace Il2CppScheduleOne.Weather
{
    public partial class RainController : MonoBehaviour { }
}
