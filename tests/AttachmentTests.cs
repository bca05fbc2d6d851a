using System.Collections.Generic;
using FistVR;
using ModularWorkshop;
using UnityEngine;
using Xunit;

// The workshop catalogue and the hands are static, as in the game, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AttachmentTests
{
    private static Dictionary<string, ModularWorkshopPartsDefinition> Groups
    {
        get { return ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary; }
    }

    [Fact]
    public void AwakeListsThePartsPrefabInEachExtraGroup()
    {
        Rifle r = Rifle.Build();
        GameObject listed = Groups["Handguards_AR"].ModularPrefabs[0];

        r.Attachment.Awake();

        ModularWorkshopPartsDefinition extra = Groups["Handguards_SCR"];
        Assert.Equal("Handguards_SCR", extra.ModularPartsGroupID);
        Assert.Equal(new List<GameObject> { listed }, extra.ModularPrefabs);
        Assert.Same(listed, extra.PartsDictionary["SCRHandguard"]);
    }

    [Fact]
    public void AwakeClonesTheSourceGroupOnceWithItsDisplayName()
    {
        Rifle r = Rifle.Build();
        ModularWorkshopPartsDefinition source = Groups["Triggers_AR"];

        r.Attachment.Awake();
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
        r.Part.Name = "UnlistedHandguard";
        r.Attachment.Awake();
        Assert.False(Groups.ContainsKey("Handguards_SCR"));

        r = Rifle.Build();
        ModularWorkshopPartsDefinition existing = ScriptableObject.CreateInstance<ModularWorkshopPartsDefinition>();
        existing.DisplayName = "SCR Handguards";
        existing.ModularPrefabs.Add(new GameObject("OtherHandguard_Prefab"));
        Groups["Handguards_SCR"] = existing;
        r.Attachment.AdditionalGroupIDs = new string[] { " Handguards_SCR ", "", null, "Handguards_SCR" };
        r.Attachment.Awake();

        Assert.Same(existing, Groups["Handguards_SCR"]);
        Assert.Equal("SCR Handguards", existing.DisplayName);
        Assert.Equal(2, existing.ModularPrefabs.Count);
        Assert.Same(Groups["Handguards_AR"].ModularPrefabs[0], existing.ModularPrefabs[1]);
        Assert.Equal(new[] { "SCRHandguard" }, existing.PartsDictionary.Keys);
    }
}
