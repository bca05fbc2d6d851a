// A small replacement for the ModularWorkshop mod library: the workshop's group catalogue, attachment
// points, parts, stocks, the firearm requirement link, the modular firearm and the workbench platform,
// with only the members that src/ calls or reads by reflection, written from those callers.
using System.Collections.Generic;
using FistVR;
using OpenScripts2;
using UnityEngine;

namespace ModularWorkshop
{
    public static class ModularWorkshopManager
    {
        public static Dictionary<string, ModularWorkshopPartsDefinition> ModularWorkshopPartsGroupsDictionary = new Dictionary<string, ModularWorkshopPartsDefinition>();
    }

    public class ModularWorkshopPartsDefinition : ScriptableObject
    {
        public string ModularPartsGroupID;
        public string DisplayName;
        public List<GameObject> ModularPrefabs = new List<GameObject>();
        public Dictionary<string, GameObject> PartsDictionary = new Dictionary<string, GameObject>();
    }

    public class ModularWeaponPartsAttachmentPoint
    {
        public string ModularPartsGroupID;
        public Transform ModularPartPoint;
        public Transform ModularPartUIPoint;
        public TransformProxy ModularPartUIPointProxy;
        public bool IsPointDisabled;
    }

    public class ModularWeaponPart : MonoBehaviour
    {
        public string Name;
        public ModularWeaponPartsAttachmentPoint[] SubAttachmentPoints = new ModularWeaponPartsAttachmentPoint[0];
        public Transform[] ParentToFirearm = new Transform[0];
        public string[] AlsoOccupiesPointWithModularPartsGroupIDs = new string[0];
#pragma warning disable 414
        private Transform[] _childObjects = new Transform[0];
#pragma warning restore 414

        public void DisablePart()
        {
            enabled = false;
        }

        public void EnablePart()
        {
            enabled = true;
        }
    }

    public class ModularStock : ModularWeaponPart
    {
        public Transform StockPoint;
        public bool ActsLikeStock = true;
        public bool ChangesPosePosition;
        public TransformProxy CustomPoseOverrideProxy;
        public TransformProxy CustomPoseOverride_TouchProxy;
    }

    public class ModularStockExtension : ModularWeaponPart
    {
        public Transform StockPoint;
        public bool ActsLikeStock = true;
    }

    public interface IPartFireArmRequirement
    {
        FVRFireArm FireArm { get; set; }
    }

    /// <summary>
    /// An addon on a part that needs the firearm it sits on; it keeps the firearm it is handed.
    /// </summary>
    public class PartFireArmRequirementAddon : MonoBehaviour, IPartFireArmRequirement
    {
        public FVRFireArm FireArm { get; set; }
    }

    public class ModularFVRFireArm
    {
        public ModularWeaponPartsAttachmentPoint ModularBarrelAttachmentPoint;
        public ModularWeaponPartsAttachmentPoint ModularHandguardAttachmentPoint;
        public ModularWeaponPartsAttachmentPoint ModularStockAttachmentPoint;
#pragma warning disable 414
        private List<string> _occupiedPartsPoints = new List<string>();
#pragma warning restore 414
    }

    public interface IModularWeapon
    {
        ModularFVRFireArm GetModularFVRFireArm { get; }
        ModularWeaponPartsAttachmentPoint[] ModularWeaponPartsAttachmentPoints { get; }
        List<ModularWeaponPartsAttachmentPoint> SubAttachmentPoints { get; }
        Dictionary<string, ModularWeaponPartsAttachmentPoint> AllAttachmentPoints { get; }
        ModularWorkshopPlatform WorkshopPlatform { get; }
    }

    public class ModularClosedBoltWeapon : ClosedBoltWeapon, IModularWeapon
    {
        public ModularFVRFireArm ModularFireArm = new ModularFVRFireArm();

        public ModularFVRFireArm GetModularFVRFireArm
        {
            get { return ModularFireArm; }
        }

        public ModularWeaponPartsAttachmentPoint[] ModularWeaponPartsAttachmentPoints { get; set; }

        public List<ModularWeaponPartsAttachmentPoint> SubAttachmentPoints { get; set; }

        public ModularWorkshopPlatform WorkshopPlatform { get; set; }

        /// <summary>
        /// Every point of the firearm keyed by its group ID: barrel, handguard, stock, the other
        /// points, then the sub-points of mounted parts.
        /// </summary>
        public Dictionary<string, ModularWeaponPartsAttachmentPoint> AllAttachmentPoints
        {
            get
            {
                List<ModularWeaponPartsAttachmentPoint> points = new List<ModularWeaponPartsAttachmentPoint>();
                points.Add(ModularFireArm.ModularBarrelAttachmentPoint);
                points.Add(ModularFireArm.ModularHandguardAttachmentPoint);
                points.Add(ModularFireArm.ModularStockAttachmentPoint);
                if (ModularWeaponPartsAttachmentPoints != null) points.AddRange(ModularWeaponPartsAttachmentPoints);
                if (SubAttachmentPoints != null) points.AddRange(SubAttachmentPoints);

                Dictionary<string, ModularWeaponPartsAttachmentPoint> all = new Dictionary<string, ModularWeaponPartsAttachmentPoint>();
                for (int i = 0; i < points.Count; i++)
                {
                    if (points[i] != null && !string.IsNullOrEmpty(points[i].ModularPartsGroupID))
                    {
                        all[points[i].ModularPartsGroupID] = points[i];
                    }
                }
                return all;
            }
        }
    }

    public class ModularFVRPhysicalObject : MonoBehaviour
    {
        public ModularWeaponPartsAttachmentPoint[] ModularWeaponPartsAttachmentPoints;
        public List<ModularWeaponPartsAttachmentPoint> SubAttachmentPoints;
        public ModularWorkshopPlatform WorkshopPlatform;
    }

    public class ModularWorkshopPlatform : MonoBehaviour
    {
        private Dictionary<string, GameObject> _UIScreens = new Dictionary<string, GameObject>();

        /// <summary>
        /// Takes the point's workbench screen off the platform and destroys it.
        /// </summary>
        public void RemoveUIFromPoint(ModularWeaponPartsAttachmentPoint point)
        {
            GameObject screen;
            if (point == null || point.ModularPartsGroupID == null || !_UIScreens.TryGetValue(point.ModularPartsGroupID, out screen)) return;
            _UIScreens.Remove(point.ModularPartsGroupID);
            Destroy(screen);
        }
    }
}
