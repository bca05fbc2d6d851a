// A plain stand-in for the game's own FistVR classes: only the firearm fields, firearm types, hands
// and control modes that src/ reads and writes. The game itself is not rebuilt here.
using UnityEngine;

namespace FistVR
{
    public class FVRFireArm : MonoBehaviour
    {
        public Transform StockPos;
        public bool HasActiveShoulderStock;
        public Transform PoseOverride;
        public Transform PoseOverride_Touch;
        public Quaternion m_storedLocalPoseOverrideRot;
    }

    public class ClosedBoltWeapon : FVRFireArm
    {
        public Transform Trigger;
        public bool HasTrigger;
        public Transform FireSelectorSwitch;
    }

    public class Handgun : FVRFireArm
    {
        public Transform Trigger;
        public bool HasTrigger;
        public Transform Safety;
    }

    public class TubeFedShotgun : FVRFireArm
    {
        public Transform Trigger;
        public bool HasTrigger;
        public Transform Safety;
    }

    public class OpenBoltReceiver : FVRFireArm
    {
        public Transform Trigger;
        public Transform FireSelectorSwitch;
    }

    public class BoltActionRifle : FVRFireArm
    {
        public Transform Trigger_Display;
        public Transform FireSelector_Display;
    }

    public class Revolver : FVRFireArm
    {
        public Transform Trigger;
    }

    public enum ControlMode
    {
        Vive,
        Oculus,
        WMR,
        Index
    }

    public class FVRViveHand : MonoBehaviour
    {
        public ControlMode CMode;
    }

    public class FVRMovementManager : MonoBehaviour
    {
        public FVRViveHand[] Hands;
    }

    public static class GM
    {
        public static FVRMovementManager CurrentMovementManager;
    }
}
