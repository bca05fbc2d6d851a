// The start: does the engine's part for one modular closed-bolt rifle built with the stand-ins in
// stubs/. It calls Awake, Start, Update and OnDestroy on the part's MultipleGroupIDAttachment, as the
// engine would, and prints after each what changed in the workshop, the points, the stock and the links.
using System;
using System.Collections.Generic;
using System.Reflection;
using FistVR;
using ModularWorkshop;
using OpenScripts2;
using UnityEngine;

/// <summary>
/// The rifle, its workbench and the part that carries the attachment, as the game would lay them out.
/// </summary>
public class Rifle
{
    public ModularClosedBoltWeapon Firearm;
    public ModularWeaponPart Part;
    public MultipleGroupIDAttachment Attachment;
    public PartFireArmRequirementAddon Addon;
    public ModularWeaponPartsAttachmentPoint Buffer;
    public ModularWeaponPartsAttachmentPoint Muzzle;
    public ModularWeaponPartsAttachmentPoint Rail;
    /// <summary>
    /// Sub-points of Part. StockSubPoint has a mount at part-local z -0.4 and holds Stock;
    /// OpticSubPoint has no mount transform and starts disabled.
    /// </summary>
    public ModularWeaponPartsAttachmentPoint StockSubPoint;
    public ModularWeaponPartsAttachmentPoint OpticSubPoint;
    /// <summary>
    /// BufferTube sits on the Buffer mount, and BufferSpring on the tube's own BufferSprings_AR
    /// sub-point, so both hang under the slot the attachment silences.
    /// </summary>
    public ModularWeaponPart BufferTube;
    public ModularWeaponPart BufferSpring;
    public PartFireArmRequirementAddon BufferAddon;
    public ModularStock Stock;
    public Transform Trigger;
    /// <summary>
    /// The FixedStockPos child that Firearm.StockPos points to when Build returns.
    /// </summary>
    public Transform OriginalStockPos;
    /// <summary>
    /// The platform's private _UIScreens dictionary itself, read by reflection, so screens added
    /// through it belong to the platform and the platform's removals show here.
    /// </summary>
    public Dictionary<string, GameObject> Screens;
    /// <summary>
    /// The modular firearm's private _occupiedPartsPoints list itself, so Print shows its current
    /// content.
    /// </summary>
    public List<string> Occupied;

