/*
 * Tests a multiple-group part attachment and its catalogue registrar by calling the Unity
 * lifecycle methods by hand, in the order Awake, Start, Update and OnDestroy, on fixtures from
 * Rifle.Build or on bare firearms. Each test builds new objects, drives the attachment, and then
 * asserts on the shared static parts-group dictionary, the firearm's stock, pose and control
 * fields, and the sub-point transforms. The cases cover group registration and cloning, fallback
 * anchors, shifted points and silenced slots, and check what OnDestroy restores. State written to
 * the static catalogue or hands by one test is still there when the next test starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FistVR;
using ModularWorkshop;
using OpenScripts2;
using UnityEngine;
using Xunit;

// The workshop catalogue and the hands are static, as in the game, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AttachmentTests
{
    /// <summary>
    /// Shorthand for the manager's static group dictionary. Reads and writes here change the same
    /// catalogue that the attachment reads and fills during Awake.
    /// </summary>
    private static Dictionary<string, ModularWorkshopPartsDefinition> Groups
    {
        get { return ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary; }
    }

    [Fact]
    public void AwakeListsThePartsPrefabInEachExtraGroup()
    {
        Rifle r = Rifle.Build();
        // This prefab is captured before Awake so that the later Same assertion checks that the
        // extra group holds this exact GameObject, not an equal copy.
        GameObject listed = Groups["Handguards_AR"].ModularPrefabs[0];

        r.Attachment.Awake();

        ModularWorkshopPartsDefinition extra = Groups["Handguards_SCR"];
        Assert.Equal("Handguards_SCR", extra.ModularPartsGroupID);
        Assert.Equal(new List<GameObject> { listed }, extra.ModularPrefabs);
        // The extra group is built from scratch. It gets its ID, a prefab list holding only the
        // listed prefab, and one dictionary entry under SCRHandguard.
        Assert.Same(listed, extra.PartsDictionary["SCRHandguard"]);
    }

    [Fact]
    public void AwakeClonesTheSourceGroupOnceWithItsDisplayName()
    {
        Rifle r = Rifle.Build();
        ModularWorkshopPartsDefinition source = Groups["Triggers_AR"];

        r.Attachment.Awake();
        // The second Awake must not clone again or append. The clone's prefab list must still
        // equal the source's, and its keys must stay the two source keys in order.
        r.Attachment.Awake();

        ModularWorkshopPartsDefinition clone = Groups["Triggers_SCR"];
        Assert.Equal(source.ModularPrefabs, clone.ModularPrefabs);
        Assert.Equal("Trigger Group", clone.DisplayName);
        Assert.Equal(new[] { "ARTrigger", "MatchTrigger" }, clone.PartsDictionary.Keys);
    }

    [Fact]
    public void RegistrarSkipsAnUnlistedPartAndKeepsAnExistingGroup()
    {
        Rifle r = Rifle.Build();
        // Once the part's name is changed, the registrar finds no listing for it, and Awake
        // creates no Handguards_SCR group at all.
        r.Part.Name = "UnlistedHandguard";
        r.Attachment.Awake();
        Assert.False(Groups.ContainsKey("Handguards_SCR"));

        r = Rifle.Build();
        ModularWorkshopPartsDefinition existing = ScriptableObject.CreateInstance<ModularWorkshopPartsDefinition>();
        existing.DisplayName = "SCR Handguards";
        existing.ModularPrefabs.Add(new GameObject("OtherHandguard_Prefab"));
        Groups["Handguards_SCR"] = existing;
        // This array holds a padded ID, an empty ID, a null ID and a repeat. Together they must
        // still add the listed prefab exactly once. The asserts check that the existing group
        // object and its display name are kept, that the count goes from one to two, and that only
        // the new part's key appears in its dictionary.
        r.Attachment.AdditionalGroupIDs = new string[] { " Handguards_SCR ", "", null, "Handguards_SCR" };
        r.Attachment.Awake();

        Assert.Same(existing, Groups["Handguards_SCR"]);
        Assert.Equal("SCR Handguards", existing.DisplayName);
        Assert.Equal(2, existing.ModularPrefabs.Count);
        Assert.Same(Groups["Handguards_AR"].ModularPrefabs[0], existing.ModularPrefabs[1]);
        Assert.Equal(new[] { "SCRHandguard" }, existing.PartsDictionary.Keys);
    }

    [Fact]
    public void PointsWithoutAMountGetAnAnchorUnderTheFirearmUntilOnDestroy()
    {
        Rifle r = Rifle.Build();
        r.Attachment.Awake();
        // A point with no mount gets an anchor in Awake. The anchor is named from the point's
        // group ID plus "_PartPointAnchor" and is parented to the firearm transform.
        Transform railAnchor = r.Rail.ModularPartPoint;
        Assert.Equal("Rail_AR_PartPointAnchor", railAnchor.name);
        Assert.Same(r.Firearm.transform, railAnchor.parent);

        r.Attachment.Start();
        // The child count is taken after Start. Update must give the optic sub-point its anchor
        // without leaving any extra child under the firearm.
        int children = r.Firearm.transform.childCount;
        r.Attachment.Update();
        Transform opticAnchor = r.OpticSubPoint.ModularPartPoint;
        Assert.Equal("Optic_SCR_PartPointAnchor", opticAnchor.name);
        Assert.Same(r.Firearm.transform, opticAnchor.parent);
        Assert.Equal(children, r.Firearm.transform.childCount);

        r.Attachment.OnDestroy();
        // Unity's overloaded == makes destroyed objects compare equal to null, so this checks that
        // OnDestroy destroys both injected anchors.
        Assert.True(railAnchor == null && opticAnchor == null);
    }

    [Fact]
    public void ShiftedPointTakesTheTargetPoseUntilOnDestroy()
    {
        Rifle r = Rifle.Build();
        MultipleGroupIDAttachment.PointShiftDefinition shift = r.Attachment.ShiftedPoints[0];
        // The target is turned 90 degrees about y, so forward (0,0,1) maps to (1,0,0). That is the
        // direction the shifted mount must point after Awake.
        shift.TargetPartPoint.localRotation = Quaternion.Euler(0f, 90f, 0f);
        Transform mount = r.Muzzle.ModularPartPoint;
        Transform ui = r.Muzzle.ModularPartUIPoint;

        r.Attachment.Awake();
        AssertNear(shift.TargetPartPoint.position, mount.position);
        AssertNear(new Vector3(1f, 0f, 0f), mount.rotation * Forward);
        AssertNear(shift.TargetUIPoint.position, ui.position);
        // The UI proxy must follow the UI point both after the shift and after the restore.
        AssertNear(ui.position, r.Muzzle.ModularPartUIPointProxy.position);

        r.Attachment.OnDestroy();
        Assert.Same(r.Firearm.transform, mount.parent);
        // After OnDestroy, the mount is back under the firearm at its built local pose: position
        // (0,0,0.5) with forward unchanged. The UI point is back at (0,0.1,0.5).
        AssertNear(new Vector3(0f, 0f, 0.5f), mount.localPosition);
        AssertNear(Forward, mount.localRotation * Forward);
        AssertNear(new Vector3(0f, 0.1f, 0.5f), ui.localPosition);
        AssertNear(ui.position, r.Muzzle.ModularPartUIPointProxy.position);
    }

    [Fact]
    public void ShiftWithoutAUITargetLeavesTheUIPoint()
    {
        Rifle r = Rifle.Build();
        // With no UI target, only the mount moves. The UI point stays at its built position, and
        // the proxy object is not replaced.
        r.Attachment.ShiftedPoints[0].TargetUIPoint = null;
        TransformProxy proxy = r.Muzzle.ModularPartUIPointProxy;

        r.Attachment.Awake();

        AssertNear(new Vector3(0f, 0.1f, 0.5f), r.Muzzle.ModularPartUIPoint.position);
        Assert.Same(proxy, r.Muzzle.ModularPartUIPointProxy);
    }

    [Fact]
    public void DedicatedSlotIsSilencedUntilOnDestroy()
    {
        Rifle r = Rifle.Build();
        // Objects that Awake must deactivate for the dedicated buffer slot: the point, the tube
        // and its first child, the tube's first ParentToFirearm entry, the spring, and the slot's
        // BufferTubes_AR screen.
        GameObject[] hidden =
        {
            r.Buffer.ModularPartPoint.gameObject, r.BufferTube.gameObject, r.BufferTube.transform.GetChild(0).gameObject,
            r.BufferTube.ParentToFirearm[0].gameObject, r.BufferSpring.gameObject, r.Screens["BufferTubes_AR"]
        };

        r.Attachment.Awake();
        Assert.True(r.Buffer.IsPointDisabled);
        Assert.All(hidden, go => Assert.False(go.activeSelf));
        Assert.False(r.BufferTube.enabled || r.BufferSpring.enabled);

        r.Attachment.OnDestroy();
        Assert.False(r.Buffer.IsPointDisabled);
        Assert.All(hidden, go => Assert.True(go.activeSelf));
        Assert.True(r.BufferTube.enabled && r.BufferSpring.enabled);
        Assert.Same(r.Firearm, r.BufferAddon.FireArm);
        // After OnDestroy, the buffer addon is linked to the firearm again, and the Occupied list
        // holds only Handguards_AR.
        Assert.Equal(new[] { "Handguards_AR" }, r.Occupied);
    }

    [Fact]
    public void SilencedSlotKeepsWhatWasOffBeforeAndRelinksItsStock()
    {
        Rifle r = Rifle.Build();
        // The point is already disabled and the mesh is already inactive before Awake. After a
        // full attach and detach, both must stay off, while the tube object itself becomes active
        // again.
        r.Buffer.IsPointDisabled = true;
        GameObject mesh = r.BufferTube.transform.GetChild(0).gameObject;
        mesh.SetActive(false);
        ModularStock bufferStock = r.BufferTube.gameObject.AddComponent<ModularStock>();
        bufferStock.StockPoint = r.BufferTube.transform;

        r.Attachment.Awake();
        r.Attachment.Start();
        r.Attachment.OnDestroy();

        Assert.True(r.Buffer.IsPointDisabled);
        Assert.False(r.Screens["BufferTubes_AR"].activeSelf);
        Assert.False(mesh.activeSelf);
        Assert.True(r.BufferTube.gameObject.activeSelf);
        // The re-linked stock does not sit under the part, so the stock hook leaves it in place.
        Assert.Same(bufferStock.StockPoint, r.Firearm.StockPos);
    }

    [Fact]
    public void SubPointStockIsTheFirearmsStockUntilOnDestroy()
    {
        Rifle r = Rifle.Build();
        // The flag is set before Awake because the attachment records it on attach. The stock hook
        // must also move both pose overrides to the sub-point stock's touch proxy.
        r.Firearm.HasActiveShoulderStock = true;
        Vector3 touchPose = r.Stock.CustomPoseOverride_TouchProxy.position;

        r.Attachment.Awake();
        r.Attachment.Start();
        r.Attachment.Update();
        Assert.Same(r.Stock.StockPoint, r.Firearm.StockPos);
        AssertNear(touchPose, r.Firearm.PoseOverride.position);
        AssertNear(touchPose, r.Firearm.PoseOverride_Touch.position);

        // The flag is cleared before OnDestroy to show that removal puts back the value recorded
        // at attach (true), not the current one.
        r.Firearm.HasActiveShoulderStock = false;
        r.Attachment.OnDestroy();
        Assert.Same(r.OriginalStockPos, r.Firearm.StockPos);
        Assert.True(r.Firearm.HasActiveShoulderStock);
        AssertNear(new Vector3(0f, 0f, 0.1f), r.Firearm.PoseOverride.position);
        AssertNear(new Vector3(0f, 0f, 0.1f), r.Firearm.PoseOverride_Touch.position);
    }

    /// <summary>
    /// The Oculus mode with a touch proxy puts both overrides at the proxy's height (0.07). Without
    /// a proxy, or in Vive mode, PoseOverride takes 0.05 and PoseOverride_Touch stays at 0.
    /// </summary>
    [Theory]
    [InlineData(ControlMode.Oculus, true, 0.07f, 0.07f)]
    [InlineData(ControlMode.Oculus, false, 0.05f, 0f)]
    [InlineData(ControlMode.Vive, true, 0.05f, 0f)]
    public void ControlModeChoosesThePoseProxyAndRemovalUndoesIt(ControlMode mode, bool touchProxy, float poseHeight, float touchHeight)
    {
        Rifle r = Rifle.Build();
        // The hands are static, so this control mode is still set for later tests.
        GM.CurrentMovementManager.Hands[0].CMode = mode;
        if (!touchProxy) r.Stock.CustomPoseOverride_TouchProxy = null;

        r.Attachment.Awake();
        r.Attachment.Start();
        Assert.Equal(poseHeight, r.Firearm.PoseOverride.position.y, 4);
        Assert.Equal(touchHeight, r.Firearm.PoseOverride_Touch.position.y, 4);
        // The stored local rotation must match the override's new local rotation.
        Assert.Equal(r.Firearm.PoseOverride.localRotation, r.Firearm.m_storedLocalPoseOverrideRot);

        UnityEngine.Object.Destroy(r.Stock.gameObject);
        // Once the stock is gone, Update treats it as detached. Both overrides return to
        // (0,0,0.1), the shoulder flag goes false, and StockPos falls back to the part's own
        // transform.
        r.Attachment.Update();
        AssertNear(new Vector3(0f, 0f, 0.1f), r.Firearm.PoseOverride.position);
        AssertNear(new Vector3(0f, 0f, 0.1f), r.Firearm.PoseOverride_Touch.position);
        Assert.False(r.Firearm.HasActiveShoulderStock);
        Assert.Same(r.Part.transform, r.Firearm.StockPos);
    }

    [Fact]
    public void StockPointComesFromTheExtensionThenByName()
    {
        Rifle r = Rifle.Build();
        UnityEngine.Object.Destroy(r.Stock.gameObject);
        // With the stock part destroyed, an extension under the stock sub-point's mount becomes
        // the stock source.
        ModularStockExtension extension = Rifle.Child(r.StockSubPoint.ModularPartPoint, "Extension", 0f, 0f, 0f).gameObject.AddComponent<ModularStockExtension>();
        extension.StockPoint = Rifle.Child(extension.transform, "ExtensionPoint", 0f, 0f, 0f);
        extension.ActsLikeStock = false;

        r.Attachment.Awake();
        r.Attachment.Start();
        Assert.Same(extension.StockPoint, r.Firearm.StockPos);
        // ActsLikeStock is false, so the extension supplies StockPos but does not switch on the
        // shoulder stock.
        Assert.False(r.Firearm.HasActiveShoulderStock);

        extension.StockPoint = null;
        Transform second = Rifle.Child(extension.transform, "stockpoint", 0f, 0f, 0f);
        Transform first = Rifle.Child(Rifle.Child(extension.transform, "Body", 0f, 0f, 0f), "POINT_stock", 0f, 0f, 0f);
        // The order Update must pick from once StockPoint is null: POINT_stock under Body, then
        // the direct child stockpoint, then the extension transform. Each candidate is destroyed
        // so the next Update has to move on to the next one.
        Transform[] expected = { first, second, extension.transform };
        for (int i = 0; i < expected.Length; i++)
        {
            r.Attachment.Update();
            Assert.Same(expected[i], r.Firearm.StockPos);
            UnityEngine.Object.Destroy(expected[i].gameObject);
        }
    }

    [Fact]
    public void StartLinksRequirementsOnceAndFillsTheFirearmFields()
    {
        Rifle r = Rifle.Build();
        // An addon on the stock part checks that Start links requirement addons found under
        // sub-point parts as well as the part's own.
        PartFireArmRequirementAddon onStock = r.Stock.gameObject.AddComponent<PartFireArmRequirementAddon>();

        r.Attachment.Awake();
        r.Attachment.Start();
        Assert.Same(r.Firearm, r.Addon.FireArm);
        Assert.Same(r.Firearm, onStock.FireArm);
        Assert.True(r.Firearm.HasTrigger);
        Assert.Same(r.Firearm.transform, r.Firearm.FireSelectorSwitch);
        Assert.False(r.OpticSubPoint.IsPointDisabled);

        // The stock addon is unlinked by hand. Update must not link it again, which shows each
        // addon is linked only once, while the newly added addon does get linked.
        onStock.FireArm = null;
        UnityEngine.Object.Destroy(r.Addon);
        PartFireArmRequirementAddon fresh = r.Part.gameObject.AddComponent<PartFireArmRequirementAddon>();
        r.Attachment.Update();
        Assert.Null(onStock.FireArm);
        Assert.Same(r.Firearm, fresh.FireArm);

        r.Attachment.OnDestroy();
        Assert.Null(fresh.FireArm);
        // The destroyed addon keeps the firearm reference it was given, so OnDestroy unlinks only
        // addons that still exist.
        Assert.Same(r.Firearm, r.Addon.FireArm);
    }

    [Fact]
    public void LinksFillEmptyFieldsPerFirearmType()
    {
        ClosedBoltWeapon closedBolt = Gun<ClosedBoltWeapon>();
        Attach(closedBolt).Start();
        // Start fills empty control fields with the firearm's own transform. HasTrigger ends false
        // when Trigger is that transform and true when Trigger is a separate child, as in the
        // shotgun case.
        Assert.Same(closedBolt.transform, closedBolt.Trigger);
        Assert.False(closedBolt.HasTrigger);
        Assert.Same(closedBolt.transform, closedBolt.FireSelectorSwitch);

        Handgun handgun = Gun<Handgun>();
        handgun.Trigger = handgun.transform;
        handgun.HasTrigger = true;
        Attach(handgun).Start();
        Assert.False(handgun.HasTrigger);
        Assert.Same(handgun.transform, handgun.Safety);

        TubeFedShotgun shotgun = Gun<TubeFedShotgun>();
        shotgun.Trigger = Rifle.Child(shotgun.transform, "Trigger", 0f, 0f, 0f);
        Attach(shotgun).Start();
        Assert.True(shotgun.HasTrigger);
        Assert.Same(shotgun.transform, shotgun.Safety);

        OpenBoltReceiver openBolt = Gun<OpenBoltReceiver>();
        Attach(openBolt).Start();
        Assert.Same(openBolt.transform, openBolt.Trigger);
        Assert.Same(openBolt.transform, openBolt.FireSelectorSwitch);

        BoltActionRifle boltAction = Gun<BoltActionRifle>();
        Attach(boltAction).Start();
        Assert.Same(boltAction.transform, boltAction.Trigger_Display);
        Assert.Same(boltAction.transform, boltAction.FireSelector_Display);
    }

    [Fact]
    public void OnDestroyUnhooksAndRepointsWhatSitsUnderThePart()
    {
        Rifle r = Rifle.Build();
        // The Stocks_SCR screen is captured first because OnDestroy removes it from the dictionary
        // and destroys it.
        GameObject screen = r.Screens["Stocks_SCR"];

        r.Attachment.Awake();
        r.Attachment.Start();
        r.Attachment.OnDestroy();

        Assert.False(r.Screens.ContainsKey("Stocks_SCR"));
        Assert.True(screen == null);
        Assert.Null(r.Addon.FireArm);
        Assert.Same(r.Firearm.transform, r.Firearm.Trigger);
        // The fixture's trigger sits under the part, so OnDestroy points it back at the firearm
        // and clears HasTrigger.
        Assert.False(r.Firearm.HasTrigger);
    }

    [Fact]
    public void OnDestroyRepointsControlsUnderThePartPerFirearmType()
    {
        ClosedBoltWeapon closedBolt = Gun<ClosedBoltWeapon>();
        MultipleGroupIDAttachment a = Attach(closedBolt);
        // In each case here, controls placed under the part must not outlive it, and controls
        // outside the part are left alone.
        closedBolt.Trigger = Rifle.Child(a.transform, "Trigger", 0f, 0f, 0f);
        closedBolt.HasTrigger = true;
        closedBolt.FireSelectorSwitch = Rifle.Child(a.transform, "Selector", 0f, 0f, 0f);
        Detach(a);
        Assert.Same(closedBolt.transform, closedBolt.Trigger);
        Assert.False(closedBolt.HasTrigger);
        Assert.Same(closedBolt.transform, closedBolt.FireSelectorSwitch);

        Handgun handgun = Gun<Handgun>();
        a = Attach(handgun);
        handgun.Trigger = Rifle.Child(handgun.transform, "Trigger", 0f, 0f, 0f);
        handgun.HasTrigger = true;
        handgun.Safety = Rifle.Child(a.transform, "Safety", 0f, 0f, 0f);
        Detach(a);
        Assert.Equal("Trigger", handgun.Trigger.name);
        Assert.True(handgun.HasTrigger);
        Assert.Same(handgun.transform, handgun.Safety);

        TubeFedShotgun shotgun = Gun<TubeFedShotgun>();
        a = Attach(shotgun);
        shotgun.Trigger = Rifle.Child(a.transform, "Trigger", 0f, 0f, 0f);
        shotgun.Safety = Rifle.Child(a.transform, "Safety", 0f, 0f, 0f);
        Detach(a);
        Assert.Same(shotgun.transform, shotgun.Trigger);
        Assert.Same(shotgun.transform, shotgun.Safety);

        OpenBoltReceiver openBolt = Gun<OpenBoltReceiver>();
        a = Attach(openBolt);
        openBolt.Trigger = Rifle.Child(a.transform, "Trigger", 0f, 0f, 0f);
        openBolt.FireSelectorSwitch = Rifle.Child(a.transform, "Selector", 0f, 0f, 0f);
        Detach(a);
        // For the open-bolt receiver, the bolt action's trigger display and the revolver, a
        // control under the part is set to null instead of the firearm transform.
        Assert.Null(openBolt.Trigger);
        Assert.Null(openBolt.FireSelectorSwitch);

        BoltActionRifle boltAction = Gun<BoltActionRifle>();
        a = Attach(boltAction);
        boltAction.Trigger_Display = Rifle.Child(a.transform, "Trigger", 0f, 0f, 0f);
        boltAction.FireSelector_Display = Rifle.Child(boltAction.transform, "Selector", 0f, 0f, 0f);
        Detach(a);
        Assert.Null(boltAction.Trigger_Display);
        Assert.Equal("Selector", boltAction.FireSelector_Display.name);

        Revolver revolver = Gun<Revolver>();
        a = Attach(revolver);
        revolver.Trigger = Rifle.Child(a.transform, "Trigger", 0f, 0f, 0f);
        Detach(a);
        Assert.Null(revolver.Trigger);
    }

    [Fact]
    public void CloneMappingsSkipMalformedEntriesAndKeepAnExistingDestination()
    {
        Rifle r = Rifle.Build();
        // No extra IDs are given, so only the clone mappings can add groups in this test.
        r.Attachment.AdditionalGroupIDs = new string[0];
        Groups["Empty_AR"] = ScriptableObject.CreateInstance<ModularWorkshopPartsDefinition>();
        ModularWorkshopPartsDefinition nameless = ScriptableObject.CreateInstance<ModularWorkshopPartsDefinition>();
        nameless.ModularPrefabs.Add(new GameObject("Nameless_Prefab"));
        Groups["Nameless_AR"] = nameless;
        ModularWorkshopPartsDefinition existing = ScriptableObject.CreateInstance<ModularWorkshopPartsDefinition>();
        existing.DisplayName = "Old Name";
        existing.ModularPrefabs.Add(new GameObject("Kept_Prefab"));
        Groups["Triggers_SCR"] = existing;
        // Each entry must have the form destination:source. The first six are skipped: no colon,
        // three fields, an empty destination, a blank source, a missing source group, and a source
        // group with no prefabs. Only F_SCR is new, which is why the group count rises by exactly
        // one.
        r.Attachment.CloneGroupMappings = new string[]
        {
            "NoColon", "A_SCR:B_SCR:Triggers_AR", ":Triggers_AR", "C_SCR: ", "D_SCR:Missing_AR", "E_SCR:Empty_AR",
            "F_SCR:Nameless_AR", "Triggers_SCR:Triggers_AR"
        };
        int groupCount = Groups.Count;

        r.Attachment.Awake();

        Assert.Equal(groupCount + 1, Groups.Count);
        Assert.Equal("Triggers", Groups["F_SCR"].DisplayName);
        Assert.Same(existing, Groups["Triggers_SCR"]);
        Assert.Equal("Trigger Group", existing.DisplayName);
        // The existing destination object is kept, and it takes the source's display name. The
        // source's two prefabs are appended after Kept_Prefab, giving 1 + 2 = 3.
        Assert.Equal(3, existing.ModularPrefabs.Count);
        Assert.Equal("Kept_Prefab", existing.ModularPrefabs[0].name);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DebugLoggingWritesEachStepOnlyWhenOn(bool on)
    {
        Rifle r = Rifle.Build();
        r.Attachment.EnableDebugLogging = on;
        // Console output is redirected so every step message can be checked. The finally block
        // puts the old writer back even if a step throws, so later tests do not write into this
        // buffer.
        StringWriter log = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(log);
        try
        {
            r.Attachment.Awake();
            r.Attachment.Start();
            UnityEngine.Object.Destroy(r.Stock.gameObject);
            r.Attachment.Update();
            r.Attachment.OnDestroy();
        }
        finally
        {
            Console.SetOut(console);
        }

        string[] steps =
        {
            "[MultipleGroupIDCatalogRegistrar] Registered", "[MultipleGroupIDAttachment] Synchronously cloned", "Injected fallback anchor",
            "Shifted host point", "Silenced dedicated point", "Re-enabled own sub-point", "Initialized firearm stock hook", "Detected stock part",
            "Initialized IPartFireArmRequirement", "Stock detached", "Cleaned own sub-point UI", "Force-purged", "Restored shifted point",
            "Restored dedicated point", "Restored original firearm stock"
        };
        for (int i = 0; i < steps.Length; i++)
        {
            Assert.Equal(on, log.ToString().Contains(steps[i]));
        }
        // When logging is off, nothing at all may be written, not just the listed steps.
        Assert.Equal(on, log.ToString().Length > 0);
    }

    /// <summary>
    /// Rotations are compared by where they send local +z, which avoids comparing quaternion signs.
    /// </summary>
    private static readonly Vector3 Forward = new Vector3(0f, 0f, 1f);

    private static void AssertNear(Vector3 expected, Vector3 actual)
    {
        // Each component is compared to four decimal places to allow for float rounding in
        // transform math.
        Assert.Equal(expected.x, actual.x, 4);
        Assert.Equal(expected.y, actual.y, 4);
        Assert.Equal(expected.z, actual.z, 4);
    }

    private static T Gun<T>() where T : FVRFireArm, new()
    {
        // Makes a bare firearm of the given type on a fresh GameObject named after the type.
        return new GameObject(typeof(T).Name).AddComponent<T>();
    }

    /// <summary>
    /// A bare part with the attachment on a firearm of any type, for the per-type rules.
    /// </summary>
    private static MultipleGroupIDAttachment Attach(FVRFireArm firearm)
    {
        // The part is created at the firearm's origin as its child. Controls placed under the
        // returned attachment's transform therefore count as "under the part".
        GameObject part = Rifle.Child(firearm.transform, "Part", 0f, 0f, 0f).gameObject;
        part.AddComponent<ModularWeaponPart>();
        return part.AddComponent<MultipleGroupIDAttachment>();
    }

    private static void Detach(MultipleGroupIDAttachment attachment)
    {
        // Runs Awake and OnDestroy without Start. The tests set the control fields between Attach
        // and Detach, so only OnDestroy's repointing acts on them.
        attachment.Awake();
        attachment.OnDestroy();
    }
}
