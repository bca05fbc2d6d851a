/*
 * Lets one modular weapon part act on the host firearm beyond its own slot. It copies prefab lists
 * from one workshop part group into another, moves existing host attachment points onto this part,
 * and hides and disables host points whose group IDs are listed as dedicated. Awake does the setup
 * in a fixed order. Start and Update keep the firearm's trigger, safety, selector and
 * shoulder-stock fields, and the firearm link of requirement scripts, pointing at whatever is
 * currently mounted. OnDestroy undoes each change from caches filled during setup. Several steps
 * read or edit private fields of workshop types through reflection and ignore any failure there.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using OpenScripts2;
using ModularWorkshop;

/// <summary>
/// Several methods fetch a ModularWeaponPart from this same GameObject with GetComponent. Without
/// one, own sub-point handling does nothing, the per-frame requirement and trigger upkeep returns
/// early, and the stock search falls back to this object's children.
/// </summary>
public class MultipleGroupIDAttachment : MonoBehaviour
{
    [Tooltip("List of additional ModularPartsGroupIDs this part should also belong to in the workshop.")]
    public string[] AdditionalGroupIDs = new string[0];

    [Tooltip("Mappings to clone all prefabs from an existing group into a new group for this part (Option A). Format: 'NewGroup:SourceGroup', e.g. 'Triggers_SCR:Triggers_AR'.")]
    public string[] CloneGroupMappings = new string[0];

    [Tooltip("Specific ModularPartsGroupIDs on the host firearm to silence directly (e.g. BufferTubes_AR) avoiding Modular Workshop's native line 1237 crash.")]
    public string[] DedicatedSilencedGroupIDs = new string[0];

    [Tooltip("If enabled, dynamically monitors stock sub-attachment points and updates the firearm's shoulder stock (Virtual Stock) system.")]
    public bool HookSubPointStockToFirearm = true;

    [Tooltip("Specific attachment points on the host firearm to physically relocate to this part without creating duplicate sub-points (Option B).")]
    public PointShiftDefinition[] ShiftedPoints = new PointShiftDefinition[0];

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Serializable]
    public class PointShiftDefinition
    {
        [Tooltip("ModularPartsGroupID on the host firearm to physically relocate (Option B).")]
        public string ModularPartsGroupID;
        [Tooltip("Target transform where the host part mount should move to.")]
        public Transform TargetPartPoint;
        [Tooltip("Target transform where the host workbench UI point should move to.")]
        public Transform TargetUIPoint;
    }

    /// <summary>
    /// Snapshot of one shifted host point, taken before its transforms move, so RevertPointShifts
    /// can put them back. The UI fields stay at their defaults when the UI point was not moved. The
    /// resulting null OriginalUIParent then makes the revert leave the UI point alone.
    /// </summary>
    private class ShiftedPointCache
    {
        public ModularWeaponPartsAttachmentPoint Point;
        public Transform OriginalPartParent;
        public Vector3 OriginalPartLocalPosition;
        public Quaternion OriginalPartLocalRotation;
        public Transform OriginalUIParent;
        public Vector3 OriginalUILocalPosition;
        public Quaternion OriginalUILocalRotation;
    }

    /// <summary>
    /// These three lists are index-aligned: entry i of each describes the same relocated point.
    /// They are appended together in RelocateSinglePoint and read together in
    /// RevertDedicatedRelocations.
    /// </summary>
    private List<ModularWeaponPartsAttachmentPoint> m_relocatedPoints = new List<ModularWeaponPartsAttachmentPoint>();
    private List<string> m_originalGroupIDs = new List<string>();
    private List<bool> m_originalDisabledStates = new List<bool>();
    /// <summary>
    /// Set only once at least one point has been relocated. It blocks a second
    /// ApplyDedicatedRelocations pass and gates the revert.
    /// </summary>
    private bool m_isRelocated = false;

    /// <summary>
    /// Only objects this script switched from active to inactive are recorded, so the revert
    /// reactivates nothing that was already hidden.
    /// </summary>
    private List<GameObject> m_deactivatedObjects = new List<GameObject>();
    /// <summary>
    /// Also serves as the visited set for the recursive silencing, so a part reached twice is
    /// processed once.
    /// </summary>
    private List<ModularWeaponPart> m_silencedParts = new List<ModularWeaponPart>();
    
    // Firearm hook cache
    private FistVR.FVRFireArm m_cachedFirearm;
    /// <summary>
    /// Firearm values captured by InitializeStockHook before any stock override. UnhookStock
    /// restores them when the firearm's stock still points into this part.
    /// </summary>
    private Transform m_originalFirearmStockPos;
    private bool m_originalFirearmHasStock;
    private bool m_hasHookedStock = false;
    /// <summary>
    /// The last stock part applied to the firearm. A non-null value marks that the firearm's stock
    /// fields are currently overridden by this script.
    /// </summary>
    private ModularWeaponPart m_lastDetectedStockPart;
    private Vector3 m_origPosePos;
    private Quaternion m_origPoseRot;
    private Vector3 m_origPoseTouchPos;
    private Quaternion m_origPoseTouchRot;
    /// <summary>
    /// True once a stock with ChangesPosePosition has driven the pose overrides. It tells the
    /// restore paths to write back the captured local poses.
    /// </summary>
    private bool m_hasAppliedPoseOverride;
    /// <summary>
    /// Requirement scripts already given this firearm. Membership stops them being reassigned and
    /// re-logged every frame, and the list drives UnhookRequirements.
    /// </summary>
    private List<IPartFireArmRequirement> m_hookedRequirements = new List<IPartFireArmRequirement>();
    /// <summary>
    /// Fallback anchors created for points that had no ModularPartPoint; they are destroyed in
    /// OnDestroy.
    /// </summary>
    private List<GameObject> m_createdPartPointAnchors = new List<GameObject>();

    private List<ShiftedPointCache> m_shiftedPointCaches = new List<ShiftedPointCache>();

    /// <summary>
    /// Order matters. The firearm must be cached before fallback anchors can be parented to it. The
    /// anchors must exist before the shift step, which skips points whose ModularPartPoint is null.
    /// </summary>
    public void Awake()
    {
        MultipleGroupIDCatalogRegistrar.NotifyAttachmentLoaded(this);
        SynchronizeCloneMappings();
        m_cachedFirearm = GetComponentInParent<FistVR.FVRFireArm>();
        EnsureAttachmentPointsHaveValidPartPoints();
        ApplyPointShifts();
        ApplyDedicatedRelocations();
    }

    public void Start()
    {
        // The repeated lookup covers a part that had no firearm parent yet when Awake ran. Update
        // keeps retrying through the stock and addon methods.
        if (m_cachedFirearm == null)
        {
            m_cachedFirearm = GetComponentInParent<FistVR.FVRFireArm>();
        }

        // Runs after Awake's relocation pass, so it clears any IsPointDisabled flag left on this
        // part's own sub-points by that pass or by anything else.
        EnsureOwnSubPointsActive();

        if (HookSubPointStockToFirearm)
        {
            // InitializeStockHook must capture the firearm's original stock and pose values before
            // the first UpdateStockState overwrites them.
            InitializeStockHook();
            UpdateStockState();
        }

        // Runs after the stock hook, so requirement scripts and trigger fields are already set on
        // the first frame.
        UpdateAddonsAndComponents();
    }

    /// <summary>
    /// Both calls run every frame, so stock attach or detach and newly mounted requirement scripts
    /// on sub-points are picked up without any event.
    /// </summary>
    public void Update()
    {
        if (HookSubPointStockToFirearm)
        {
            UpdateStockState();
        }

        UpdateAddonsAndComponents();
    }

    /// <summary>
    /// Trigger references are detached and occupied IDs purged before the relocation revert. That
    /// revert reactivates hidden host parts and may write their stock into the firearm. UnhookStock
    /// runs afterwards and restores the captured stock only if StockPos still points inside this
    /// part. Anchors are destroyed last, after the shift revert has used the point transforms.
    /// </summary>
    public void OnDestroy()
    {
        CleanOwnSubPointUI();
        UnhookRequirements();
        SafelyDisconnectFirearmTrigger();
        PurgeNativeOccupiedList();
        RevertPointShifts();
        RevertDedicatedRelocations();
        UnhookStock();
        CleanCreatedAnchors();
    }

    /// <summary>
    /// Any trigger, safety or selector field that references a transform inside this part is
    /// repointed: to the firearm's own transform for closed-bolt, handgun and tube-fed types, and
    /// to null for open-bolt, bolt-action and revolver types. Each branch returns, so only the
    /// first matching firearm type is handled.
    /// </summary>
    private void SafelyDisconnectFirearmTrigger()
    {
        // With no firearm ever found, there is nothing to release.
        if (m_cachedFirearm == null) return;

        FistVR.ClosedBoltWeapon cbw = m_cachedFirearm as FistVR.ClosedBoltWeapon;
        if (cbw != null)
        {
            // IsChildOf is also true when Trigger is this part's own root transform, so a trigger
            // on the root is released too. Setting Trigger to the firearm transform is the marker
            // UpdateAddonsAndComponents reads as having no trigger.
            if (cbw.Trigger != null && cbw.Trigger.IsChildOf(this.transform))
            {
                cbw.Trigger = cbw.transform;
                cbw.HasTrigger = false;
            }
            if (cbw.FireSelectorSwitch != null && cbw.FireSelectorSwitch.IsChildOf(this.transform))
            {
                cbw.FireSelectorSwitch = cbw.transform;
            }
            return;
        }

        FistVR.Handgun hg = m_cachedFirearm as FistVR.Handgun;
        if (hg != null)
        {
            if (hg.Trigger != null && hg.Trigger.IsChildOf(this.transform))
            {
                hg.Trigger = hg.transform;
                hg.HasTrigger = false;
            }
            if (hg.Safety != null && hg.Safety.IsChildOf(this.transform))
            {
                hg.Safety = hg.transform;
            }
            return;
        }

        FistVR.TubeFedShotgun tfs = m_cachedFirearm as FistVR.TubeFedShotgun;
        if (tfs != null)
        {
            if (tfs.Trigger != null && tfs.Trigger.IsChildOf(this.transform))
            {
                tfs.Trigger = tfs.transform;
                tfs.HasTrigger = false;
            }
            if (tfs.Safety != null && tfs.Safety.IsChildOf(this.transform))
            {
                tfs.Safety = tfs.transform;
            }
            return;
        }

        FistVR.OpenBoltReceiver obr = m_cachedFirearm as FistVR.OpenBoltReceiver;
        if (obr != null)
        {
            if (obr.Trigger != null && obr.Trigger.IsChildOf(this.transform))
            {
                obr.Trigger = null;
            }
            if (obr.FireSelectorSwitch != null && obr.FireSelectorSwitch.IsChildOf(this.transform))
            {
                obr.FireSelectorSwitch = null;
            }
            return;
        }

        FistVR.BoltActionRifle bar = m_cachedFirearm as FistVR.BoltActionRifle;
        if (bar != null)
        {
            if (bar.Trigger_Display != null && bar.Trigger_Display.IsChildOf(this.transform))
            {
                bar.Trigger_Display = null;
            }
            if (bar.FireSelector_Display != null && bar.FireSelector_Display.IsChildOf(this.transform))
            {
                bar.FireSelector_Display = null;
            }
            return;
        }

        FistVR.Revolver rev = m_cachedFirearm as FistVR.Revolver;
        if (rev != null)
        {
            if (rev.Trigger != null && rev.Trigger.IsChildOf(this.transform))
            {
                rev.Trigger = null;
            }
            return;
        }
    }

    /// <summary>
    /// Makes each destination group in the workshop's global group dictionary list every prefab of
    /// its source group. A missing destination gets a new ScriptableObject definition. For example,
    /// 'Rails : Mounts' trims to destination 'Rails' and source 'Mounts', while 'A:B:C' splits into
    /// three pieces and is ignored. Nothing happens when the source group is missing or has no
    /// prefabs.
    /// </summary>
    private void SynchronizeCloneMappings()
    {
        if (CloneGroupMappings == null || CloneGroupMappings.Length == 0 || ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary == null)
        {
            return;
        }

        for (int i = 0; i < CloneGroupMappings.Length; i++)
        {
            string mappingStr = CloneGroupMappings[i];
            if (string.IsNullOrEmpty(mappingStr))
            {
                continue;
            }

            string[] parts = mappingStr.Split(':');
            if (parts.Length == 2)
            {
                string destinationGroup = parts[0].Trim();
                string sourceGroup = parts[1].Trim();

                if (string.IsNullOrEmpty(destinationGroup) || string.IsNullOrEmpty(sourceGroup))
                {
                    continue;
                }

                ModularWorkshopPartsDefinition sourceDef;
                if (ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary.TryGetValue(sourceGroup, out sourceDef))
                {
                    if (sourceDef != null && sourceDef.ModularPrefabs != null && sourceDef.ModularPrefabs.Count > 0)
                    {
                        ModularWorkshopPartsDefinition destDef;
                        // A key that maps to a null definition is treated like a missing key and
                        // replaced.
                        if (!ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary.TryGetValue(destinationGroup, out destDef) || destDef == null)
                        {
                            destDef = ScriptableObject.CreateInstance<ModularWorkshopPartsDefinition>();
                            destDef.name = destinationGroup + "_DynamicDefinition";
                            destDef.ModularPartsGroupID = destinationGroup;
                            // The destination always takes the source's display name, whether new
                            // or existing. It falls back to the literal 'Triggers' when the source
                            // has none.
                            destDef.DisplayName = string.IsNullOrEmpty(sourceDef.DisplayName) ? "Triggers" : sourceDef.DisplayName;
                            destDef.ModularPrefabs = new List<GameObject>();
                            ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary[destinationGroup] = destDef;
                        }
                        else
                        {
                            destDef.DisplayName = string.IsNullOrEmpty(sourceDef.DisplayName) ? "Triggers" : sourceDef.DisplayName;
                        }

                        // An existing definition may have a null list; it is replaced so the Add
                        // below cannot throw.
                        if (destDef.ModularPrefabs == null)
                        {
                            destDef.ModularPrefabs = new List<GameObject>();
                        }

                        // Synchronize prefabs and internal dictionary directly
                        for (int j = 0; j < sourceDef.ModularPrefabs.Count; j++)
                        {
                            GameObject srcPrefab = sourceDef.ModularPrefabs[j];
                            if (srcPrefab == null) continue;

                            // Reference equality keeps a prefab from being added twice, for
                            // example when several instances with the same mapping each run Awake.
                            if (!destDef.ModularPrefabs.Contains(srcPrefab))
                            {
                                destDef.ModularPrefabs.Add(srcPrefab);
                            }

                            ModularWeaponPart partComp = srcPrefab.GetComponent<ModularWeaponPart>();
                            // The dictionary key is the part's Name when the prefab carries a
                            // ModularWeaponPart, and the GameObject name otherwise. When two
                            // prefabs yield the same key, the first one added stays.
                            string prefabName = partComp != null ? partComp.Name : srcPrefab.name;

                            // Manually fill PartsDictionary using Reflection
                            try
                            {
                                // The private PartsDictionary is filled directly because adding to
                                // ModularPrefabs does not touch it. If the field is missing, is
                                // not a Dictionary<string, GameObject>, or is still null, the
                                // prefab lands only in ModularPrefabs.
                                System.Reflection.FieldInfo dictField = typeof(ModularWorkshopPartsDefinition).GetField("PartsDictionary", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                                if (dictField != null)
                                {
                                    Dictionary<string, GameObject> partsDict = dictField.GetValue(destDef) as Dictionary<string, GameObject>;
                                    if (partsDict != null && !partsDict.ContainsKey(prefabName))
                                    {
                                        partsDict.Add(prefabName, srcPrefab);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }

                        if (EnableDebugLogging)
                        {
                            Debug.Log("[MultipleGroupIDAttachment] Synchronously cloned group '" + sourceGroup + "' into '" + destinationGroup + "' with DisplayName '" + destDef.DisplayName + "'. Total prefabs: " + destDef.ModularPrefabs.Count);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Gives every candidate point that lacks a ModularPartPoint an empty child of the firearm as
    /// its mount. With worldPositionStays false, the anchor sits at the firearm's local origin.
    /// Does nothing until m_cachedFirearm is set.
    /// </summary>
    private void EnsureAttachmentPointsHaveValidPartPoints()
    {
        if (m_cachedFirearm == null) return;

        List<ModularWeaponPartsAttachmentPoint> points = GatherAllCandidatePoints();
        for (int i = 0; i < points.Count; i++)
        {
            ModularWeaponPartsAttachmentPoint point = points[i];
            if (point != null && point.ModularPartPoint == null)
            {
                // A point with no group ID yields the anchor name 'Unknown_PartPointAnchor'.
                string name = string.IsNullOrEmpty(point.ModularPartsGroupID) ? "Unknown" : point.ModularPartsGroupID;
                GameObject anchorGo = new GameObject(name + "_PartPointAnchor");
                anchorGo.transform.SetParent(m_cachedFirearm.transform, false);
                point.ModularPartPoint = anchorGo.transform;
                m_createdPartPointAnchors.Add(anchorGo);

                if (EnableDebugLogging)
                {
                    Debug.Log("[MultipleGroupIDAttachment] Injected fallback anchor for slot with null ModularPartPoint: " + name);
                }
            }
        }
    }

    /// <summary>
    /// Collects points from the nearest IModularWeapon, this GameObject included: its firearm's
    /// barrel, handguard and stock points, then its attachment and sub-attachment lists. The
    /// nearest ModularFVRPhysicalObject is used only when no IModularWeapon exists. Null entries in
    /// the copied arrays are kept, so callers null-check each item. An empty list means neither
    /// host was found.
    /// </summary>
    private List<ModularWeaponPartsAttachmentPoint> GatherAllCandidatePoints()
    {
        List<ModularWeaponPartsAttachmentPoint> points = new List<ModularWeaponPartsAttachmentPoint>();

        IModularWeapon modularWeapon = null;
        Component component = this.GetComponentInParent(typeof(IModularWeapon));
        if (component != null) modularWeapon = (IModularWeapon)component;

        ModularFVRPhysicalObject physObj = null;
        if (modularWeapon == null)
        {
            physObj = this.GetComponentInParent<ModularFVRPhysicalObject>();
        }

        if (modularWeapon != null)
        {
            ModularFVRFireArm fireArm = modularWeapon.GetModularFVRFireArm;
            if (fireArm != null)
            {
                if (fireArm.ModularBarrelAttachmentPoint != null) points.Add(fireArm.ModularBarrelAttachmentPoint);
                if (fireArm.ModularHandguardAttachmentPoint != null) points.Add(fireArm.ModularHandguardAttachmentPoint);
                if (fireArm.ModularStockAttachmentPoint != null) points.Add(fireArm.ModularStockAttachmentPoint);
            }

            if (modularWeapon.ModularWeaponPartsAttachmentPoints != null)
            {
                points.AddRange(modularWeapon.ModularWeaponPartsAttachmentPoints);
            }
            if (modularWeapon.SubAttachmentPoints != null)
            {
                points.AddRange(modularWeapon.SubAttachmentPoints);
            }
        }
        else if (physObj != null)
        {
            if (physObj.ModularWeaponPartsAttachmentPoints != null)
            {
                points.AddRange(physObj.ModularWeaponPartsAttachmentPoints);
            }
            if (physObj.SubAttachmentPoints != null)
            {
                points.AddRange(physObj.SubAttachmentPoints);
            }
        }

        return points;
    }

    /// <summary>
    /// Moves each listed host point's part mount, and optionally its UI point, to the world pose of
    /// the given targets, caching the prior local pose first. Parents are left unchanged, so the
    /// mount is placed once and afterwards moves with its own parent. Only IModularWeapon hosts are
    /// handled; a ModularFVRPhysicalObject host gets no shift.
    /// </summary>
    private void ApplyPointShifts()
    {
        if (ShiftedPoints == null || ShiftedPoints.Length == 0) return;

        IModularWeapon modularWeapon = null;
        Component component = this.GetComponentInParent(typeof(IModularWeapon));
        if (component != null) modularWeapon = (IModularWeapon)component;

        // Shifts need the AllAttachmentPoints lookup, which only the IModularWeapon host provides
        // here.
        if (modularWeapon == null || modularWeapon.AllAttachmentPoints == null) return;

        for (int i = 0; i < ShiftedPoints.Length; i++)
        {
            PointShiftDefinition def = ShiftedPoints[i];
            if (def == null || string.IsNullOrEmpty(def.ModularPartsGroupID) || def.TargetPartPoint == null) continue;

            ModularWeaponPartsAttachmentPoint hostPoint;
            // The group ID must match an AllAttachmentPoints key exactly; an unmatched entry is
            // silently skipped.
            if (modularWeapon.AllAttachmentPoints.TryGetValue(def.ModularPartsGroupID, out hostPoint))
            {
                if (hostPoint != null && hostPoint.ModularPartPoint != null)
                {
                    ShiftedPointCache cache = new ShiftedPointCache();
                    cache.Point = hostPoint;
                    cache.OriginalPartParent = hostPoint.ModularPartPoint.parent;
                    cache.OriginalPartLocalPosition = hostPoint.ModularPartPoint.localPosition;
                    cache.OriginalPartLocalRotation = hostPoint.ModularPartPoint.localRotation;

                    hostPoint.ModularPartPoint.position = def.TargetPartPoint.position;
                    hostPoint.ModularPartPoint.rotation = def.TargetPartPoint.rotation;

                    // The UI point moves only when both the target and the host UI point exist.
                    // Otherwise the cache's UI parent stays null and RevertPointShifts leaves the
                    // UI point alone.
                    if (def.TargetUIPoint != null && hostPoint.ModularPartUIPoint != null)
                    {
                        cache.OriginalUIParent = hostPoint.ModularPartUIPoint.parent;
                        cache.OriginalUILocalPosition = hostPoint.ModularPartUIPoint.localPosition;
                        cache.OriginalUILocalRotation = hostPoint.ModularPartUIPoint.localRotation;

                        hostPoint.ModularPartUIPoint.position = def.TargetUIPoint.position;
                        hostPoint.ModularPartUIPoint.rotation = def.TargetUIPoint.rotation;

                        // An existing proxy is rebuilt from the moved UI transform; a null proxy
                        // stays null.
                        if (hostPoint.ModularPartUIPointProxy != null)
                        {
                            hostPoint.ModularPartUIPointProxy = new TransformProxy(hostPoint.ModularPartUIPoint, true);
                        }
                    }

                    m_shiftedPointCaches.Add(cache);

                    if (EnableDebugLogging)
                    {
                        Debug.Log("[MultipleGroupIDAttachment] Shifted host point '" + def.ModularPartsGroupID + "' to target transform: " + def.TargetPartPoint.name);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Restores each cached point by reparenting to the recorded parent and writing back the local
    /// position and rotation. ApplyPointShifts never changed parents, so SetParent normally keeps
    /// the current one. A mount or UI transform destroyed in the meantime is skipped. The cache is
    /// then emptied, so a second call does nothing.
    /// </summary>
    private void RevertPointShifts()
    {
        for (int i = 0; i < m_shiftedPointCaches.Count; i++)
        {
            ShiftedPointCache cache = m_shiftedPointCaches[i];
            if (cache != null && cache.Point != null)
            {
                if (cache.Point.ModularPartPoint != null)
                {
                    // A null recorded parent keeps the current parent, but the local pose is still
                    // written back.
                    if (cache.OriginalPartParent != null)
                    {
                        cache.Point.ModularPartPoint.SetParent(cache.OriginalPartParent);
                    }
                    cache.Point.ModularPartPoint.localPosition = cache.OriginalPartLocalPosition;
                    cache.Point.ModularPartPoint.localRotation = cache.OriginalPartLocalRotation;
                }

                if (cache.Point.ModularPartUIPoint != null && cache.OriginalUIParent != null)
                {
                    cache.Point.ModularPartUIPoint.SetParent(cache.OriginalUIParent);
                    cache.Point.ModularPartUIPoint.localPosition = cache.OriginalUILocalPosition;
                    cache.Point.ModularPartUIPoint.localRotation = cache.OriginalUILocalRotation;

                    if (cache.Point.ModularPartUIPointProxy != null)
                    {
                        cache.Point.ModularPartUIPointProxy = new TransformProxy(cache.Point.ModularPartUIPoint, true);
                    }
                }

                if (EnableDebugLogging)
                {
                    Debug.Log("[MultipleGroupIDAttachment] Restored shifted point to original host coordinates.");
                }
            }
        }
        m_shiftedPointCaches.Clear();
    }

    /// <summary>
    /// Hides every candidate point whose group ID is in DedicatedSilencedGroupIDs, together with
    /// its mounted part tree and workbench UI screen. Example: IDs {'X', '', 'X', 'Y'} reduce to
    /// {'X', 'Y'}. With candidate points for 'X' and 'Z', only the 'X' point is relocated and
    /// m_isRelocated becomes true.
    /// </summary>
    private void ApplyDedicatedRelocations()
    {
        if (m_isRelocated) return;
        if (DedicatedSilencedGroupIDs == null || DedicatedSilencedGroupIDs.Length == 0) return;

        List<ModularWeaponPartsAttachmentPoint> candidatePoints = GatherAllCandidatePoints();
        // With no host, or a host with no points, there is nothing to relocate and m_isRelocated
        // stays false.
        if (candidatePoints.Count == 0) return;

        List<string> targetGroupIds = new List<string>();
        for (int i = 0; i < DedicatedSilencedGroupIDs.Length; i++)
        {
            string id = DedicatedSilencedGroupIDs[i];
            if (!string.IsNullOrEmpty(id) && !targetGroupIds.Contains(id))
            {
                targetGroupIds.Add(id);
            }
        }

        if (targetGroupIds.Count == 0) return;

        IModularWeapon modularWeapon = null;
        Component component = this.GetComponentInParent(typeof(IModularWeapon));
        if (component != null) modularWeapon = (IModularWeapon)component;

        ModularFVRPhysicalObject physObj = null;
        if (modularWeapon == null)
        {
            physObj = this.GetComponentInParent<ModularFVRPhysicalObject>();
        }

        // The platform comes from whichever host was found. Its screens map may be null, in which
        // case RelocateSinglePoint skips the UI step.
        ModularWorkshopPlatform platform = null;
        if (modularWeapon != null)
            platform = modularWeapon.WorkshopPlatform;
        else if (physObj != null)
            platform = physObj.WorkshopPlatform;

        Dictionary<string, GameObject> platformScreens = GetPlatformUIScreens(platform);

        for (int i = 0; i < candidatePoints.Count; i++)
        {
            ModularWeaponPartsAttachmentPoint hostPoint = candidatePoints[i];
            if (hostPoint == null || string.IsNullOrEmpty(hostPoint.ModularPartsGroupID)) continue;

            if (targetGroupIds.Contains(hostPoint.ModularPartsGroupID))
            {
                // RelocateSinglePoint ignores a point already recorded, so a point that appears
                // twice in the candidate list is handled once.
                RelocateSinglePoint(hostPoint, platformScreens);
            }
        }

        if (m_relocatedPoints.Count > 0)
        {
            m_isRelocated = true;
        }
    }

    /// <summary>
    /// Records the point's group ID and disabled flag first, because RevertDedicatedRelocations
    /// restores exactly these values. It then hides the point's UI screen, silences the mounted
    /// part tree, deactivates the mount GameObject and marks the point disabled.
    /// </summary>
    private void RelocateSinglePoint(ModularWeaponPartsAttachmentPoint targetPoint, Dictionary<string, GameObject> platformScreens)
    {
        if (targetPoint == null || m_relocatedPoints.Contains(targetPoint)) return;

        string originalId = targetPoint.ModularPartsGroupID;
        bool originalDisabled = targetPoint.IsPointDisabled;

        m_relocatedPoints.Add(targetPoint);
        m_originalGroupIDs.Add(originalId);
        m_originalDisabledStates.Add(originalDisabled);

        if (platformScreens != null)
        {
            GameObject uiScreen;
            if (platformScreens.TryGetValue(originalId, out uiScreen))
            {
                if (uiScreen != null)
                {
                    uiScreen.SetActive(false);
                }
            }
        }

        // Disable the entire part point GameObject directly
        if (targetPoint.ModularPartPoint != null)
        {
            // GetComponentInChildren checks the mount itself and only finds an active part, so a
            // part that is already inactive is not silenced.
            ModularWeaponPart part = targetPoint.ModularPartPoint.GetComponentInChildren<ModularWeaponPart>();
            if (part != null)
            {
                SilencePartAndSubParts(part);
            }

            GameObject pointGo = targetPoint.ModularPartPoint.gameObject;
            if (pointGo != null && pointGo.activeSelf)
            {
                pointGo.SetActive(false);
                m_deactivatedObjects.Add(pointGo);

                if (EnableDebugLogging)
                {
                    Debug.Log("[MultipleGroupIDAttachment] Deactivated entire point GameObject: " + pointGo.name + " for dedicated slot '" + originalId + "'.");
                }
            }
        }

        targetPoint.IsPointDisabled = true;

        if (EnableDebugLogging)
        {
            Debug.Log("[MultipleGroupIDAttachment] Silenced dedicated point '" + originalId + "'.");
        }
    }

    /// <summary>
    /// Depth-first. The part is recorded and DisablePart is called. Its private _childObjects, its
    /// own GameObject and its ParentToFirearm transforms are hidden, then each sub-point's mounted
    /// part gets the same treatment. Each hidden object is appended to m_deactivatedObjects in this
    /// order.
    /// </summary>
    private void SilencePartAndSubParts(ModularWeaponPart part)
    {
        // The m_silencedParts check ends the recursion when a sub-point mount leads back to a part
        // already handled.
        if (part == null || m_silencedParts.Contains(part)) return;

        m_silencedParts.Add(part);
        part.DisablePart();

        // Hide visual children
        try
        {
            // Any exception in this block is ignored, and the later hiding steps still run. A
            // missing field or a value that is not a Transform[] simply skips the children.
            System.Reflection.FieldInfo childObjsField = typeof(ModularWeaponPart).GetField("_childObjects", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (childObjsField != null)
            {
                Transform[] children = childObjsField.GetValue(part) as Transform[];
                if (children != null)
                {
                    for (int j = 0; j < children.Length; j++)
                    {
                        if (children[j] != null && children[j].gameObject != null && children[j].gameObject.activeSelf)
                        {
                            children[j].gameObject.SetActive(false);
                            m_deactivatedObjects.Add(children[j].gameObject);
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        // Fallback: Deactivate object directly
        if (part.gameObject != null && part.gameObject.activeSelf)
        {
            part.gameObject.SetActive(false);
            m_deactivatedObjects.Add(part.gameObject);
        }

        if (part.ParentToFirearm != null)
        {
            for (int i = 0; i < part.ParentToFirearm.Length; i++)
            {
                Transform t = part.ParentToFirearm[i];
                if (t != null && t.gameObject != null && t.gameObject.activeSelf)
                {
                    t.gameObject.SetActive(false);
                    m_deactivatedObjects.Add(t.gameObject);
                }
            }
        }

        // Sub-parts are silenced after their parent, so their DisablePart calls and hidden objects
        // follow the parent's in the tracking lists.
        if (part.SubAttachmentPoints != null)
        {
            for (int i = 0; i < part.SubAttachmentPoints.Length; i++)
            {
                ModularWeaponPartsAttachmentPoint subPoint = part.SubAttachmentPoints[i];
                if (subPoint != null && subPoint.ModularPartPoint != null)
                {
                    // The part above is already hidden, so inactive objects are searched too.
                    ModularWeaponPart subPart = subPoint.ModularPartPoint.GetComponentInChildren<ModularWeaponPart>(true);
                    if (subPart != null)
                    {
                        SilencePartAndSubParts(subPart);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Undoes ApplyDedicatedRelocations in stages. It first restores each point's disabled flag and
    /// reopens its UI screen, then calls EnablePart on silenced parts, then reactivates recorded
    /// objects and reconnects them to the firearm. All tracking lists are cleared at the end, so a
    /// second call returns at the first check.
    /// </summary>
    private void RevertDedicatedRelocations()
    {
        if (!m_isRelocated || m_relocatedPoints.Count == 0) return;

        IModularWeapon modularWeapon = null;
        Component component = this.GetComponentInParent(typeof(IModularWeapon));
        if (component != null) modularWeapon = (IModularWeapon)component;

        ModularFVRPhysicalObject physObj = null;
        if (modularWeapon == null)
        {
            physObj = this.GetComponentInParent<ModularFVRPhysicalObject>();
        }

        ModularWorkshopPlatform platform = null;
        if (modularWeapon != null)
            platform = modularWeapon.WorkshopPlatform;
        else if (physObj != null)
            platform = physObj.WorkshopPlatform;

        Dictionary<string, GameObject> platformScreens = GetPlatformUIScreens(platform);

        for (int i = 0; i < m_relocatedPoints.Count; i++)
        {
            ModularWeaponPartsAttachmentPoint targetPoint = m_relocatedPoints[i];
            // Reads the parallel lists at the same index, which relies on RelocateSinglePoint
            // appending to them in lockstep.
            string originalId = m_originalGroupIDs[i];
            bool originalDisabled = m_originalDisabledStates[i];

            if (targetPoint != null)
            {
                targetPoint.IsPointDisabled = originalDisabled;
                if (EnableDebugLogging)
                {
                    Debug.Log("[MultipleGroupIDAttachment] Restored dedicated point ID: " + originalId + " | IsPointDisabled=" + originalDisabled);
                }
            }

            if (platformScreens != null)
            {
                GameObject uiScreen;
                if (platformScreens.TryGetValue(originalId, out uiScreen))
                {
                    // A point that was already disabled before relocation keeps its screen hidden.
                    if (uiScreen != null && !originalDisabled)
                    {
                        uiScreen.SetActive(true);
                    }
                }
            }
        }

        // Re-enable silenced parts
        for (int i = 0; i < m_silencedParts.Count; i++)
        {
            ModularWeaponPart part = m_silencedParts[i];
            if (part != null)
            {
                part.EnablePart();
            }
        }

        // Restore deactivated objects
        for (int i = 0; i < m_deactivatedObjects.Count; i++)
        {
            GameObject go = m_deactivatedObjects[i];
            if (go != null)
            {
                // Each object has its own try block, so an exception while reactivating or
                // rehooking one object does not stop the rest.
                try
                {
                    go.SetActive(true);

                    // Rehook IPartFireArmRequirement scripts to the cached firearm
                    if (m_cachedFirearm != null)
                    {
                        // Inactive children are included, so requirement scripts under
                        // still-hidden subtrees also get the firearm back.
                        IPartFireArmRequirement[] reqs = go.GetComponentsInChildren<IPartFireArmRequirement>(true);
                        for (int j = 0; j < reqs.Length; j++)
                        {
                            if (reqs[j] != null)
                            {
                                reqs[j].FireArm = m_cachedFirearm;
                            }
                        }

                        // Restore shoulder stock settings if this was a stock part
                        ModularStock stock = go.GetComponentInChildren<ModularStock>();
                        // This lookup only sees active children, and each matching object
                        // overwrites the firearm's stock fields, so the last match in the list
                        // wins. UnhookStock runs afterwards and replaces this only when StockPos
                        // lies inside this part.
                        if (stock != null)
                        {
                            m_cachedFirearm.StockPos = stock.StockPoint;
                            m_cachedFirearm.HasActiveShoulderStock = stock.ActsLikeStock;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        m_relocatedPoints.Clear();
        m_originalGroupIDs.Clear();
        m_originalDisabledStates.Clear();
        m_deactivatedObjects.Clear();
        m_silencedParts.Clear();
        m_isRelocated = false;
    }

    /// <summary>
    /// Removes this part's AlsoOccupiesPointWithModularPartsGroupIDs entries and every
    /// DedicatedSilencedGroupIDs entry from the firearm's private _occupiedPartsPoints list, so
    /// those slots no longer count as taken. List.Remove drops only the first match: if 'X' appears
    /// twice, one copy stays. Errors are logged only when debug logging is on.
    /// </summary>
    private void PurgeNativeOccupiedList()
    {
        if (m_cachedFirearm == null) return;

        // Looks only on the firearm's own GameObject, not its parents, unlike the other host
        // lookups.
        IModularWeapon modularWeapon = m_cachedFirearm.GetComponent<IModularWeapon>();
        if (modularWeapon == null) return;

        ModularFVRFireArm fireArm = modularWeapon.GetModularFVRFireArm;
        if (fireArm == null) return;

        try
        {
            System.Reflection.FieldInfo occupiedField = typeof(ModularFVRFireArm).GetField("_occupiedPartsPoints", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (occupiedField != null)
            {
                List<string> occupiedList = occupiedField.GetValue(fireArm) as List<string>;
                if (occupiedList != null)
                {
                    // Remove also occupied IDs
                    ModularWeaponPart partComp = this.GetComponent<ModularWeaponPart>();
                    if (partComp != null && partComp.AlsoOccupiesPointWithModularPartsGroupIDs != null)
                    {
                        for (int i = 0; i < partComp.AlsoOccupiesPointWithModularPartsGroupIDs.Length; i++)
                        {
                            string occupiedId = partComp.AlsoOccupiesPointWithModularPartsGroupIDs[i];
                            if (!string.IsNullOrEmpty(occupiedId) && occupiedList.Contains(occupiedId))
                            {
                                occupiedList.Remove(occupiedId);
                                if (EnableDebugLogging)
                                {
                                    Debug.Log("[MultipleGroupIDAttachment] Force-purged '" + occupiedId + "' from native _occupiedPartsPoints to prevent next part destruction.");
                                }
                            }
                        }
                    }

                    // Remove dedicated slots to allow other parts to fit
                    if (DedicatedSilencedGroupIDs != null)
                    {
                        for (int i = 0; i < DedicatedSilencedGroupIDs.Length; i++)
                        {
                            string id = DedicatedSilencedGroupIDs[i];
                            if (!string.IsNullOrEmpty(id) && occupiedList.Contains(id))
                            {
                                occupiedList.Remove(id);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            if (EnableDebugLogging)
            {
                Debug.LogError("[MultipleGroupIDAttachment] Error purging _occupiedPartsPoints: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Returns the platform's private _UIScreens map from group ID to screen object. It returns
    /// null when the platform is null, the field is missing or of another type, or reading it
    /// throws. Every caller treats null as having no screens to toggle.
    /// </summary>
    private Dictionary<string, GameObject> GetPlatformUIScreens(ModularWorkshopPlatform platform)
    {
        if (platform == null) return null;

        try
        {
            System.Reflection.FieldInfo uiScreensField = typeof(ModularWorkshopPlatform).GetField("_UIScreens", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (uiScreensField != null)
            {
                return uiScreensField.GetValue(platform) as Dictionary<string, GameObject>;
            }
        }
        catch (Exception ex)
        {
            if (EnableDebugLogging)
            {
                Debug.LogError("[MultipleGroupIDAttachment] Error accessing _UIScreens field: " + ex.Message);
            }
        }
        return null;
    }

    /// <summary>
    /// Asks the workshop platform to remove the UI it built for each of this part's own sub-points.
    /// The platform is found the same way as in the relocation code; without a host or a platform,
    /// nothing is removed.
    /// </summary>
    private void CleanOwnSubPointUI()
    {
        IModularWeapon modularWeapon = null;
        Component component = this.GetComponentInParent(typeof(IModularWeapon));
        if (component != null) modularWeapon = (IModularWeapon)component;

        ModularFVRPhysicalObject physObj = null;
        if (modularWeapon == null)
        {
            physObj = this.GetComponentInParent<ModularFVRPhysicalObject>();
        }

        ModularWorkshopPlatform platform = null;
        if (modularWeapon != null)
            platform = modularWeapon.WorkshopPlatform;
        else if (physObj != null)
            platform = physObj.WorkshopPlatform;

        if (platform == null) return;

        ModularWeaponPart part = this.GetComponent<ModularWeaponPart>();
        if (part != null && part.SubAttachmentPoints != null)
        {
            for (int i = 0; i < part.SubAttachmentPoints.Length; i++)
            {
                ModularWeaponPartsAttachmentPoint subPoint = part.SubAttachmentPoints[i];
                if (subPoint != null)
                {
                    platform.RemoveUIFromPoint(subPoint);

                    if (EnableDebugLogging)
                    {
                        Debug.Log("[MultipleGroupIDAttachment] Cleaned own sub-point UI: " + subPoint.ModularPartsGroupID);
                    }
                }
            }
        }
    }

    private void EnsureOwnSubPointsActive()
    {
        ModularWeaponPart part = this.GetComponent<ModularWeaponPart>();
        if (part != null && part.SubAttachmentPoints != null)
        {
            for (int i = 0; i < part.SubAttachmentPoints.Length; i++)
            {
                ModularWeaponPartsAttachmentPoint subPoint = part.SubAttachmentPoints[i];
                if (subPoint != null && subPoint.IsPointDisabled)
                {
                    subPoint.IsPointDisabled = false;
                    if (EnableDebugLogging)
                    {
                        Debug.Log("[MultipleGroupIDAttachment] Re-enabled own sub-point: " + subPoint.ModularPartsGroupID);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Unity defers Destroy to the end of the frame, so the anchors still exist for the rest of
    /// OnDestroy. Clearing the list keeps a second call from destroying them again.
    /// </summary>
    private void CleanCreatedAnchors()
    {
        for (int i = 0; i < m_createdPartPointAnchors.Count; i++)
        {
            GameObject go = m_createdPartPointAnchors[i];
            if (go != null)
            {
                Destroy(go);
            }
        }
        m_createdPartPointAnchors.Clear();
    }

    /// <summary>
    /// Captures the firearm's stock transform, its stock flag and both pose-override local poses,
    /// once per hook, guarded by m_hasHookedStock. If a pose transform is null, its cached values
    /// stay at their defaults. The restore paths never write those defaults, because they check the
    /// same transform for null.
    /// </summary>
    private void InitializeStockHook()
    {
        if (m_hasHookedStock) return;
        if (m_cachedFirearm != null)
        {
            m_originalFirearmStockPos = m_cachedFirearm.StockPos;
            m_originalFirearmHasStock = m_cachedFirearm.HasActiveShoulderStock;
            if (m_cachedFirearm.PoseOverride != null)
            {
                m_origPosePos = m_cachedFirearm.PoseOverride.localPosition;
                m_origPoseRot = m_cachedFirearm.PoseOverride.localRotation;
            }
            if (m_cachedFirearm.PoseOverride_Touch != null)
            {
                m_origPoseTouchPos = m_cachedFirearm.PoseOverride_Touch.localPosition;
                m_origPoseTouchRot = m_cachedFirearm.PoseOverride_Touch.localRotation;
            }

            m_hasHookedStock = true;
            if (EnableDebugLogging)
            {
                Debug.Log("[MultipleGroupIDAttachment] Initialized firearm stock hook. Original StockPos: " + (m_cachedFirearm.StockPos != null ? m_cachedFirearm.StockPos.name : "None") + " | Original HasStock: " + m_cachedFirearm.HasActiveShoulderStock);
            }
        }
    }

    /// <summary>
    /// Each frame, looks for a stock part, preferring one mounted on this part's sub-points over a
    /// ModularStock or ModularStockExtension on this part or its children. It resolves a stock
    /// point, writes StockPos and HasActiveShoulderStock to the firearm, and applies the stock's
    /// pose override when asked. With no stock, it restores the pose once and turns the firearm's
    /// stock off on the frame the stock disappears.
    /// </summary>
    private void UpdateStockState()
    {
        if (m_cachedFirearm == null)
        {
            m_cachedFirearm = GetComponentInParent<FistVR.FVRFireArm>();
            if (m_cachedFirearm == null) return;
        }

        // Covers a firearm found only after Start, when the hook had not yet been initialized.
        if (!m_hasHookedStock)
        {
            InitializeStockHook();
        }

        ModularWeaponPart foundStockPart = null;

        ModularWeaponPart currentPart = this.GetComponent<ModularWeaponPart>();
        if (currentPart != null && currentPart.SubAttachmentPoints != null)
        {
            for (int i = 0; i < currentPart.SubAttachmentPoints.Length; i++)
            {
                ModularWeaponPartsAttachmentPoint subPoint = currentPart.SubAttachmentPoints[i];
                if (subPoint != null && subPoint.ModularPartPoint != null)
                {
                    // Only the first active part under each mount is checked. The loop stops at
                    // the first sub-point whose part is a stock or an extension.
                    ModularWeaponPart attachedPart = subPoint.ModularPartPoint.GetComponentInChildren<ModularWeaponPart>();
                    if (attachedPart != null)
                    {
                        ModularStock stockScript = attachedPart.GetComponent<ModularStock>();
                        ModularStockExtension stockExtScript = attachedPart.GetComponent<ModularStockExtension>();
                        bool isAStock = (stockScript != null) || (stockExtScript != null);

                        if (isAStock)
                        {
                            foundStockPart = attachedPart;
                            break;
                        }
                    }
                }
            }
        }

        if (foundStockPart == null)
        {
            // ModularStock and ModularStockExtension can be assigned to a ModularWeaponPart, so
            // this part or one of its children can serve as the stock. A ModularStock is preferred
            // over an extension.
            ModularStock selfStock = this.GetComponentInChildren<ModularStock>();
            if (selfStock != null)
            {
                foundStockPart = selfStock;
            }
            else
            {
                ModularStockExtension selfStockExt = this.GetComponentInChildren<ModularStockExtension>();
                if (selfStockExt != null)
                {
                    foundStockPart = selfStockExt;
                }
            }
        }

        if (foundStockPart != null)
        {
            Transform stockPoint = null;
            // Defaults to true, so a stock point found only by child name or by falling back to
            // the part transform counts as an active shoulder stock.
            bool actsLikeStock = true;

            ModularStock stockComp = foundStockPart as ModularStock;
            if (stockComp == null)
                stockComp = foundStockPart.GetComponent<ModularStock>();

            if (stockComp != null)
            {
                stockPoint = stockComp.StockPoint;
                actsLikeStock = stockComp.ActsLikeStock;

                // Pose overrides apply only for a ModularStock with ChangesPosePosition set. The
                // flag below is set even when no proxy matched; it then only causes the captured
                // pose to be written back later.
                if (stockComp.ChangesPosePosition && m_cachedFirearm != null)
                {
                    FistVR.FVRViveHand hand = null;
                    // The control mode of the first hand picks the proxy. Without a movement
                    // manager or hands, the non-touch branch runs.
                    if (FistVR.GM.CurrentMovementManager != null && FistVR.GM.CurrentMovementManager.Hands != null && FistVR.GM.CurrentMovementManager.Hands.Length > 0)
                        hand = FistVR.GM.CurrentMovementManager.Hands[0];

                    // Oculus and Index modes prefer the touch proxy and fall back to the regular
                    // one. The touch proxy moves both PoseOverride and PoseOverride_Touch; the
                    // regular proxy moves only PoseOverride.
                    if (hand != null && (hand.CMode == FistVR.ControlMode.Oculus || hand.CMode == FistVR.ControlMode.Index))
                    {
                        if (stockComp.CustomPoseOverride_TouchProxy != null)
                        {
                            if (m_cachedFirearm.PoseOverride != null)
                            {
                                m_cachedFirearm.PoseOverride.GoToTransformProxy(stockComp.CustomPoseOverride_TouchProxy);
                                // m_storedLocalPoseOverrideRot is kept equal to the new local
                                // rotation, so the firearm's stored copy matches the moved
                                // transform.
                                m_cachedFirearm.m_storedLocalPoseOverrideRot = m_cachedFirearm.PoseOverride.localRotation;
                            }
                            if (m_cachedFirearm.PoseOverride_Touch != null)
                            {
                                m_cachedFirearm.PoseOverride_Touch.GoToTransformProxy(stockComp.CustomPoseOverride_TouchProxy);
                            }
                        }
                        else if (stockComp.CustomPoseOverrideProxy != null)
                        {
                            if (m_cachedFirearm.PoseOverride != null)
                            {
                                m_cachedFirearm.PoseOverride.GoToTransformProxy(stockComp.CustomPoseOverrideProxy);
                                m_cachedFirearm.m_storedLocalPoseOverrideRot = m_cachedFirearm.PoseOverride.localRotation;
                            }
                        }
                    }
                    else
                    {
                        if (stockComp.CustomPoseOverrideProxy != null)
                        {
                            if (m_cachedFirearm.PoseOverride != null)
                            {
                                m_cachedFirearm.PoseOverride.GoToTransformProxy(stockComp.CustomPoseOverrideProxy);
                                m_cachedFirearm.m_storedLocalPoseOverrideRot = m_cachedFirearm.PoseOverride.localRotation;
                            }
                        }
                    }
                    m_hasAppliedPoseOverride = true;
                }
            }

            // An extension is consulted only when no ModularStock supplied a StockPoint. When it
            // is used, its ActsLikeStock replaces the value taken from the ModularStock.
            if (stockPoint == null)
            {
                ModularStockExtension stockExt = foundStockPart as ModularStockExtension;
                if (stockExt == null)
                    stockExt = foundStockPart.GetComponent<ModularStockExtension>();

                if (stockExt != null)
                {
                    stockPoint = stockExt.StockPoint;
                    actsLikeStock = stockExt.ActsLikeStock;
                }
            }

            // The name search is case-insensitive and depth-first from the stock part itself; for
            // example, a child named 'point_stock' matches. The part's own transform is the last
            // resort, so stockPoint is never null after this block.
            if (stockPoint == null)
            {
                stockPoint = this.FindChildTransformRecursive(foundStockPart.transform, "Point_Stock");
                if (stockPoint == null)
                {
                    stockPoint = this.FindChildTransformRecursive(foundStockPart.transform, "StockPoint");
                }
                if (stockPoint == null)
                {
                    stockPoint = foundStockPart.transform;
                }
            }

            // Written every frame, not only on change, so any other change to these fields is
            // overwritten while a stock is present.
            m_cachedFirearm.StockPos = stockPoint;
            m_cachedFirearm.HasActiveShoulderStock = actsLikeStock;

            // Only the log and the tracked reference depend on the stock part changing.
            if (m_lastDetectedStockPart != foundStockPart)
            {
                m_lastDetectedStockPart = foundStockPart;
                if (EnableDebugLogging)
                {
                    Debug.Log("[MultipleGroupIDAttachment] Detected stock part: " + foundStockPart.name + " -> StockPos: " + stockPoint.name + " | HasActiveShoulderStock=" + actsLikeStock);
                }
            }
        }
        else
        {
            // The pose restore does not depend on m_lastDetectedStockPart, so it still runs when
            // the stock's removal below does not fire.
            if (m_hasAppliedPoseOverride)
            {
                if (m_cachedFirearm.PoseOverride != null)
                {
                    m_cachedFirearm.PoseOverride.localPosition = m_origPosePos;
                    m_cachedFirearm.PoseOverride.localRotation = m_origPoseRot;
                    m_cachedFirearm.m_storedLocalPoseOverrideRot = m_origPoseRot;
                }
                if (m_cachedFirearm.PoseOverride_Touch != null)
                {
                    m_cachedFirearm.PoseOverride_Touch.localPosition = m_origPoseTouchPos;
                    m_cachedFirearm.PoseOverride_Touch.localRotation = m_origPoseTouchRot;
                }
                m_hasAppliedPoseOverride = false;
            }

            // m_lastDetectedStockPart makes the removal run once, when a stock goes away, instead
            // of every frame. A destroyed stock compares equal to null, so the reference is checked.
            if ((object)m_lastDetectedStockPart != null)
            {
                m_cachedFirearm.HasActiveShoulderStock = false;
                // StockPos becomes this part's transform. IsChildOf counts a transform as its own
                // child, so UnhookStock later sees StockPos inside this part and restores the
                // original firearm values.
                m_cachedFirearm.StockPos = this.transform;
                m_lastDetectedStockPart = null;

                if (EnableDebugLogging)
                {
                    Debug.Log("[MultipleGroupIDAttachment] Stock detached from sub-point. Disabled virtual stock.");
                }
            }
        }
    }

    /// <summary>
    /// Per-frame upkeep. It drops destroyed entries from m_hookedRequirements and gives the firearm
    /// to new IPartFireArmRequirement scripts on this part and under each sub-point mount. It also
    /// creates anchors for sub-points without a mount and normalizes the firearm's trigger, safety
    /// and selector fields by type. Returns early without a firearm or without a ModularWeaponPart
    /// here.
    /// </summary>
    private void UpdateAddonsAndComponents()
    {
        if (m_cachedFirearm == null)
        {
            m_cachedFirearm = GetComponentInParent<FistVR.FVRFireArm>();
            if (m_cachedFirearm == null) return;
        }

        ModularWeaponPart currentPart = this.GetComponent<ModularWeaponPart>();
        if (currentPart == null) return;

        // Walks backwards so RemoveAt does not shift entries not yet visited. A destroyed
        // component compares equal to null through the Component cast.
        for (int i = m_hookedRequirements.Count - 1; i >= 0; i--)
        {
            UnityEngine.Component component = m_hookedRequirements[i] as UnityEngine.Component;
            if (component == null)
            {
                m_hookedRequirements.RemoveAt(i);
            }
        }

        HookRequirementsOnObject(this.gameObject, m_cachedFirearm);

        if (currentPart.SubAttachmentPoints != null)
        {
            for (int i = 0; i < currentPart.SubAttachmentPoints.Length; i++)
            {
                ModularWeaponPartsAttachmentPoint subPoint = currentPart.SubAttachmentPoints[i];
                if (subPoint != null)
                {
                    // Sub-point anchors are created here as well as in Awake. Each point keeps its
                    // anchor afterwards, so an anchor is created at most once per point.
                    if (subPoint.ModularPartPoint == null)
                    {
                        string name = string.IsNullOrEmpty(subPoint.ModularPartsGroupID) ? "SubPoint" : subPoint.ModularPartsGroupID;
                        GameObject anchorGo = new GameObject(name + "_PartPointAnchor");
                        anchorGo.transform.SetParent(m_cachedFirearm.transform, false);
                        subPoint.ModularPartPoint = anchorGo.transform;
                        m_createdPartPointAnchors.Add(anchorGo);
                    }

                    if (subPoint.ModularPartPoint != null)
                    {
                        HookRequirementsOnObject(subPoint.ModularPartPoint.gameObject, m_cachedFirearm);
                    }
                }
            }
        }

        // A trigger equal to the firearm's own transform is the no-trigger marker, written here
        // and by SafelyDisconnectFirearmTrigger, and it keeps HasTrigger false. Any other trigger
        // transform turns HasTrigger back on.
        FistVR.ClosedBoltWeapon cbw = m_cachedFirearm as FistVR.ClosedBoltWeapon;
        if (cbw != null)
        {
            if (cbw.Trigger == null || cbw.Trigger == cbw.transform)
            {
                cbw.Trigger = cbw.transform;
                cbw.HasTrigger = false;
            }
            else
            {
                cbw.HasTrigger = true;
            }

            if (cbw.FireSelectorSwitch == null)
            {
                cbw.FireSelectorSwitch = cbw.transform;
            }
        }

        FistVR.Handgun hg = m_cachedFirearm as FistVR.Handgun;
        if (hg != null)
        {
            if (hg.Trigger == null || hg.Trigger == hg.transform)
            {
                hg.Trigger = hg.transform;
                hg.HasTrigger = false;
            }
            else
            {
                hg.HasTrigger = true;
            }

            if (hg.Safety == null)
            {
                hg.Safety = hg.transform;
            }
        }

        FistVR.TubeFedShotgun tfs = m_cachedFirearm as FistVR.TubeFedShotgun;
        if (tfs != null)
        {
            if (tfs.Trigger == null || tfs.Trigger == tfs.transform)
            {
                tfs.Trigger = tfs.transform;
                tfs.HasTrigger = false;
            }
            else
            {
                tfs.HasTrigger = true;
            }

            if (tfs.Safety == null)
            {
                tfs.Safety = tfs.transform;
            }
        }

        // Open-bolt and bolt-action types only have null fields replaced with the firearm
        // transform; no HasTrigger flag is touched for them.
        FistVR.OpenBoltReceiver obr = m_cachedFirearm as FistVR.OpenBoltReceiver;
        if (obr != null)
        {
            if (obr.Trigger == null)
            {
                obr.Trigger = obr.transform;
            }
            if (obr.FireSelectorSwitch == null)
            {
                obr.FireSelectorSwitch = obr.transform;
            }
        }

        FistVR.BoltActionRifle bar = m_cachedFirearm as FistVR.BoltActionRifle;
        if (bar != null)
        {
            if (bar.Trigger_Display == null)
            {
                bar.Trigger_Display = bar.transform;
            }
            if (bar.FireSelector_Display == null)
            {
                bar.FireSelector_Display = bar.transform;
            }
        }
    }

    /// <summary>
    /// Assigns fa to every IPartFireArmRequirement under rootObj, inactive ones included, that is
    /// not yet recorded, then records it. Scripts already recorded are not reassigned, even if
    /// their FireArm was changed elsewhere.
    /// </summary>
    private void HookRequirementsOnObject(GameObject rootObj, FistVR.FVRFireArm fa)
    {
        if (rootObj == null || fa == null) return;

        IPartFireArmRequirement[] requirements = rootObj.GetComponentsInChildren<IPartFireArmRequirement>(true);
        if (requirements != null && requirements.Length > 0)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                IPartFireArmRequirement req = requirements[i];
                if (req != null && !m_hookedRequirements.Contains(req))
                {
                    req.FireArm = fa;
                    m_hookedRequirements.Add(req);
                    if (EnableDebugLogging)
                    {
                        UnityEngine.Component comp = req as UnityEngine.Component;
                        string name = comp != null ? comp.gameObject.name : "Unknown";
                        Debug.Log("[MultipleGroupIDAttachment] Initialized IPartFireArmRequirement on: " + name);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Clears FireArm on every recorded script, including those under sub-point mounts, then
    /// empties the list.
    /// </summary>
    private void UnhookRequirements()
    {
        for (int i = 0; i < m_hookedRequirements.Count; i++)
        {
            IPartFireArmRequirement req = m_hookedRequirements[i];
            if (req != null)
            {
                req.FireArm = null;
            }
        }
        m_hookedRequirements.Clear();
    }

    /// <summary>
    /// Puts back the captured stock only when the firearm's StockPos still lies inside this part's
    /// hierarchy. A stock set by another part, or by the relocation revert, is kept. Pose overrides
    /// are restored whenever this script applied one.
    /// </summary>
    private void UnhookStock()
    {
        if (m_hasHookedStock && m_cachedFirearm != null)
        {
            if (m_cachedFirearm.StockPos != null && m_cachedFirearm.StockPos.IsChildOf(this.transform))
            {
                m_cachedFirearm.StockPos = m_originalFirearmStockPos;
                m_cachedFirearm.HasActiveShoulderStock = m_originalFirearmHasStock;
            }
            if (m_hasAppliedPoseOverride)
            {
                if (m_cachedFirearm.PoseOverride != null)
                {
                    m_cachedFirearm.PoseOverride.localPosition = m_origPosePos;
                    m_cachedFirearm.PoseOverride.localRotation = m_origPoseRot;
                    m_cachedFirearm.m_storedLocalPoseOverrideRot = m_origPoseRot;
                }
                if (m_cachedFirearm.PoseOverride_Touch != null)
                {
                    m_cachedFirearm.PoseOverride_Touch.localPosition = m_origPoseTouchPos;
                    m_cachedFirearm.PoseOverride_Touch.localRotation = m_origPoseTouchRot;
                }
                m_hasAppliedPoseOverride = false;
            }

            m_hasHookedStock = false;
            m_lastDetectedStockPart = null;

            if (EnableDebugLogging)
            {
                Debug.Log("[MultipleGroupIDAttachment] Restored original firearm stock parameters.");
            }
        }
    }

    /// <summary>
    /// Depth-first and case-insensitive. The parent itself is tested first, then each child subtree
    /// in index order, and the first match is returned.
    /// </summary>
    private Transform FindChildTransformRecursive(Transform parent, string targetName)
    {
        if (parent == null) return null;
        if (string.Equals(parent.name, targetName, StringComparison.OrdinalIgnoreCase))
        {
            return parent;
        }
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform found = FindChildTransformRecursive(parent.GetChild(i), targetName);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }
}