    /// <summary>
    /// The static group dictionary is cleared first, so a repeated call starts from only the two
    /// groups added here.
    /// </summary>
    public static Rifle Build()
    {
        Rifle r = new Rifle();
        Dictionary<string, ModularWorkshopPartsDefinition> groups = ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary;
        groups.Clear();
        // Handguards_AR lists a prefab whose part Name is SCRHandguard, the same Name as the part
        // built below, so a search by part name such as FindListedPrefab returns
        // SCRHandguard_Prefab.
        AddGroup("Handguards_AR", "Handguard", "SCRHandguard");
        AddGroup("Triggers_AR", "Trigger Group", "ARTrigger", "MatchTrigger");

        GameObject rifleGo = new GameObject("Rifle");
        r.Firearm = rifleGo.AddComponent<ModularClosedBoltWeapon>();
        // With the rifle at the origin, the pose overrides sit at z 0.1 and the fixed stock point
        // at z -0.3; these are the starting values Print reports.
        r.Firearm.PoseOverride = Child(rifleGo.transform, "PoseOverride", 0f, 0f, 0.1f);
        r.Firearm.PoseOverride_Touch = Child(rifleGo.transform, "PoseOverride_Touch", 0f, 0f, 0.1f);
        r.OriginalStockPos = Child(rifleGo.transform, "FixedStockPos", 0f, 0f, -0.3f);
        r.Firearm.StockPos = r.OriginalStockPos;
        r.Firearm.WorkshopPlatform = new GameObject("Workbench").AddComponent<ModularWorkshopPlatform>();
        r.Screens = (Dictionary<string, GameObject>)Private(typeof(ModularWorkshopPlatform), "_UIScreens").GetValue(r.Firearm.WorkshopPlatform);
        r.Occupied = (List<string>)Private(typeof(ModularFVRFireArm), "_occupiedPartsPoints").GetValue(r.Firearm.ModularFireArm);
        // Marks three slots occupied: the handguard slot, Grip_AR (the extra slot the part claims
        // through AlsoOccupiesPointWithModularPartsGroupIDs) and the buffer tube slot.
        r.Occupied.AddRange(new string[] { "Handguards_AR", "Grip_AR", "BufferTubes_AR" });

        // The handguard point goes on ModularHandguardAttachmentPoint, not in the points array.
        // AllAttachmentPoints then keys Handguards_AR, BufferTubes_AR, Muzzle_AR and Rail_AR,
        // skipping the null barrel and stock points.
        ModularWeaponPartsAttachmentPoint handguard = Point(rifleGo.transform, "Handguards_AR", 0f, 0f, 0.2f);
        r.Buffer = Point(rifleGo.transform, "BufferTubes_AR", 0f, 0f, -0.2f);
        r.Muzzle = Point(rifleGo.transform, "Muzzle_AR", 0f, 0f, 0.5f);
        r.Muzzle.ModularPartUIPoint = Child(rifleGo.transform, "Muzzle_AR_UI", 0f, 0.1f, 0.5f);
        // The proxy copies the UI point's world pose now, (0.00, 0.10, 0.50), and does not follow
        // the transform afterwards.
        r.Muzzle.ModularPartUIPointProxy = new TransformProxy(r.Muzzle.ModularPartUIPoint, true);
        // Rail_AR gets no mount transform, so Print shows it as none.
        r.Rail = new ModularWeaponPartsAttachmentPoint();
        r.Rail.ModularPartsGroupID = "Rail_AR";
        r.Firearm.ModularFireArm.ModularHandguardAttachmentPoint = handguard;
        r.Firearm.ModularWeaponPartsAttachmentPoints = new ModularWeaponPartsAttachmentPoint[] { r.Buffer, r.Muzzle, r.Rail };

        // The buffer tube on the slot the part silences: a visual child, an object parented to the
        // firearm, an addon, and a spring on its own sub-point.
        r.BufferTube = Child(r.Buffer.ModularPartPoint, "BufferTube", 0f, 0f, 0f).gameObject.AddComponent<ModularWeaponPart>();
        // _childObjects is private, so the mesh list is written by reflection.
        Private(typeof(ModularWeaponPart), "_childObjects").SetValue(r.BufferTube, new Transform[] { Child(r.BufferTube.transform, "BufferTubeMesh", 0f, 0f, 0f) });
        // The cap belongs to the tube but hangs off the rifle at z -0.4, outside the tube's own
        // hierarchy.
        r.BufferTube.ParentToFirearm = new Transform[] { Child(rifleGo.transform, "BufferTubeCap", 0f, 0f, -0.4f) };
        r.BufferAddon = r.BufferTube.gameObject.AddComponent<PartFireArmRequirementAddon>();
        // The spring mount lands at world z -0.3: the buffer mount's -0.2, plus the tube's 0, plus
        // -0.1.
        ModularWeaponPartsAttachmentPoint springPoint = Point(r.BufferTube.transform, "BufferSprings_AR", 0f, 0f, -0.1f);
        r.BufferTube.SubAttachmentPoints = new ModularWeaponPartsAttachmentPoint[] { springPoint };
        r.BufferSpring = Child(springPoint.ModularPartPoint, "BufferSpring", 0f, 0f, 0f).gameObject.AddComponent<ModularWeaponPart>();
        r.Screens["BufferTubes_AR"] = new GameObject("BufferTubes_AR_Screen");

        // The part that carries the attachment, with a trigger, an addon, a stock on one sub-point
        // and a disabled sub-point that has no mount yet.
        r.Part = Child(handguard.ModularPartPoint, "SCRHandguard", 0f, 0f, 0f).gameObject.AddComponent<ModularWeaponPart>();
        r.Part.Name = "SCRHandguard";
        r.Part.AlsoOccupiesPointWithModularPartsGroupIDs = new string[] { "Grip_AR" };
        r.Addon = r.Part.gameObject.AddComponent<PartFireArmRequirementAddon>();
        r.Trigger = Child(r.Part.transform, "SCRTrigger", 0f, -0.05f, 0f);
        // The firearm's trigger is the part's child at world (0, -0.05, 0.2); HasTrigger stays
        // false and FireSelectorSwitch stays null.
        r.Firearm.Trigger = r.Trigger;
        r.StockSubPoint = Point(r.Part.transform, "Stocks_SCR", 0f, 0f, -0.4f);
        r.OpticSubPoint = new ModularWeaponPartsAttachmentPoint();
        r.OpticSubPoint.ModularPartsGroupID = "Optic_SCR";
        // Disabled and without a mount, this sub-point gives Print's baseline for Optic_SCR: none,
        // disabled=True.
        r.OpticSubPoint.IsPointDisabled = true;
        r.Part.SubAttachmentPoints = new ModularWeaponPartsAttachmentPoint[] { r.StockSubPoint, r.OpticSubPoint };
        r.Screens["Stocks_SCR"] = new GameObject("Stocks_SCR_Screen");
        // The stock sits at world z -0.2 (the part's 0.2 plus the sub-point's -0.4), and its
        // StockPoint lies 0.25 further back at z -0.45.
        r.Stock = Child(r.StockSubPoint.ModularPartPoint, "SCRStock", 0f, 0f, 0f).gameObject.AddComponent<ModularStock>();
        r.Stock.StockPoint = Child(r.Stock.transform, "Point_Stock", 0f, 0f, -0.25f);
        r.Stock.ChangesPosePosition = true;
        // These snapshots hold world (0, 0.05, -0.2) and (0, 0.07, -0.2) and keep those values
        // after the stock is destroyed.
        r.Stock.CustomPoseOverrideProxy = new TransformProxy(Child(r.Stock.transform, "Pose", 0f, 0.05f, 0f), true);
        r.Stock.CustomPoseOverride_TouchProxy = new TransformProxy(Child(r.Stock.transform, "PoseTouch", 0f, 0.07f, 0f), true);

        // Placed on the part's own GameObject, so GetComponent<ModularWeaponPart> from the
        // attachment, as NotifyAttachmentLoaded calls it, finds the part.
        r.Attachment = r.Part.gameObject.AddComponent<MultipleGroupIDAttachment>();
        // Handguards_SCR is not one of the groups Build adds, so NotifyAttachmentLoaded, when run
        // for this attachment, creates a definition for it holding SCRHandguard_Prefab.
        r.Attachment.AdditionalGroupIDs = new string[] { "Handguards_SCR" };
        // Triggers_AR exists with two prefabs; Triggers_SCR is not in the dictionary yet.
        r.Attachment.CloneGroupMappings = new string[] { "Triggers_SCR:Triggers_AR" };
        // The buffer tube slot built above, whose point, mount, tube, spring, screen, addon and
        // occupied entry Print reports.
        r.Attachment.DedicatedSilencedGroupIDs = new string[] { "BufferTubes_AR" };
        MultipleGroupIDAttachment.PointShiftDefinition shift = new MultipleGroupIDAttachment.PointShiftDefinition();
        shift.ModularPartsGroupID = "Muzzle_AR";
        // The targets sit 0.7 ahead of the part, at world (0, 0, 0.9) and (0, 0.1, 0.9), against
        // the muzzle's current (0, 0, 0.5) and (0, 0.1, 0.5).
        shift.TargetPartPoint = Child(r.Part.transform, "MuzzleTarget", 0f, 0f, 0.7f);
        shift.TargetUIPoint = Child(r.Part.transform, "MuzzleUITarget", 0f, 0.1f, 0.7f);
        r.Attachment.ShiftedPoints = new MultipleGroupIDAttachment.PointShiftDefinition[] { shift };

        // A global movement manager with a single hand set to the Index control mode.
        GM.CurrentMovementManager = new GameObject("MovementManager").AddComponent<FVRMovementManager>();
        GM.CurrentMovementManager.Hands = new FVRViveHand[] { new GameObject("Hand").AddComponent<FVRViveHand>() };
        GM.CurrentMovementManager.Hands[0].CMode = ControlMode.Index;
        return r;
    }

