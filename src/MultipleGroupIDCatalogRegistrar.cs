/*
 * NotifyAttachmentLoaded uses FindListedPrefab to find the prefab already listed under the part's
 * Name in any group. It then walks AdditionalGroupIDs and gets or creates a definition for each ID
 * in the static ModularWorkshopPartsGroupsDictionary. It appends the prefab to that definition's
 * ModularPrefabs and adds a name-to-prefab entry to its PartsDictionary, which it reaches by
 * reflection. Every change lands in that shared static dictionary, so any code that reads the
 * workshop catalogue afterwards sees it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ModularWorkshop;

/// <summary>
/// Makes a part with a MultipleGroupIDAttachment belong to each of its AdditionalGroupIDs in the
/// workshop. The prefab registered is the one the workshop already lists for the part, so an extra
/// group spawns the same prefab as the part's own group.
/// </summary>
public static class MultipleGroupIDCatalogRegistrar
{
    /// <summary>
    /// Returns without change on a null attachment, a null or empty ID list, a null dictionary, no
    /// ModularWeaponPart beside the attachment, or a part Name that no group lists. A second call
    /// adds nothing twice, because of the Contains and ContainsKey checks below.
    /// </summary>
    public static void NotifyAttachmentLoaded(MultipleGroupIDAttachment attachment)
    {
        if (attachment == null || attachment.AdditionalGroupIDs == null || attachment.AdditionalGroupIDs.Length == 0) return;

        Dictionary<string, ModularWorkshopPartsDefinition> groups = ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary;
        if (groups == null) return;

        ModularWeaponPart part = attachment.GetComponent<ModularWeaponPart>();
        if (part == null) return;

        // Searched once, before any group is touched, so every extra group gets the same prefab.
        GameObject prefab = FindListedPrefab(groups, part.Name);
        if (prefab == null)
        {
            if (attachment.EnableDebugLogging)
            {
                Debug.Log("[MultipleGroupIDCatalogRegistrar] Part '" + part.Name + "' is listed in no workshop group; no extra group registered.");
            }
            return;
        }

        for (int i = 0; i < attachment.AdditionalGroupIDs.Length; i++)
        {
            // Trimmed, so " Handguards_SCR " and "Handguards_SCR" reach the same group; null,
            // empty and all-blank entries are skipped.
            string groupID = attachment.AdditionalGroupIDs[i] == null ? null : attachment.AdditionalGroupIDs[i].Trim();
            if (string.IsNullOrEmpty(groupID)) continue;

            ModularWorkshopPartsDefinition def;
            // A missing ID, or an ID stored with a null value, gets a fresh definition. For
            // Handguards_SCR it is named Handguards_SCR_DynamicDefinition and shows the ID itself
            // as its display name.
            if (!groups.TryGetValue(groupID, out def) || def == null)
            {
                def = ScriptableObject.CreateInstance<ModularWorkshopPartsDefinition>();
                def.name = groupID + "_DynamicDefinition";
                def.ModularPartsGroupID = groupID;
                def.DisplayName = groupID;
                def.ModularPrefabs = new List<GameObject>();
                groups[groupID] = def;
            }

            if (def.ModularPrefabs == null)
            {
                def.ModularPrefabs = new List<GameObject>();
            }
            if (!def.ModularPrefabs.Contains(prefab))
            {
                def.ModularPrefabs.Add(prefab);
            }

            try
            {
                // Looked up among public and non-public fields alike. If the field is absent or is
                // not a Dictionary<string, GameObject>, nothing is added and the prefab sits only
                // in ModularPrefabs. Any exception here is swallowed with the same result.
                System.Reflection.FieldInfo dictField = typeof(ModularWorkshopPartsDefinition).GetField("PartsDictionary", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                Dictionary<string, GameObject> partsDict = dictField == null ? null : dictField.GetValue(def) as Dictionary<string, GameObject>;
                // An existing key is kept as it is, even if it maps to another prefab.
                if (partsDict != null && !partsDict.ContainsKey(part.Name))
                {
                    partsDict.Add(part.Name, prefab);
                }
            }
            catch (Exception)
            {
            }

            if (attachment.EnableDebugLogging)
            {
                Debug.Log("[MultipleGroupIDCatalogRegistrar] Registered part '" + part.Name + "' in group '" + groupID + "'. Total prefabs: " + def.ModularPrefabs.Count);
            }
        }
    }

    /// <summary>
    /// The first prefab, in any group, whose ModularWeaponPart carries the given part name.
    /// </summary>
    private static GameObject FindListedPrefab(Dictionary<string, ModularWorkshopPartsDefinition> groups, string partName)
    {
        // Dictionary enumeration order decides which prefab is returned when two groups list parts
        // with the same Name.
        foreach (ModularWorkshopPartsDefinition def in groups.Values)
        {
            if (def == null || def.ModularPrefabs == null) continue;
            for (int i = 0; i < def.ModularPrefabs.Count; i++)
            {
                GameObject prefab = def.ModularPrefabs[i];
                if (prefab == null) continue;
                ModularWeaponPart listedPart = prefab.GetComponent<ModularWeaponPart>();
                // Matches the ModularWeaponPart's Name field, not the GameObject's name:
                // SCRHandguard_Prefab is found by the name SCRHandguard.
                if (listedPart != null && listedPart.Name == partName)
                {
                    return prefab;
                }
            }
        }
        return null;
    }
}