    /// <summary>
    /// With worldPositionStays false, x, y and z are the child's offset from parent, not a world
    /// position.
    /// </summary>
    public static Transform Child(Transform parent, string name, float x, float y, float z)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(x, y, z);
        return go.transform;
    }

    /// <summary>
    /// Returns null when the type has no such non-public instance field; the caller's GetValue or
    /// SetValue then throws NullReferenceException.
    /// </summary>
    public static FieldInfo Private(Type type, string field)
    {
        return type.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
    }

    /// <summary>
    /// The mount is a new child named groupID + "_Mount"; the point gets no UI point or proxy.
    /// </summary>
    private static ModularWeaponPartsAttachmentPoint Point(Transform parent, string groupID, float x, float y, float z)
    {
        ModularWeaponPartsAttachmentPoint point = new ModularWeaponPartsAttachmentPoint();
        point.ModularPartsGroupID = groupID;
        point.ModularPartPoint = Child(parent, groupID + "_Mount", x, y, z);
        return point;
    }

    /// <summary>
    /// A workshop group whose prefabs are templates outside the scene, one part per name.
    /// </summary>
    private static void AddGroup(string groupID, string displayName, params string[] partNames)
    {
        ModularWorkshopPartsDefinition def = ScriptableObject.CreateInstance<ModularWorkshopPartsDefinition>();
        def.ModularPartsGroupID = groupID;
        def.DisplayName = displayName;
        for (int i = 0; i < partNames.Length; i++)
        {
            GameObject prefab = new GameObject(partNames[i] + "_Prefab");
            prefab.AddComponent<ModularWeaponPart>().Name = partNames[i];
            def.ModularPrefabs.Add(prefab);
            // Keyed by part name. A name given twice would leave two prefabs in ModularPrefabs but
            // only one key, and Print's counts would differ.
            def.PartsDictionary[partNames[i]] = prefab;
        }
        // Replaces any group already stored under groupID.
        ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary[groupID] = def;
    }
}

public static class Program
{
    /// <summary>
    /// Calls the lifecycle methods in engine order, and removes the stock between Start and Update
    /// so that Update runs with Stocks_SCR empty.
    /// </summary>
    public static void Main()
    {
        Rifle r = Rifle.Build();
        // Turned on before Awake, so code that checks this flag, as the registrar does, logs from
        // the very first call.
        r.Attachment.EnableDebugLogging = true;
        r.Attachment.Awake();
        Print("Awake", r);
        r.Attachment.Start();
        Print("Start", r);
        // Destroy takes effect at once in this program: the stock leaves its mount, its children
        // go with it, and r.Stock compares equal to null when Update runs.
        UnityEngine.Object.Destroy(r.Stock.gameObject);
        r.Attachment.Update();
        Print("Update, stock taken off its sub-point", r);
        // OnDestroy is called directly and the part's GameObject is not destroyed, so Print can
        // still read its transforms.
        r.Attachment.OnDestroy();
        Print("OnDestroy", r);
    }

    private static void Print(string step, Rifle r)
    {
        Console.WriteLine("== after " + step + " ==");
        string line = "groups:";
        foreach (KeyValuePair<string, ModularWorkshopPartsDefinition> group in ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary)
        {
            // Prints both the prefab count and the key count. After Build they read 1/1 for
            // Handguards_AR and 2/2 for Triggers_AR.
            line += " " + group.Key + " '" + group.Value.DisplayName + "' " + group.Value.ModularPrefabs.Count + " prefabs/" + group.Value.PartsDictionary.Count + " keys;";
        }
        Console.WriteLine(line);
        // activeSelf is each object's own flag, not whether a parent hides it.
        Console.WriteLine("silenced: BufferTubes_AR disabled=" + r.Buffer.IsPointDisabled + " mount active=" + r.Buffer.ModularPartPoint.gameObject.activeSelf
            + " tube enabled=" + r.BufferTube.enabled + " spring active=" + r.BufferSpring.gameObject.activeSelf + " screen active=" + r.Screens["BufferTubes_AR"].activeSelf
            + " tube addon=" + Name(r.BufferAddon.FireArm) + " occupied=" + string.Join(",", r.Occupied.ToArray()));
        // World positions are worked out through each parent; the proxy shows its stored copy.
        Console.WriteLine("shifted: Muzzle_AR mount " + r.Muzzle.ModularPartPoint.position + " ui " + r.Muzzle.ModularPartUIPoint.position + " proxy " + r.Muzzle.ModularPartUIPointProxy.position);
        Console.WriteLine("mounts: Rail_AR " + Name(r.Rail.ModularPartPoint) + ", Optic_SCR " + Name(r.OpticSubPoint.ModularPartPoint) + " disabled=" + r.OpticSubPoint.IsPointDisabled
            + ", Stocks_SCR screen " + (r.Screens.ContainsKey("Stocks_SCR") ? "on platform" : "removed"));
        Console.WriteLine("stock: StockPos=" + Name(r.Firearm.StockPos) + " HasActiveShoulderStock=" + r.Firearm.HasActiveShoulderStock
            + " PoseOverride " + r.Firearm.PoseOverride.position + " PoseOverride_Touch " + r.Firearm.PoseOverride_Touch.position);
        Console.WriteLine("links: addon=" + Name(r.Addon.FireArm) + " Trigger=" + Name(r.Firearm.Trigger) + " HasTrigger=" + r.Firearm.HasTrigger
            + " FireSelectorSwitch=" + Name(r.Firearm.FireSelectorSwitch));
    }

    /// <summary>
    /// Uses UnityEngine.Object's ==, so a destroyed object prints as none, the same as null.
    /// </summary>
    private static string Name(UnityEngine.Object obj)
    {
        return obj == null ? "none" : obj.name;
    }
}
