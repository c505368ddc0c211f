/*
 * Checks the item rules: the carry limit from strength, reloading a weapon's magazine from ammo
 * stacks, catalogue lookups by id, and taking items out of item boxes keyed by three coordinates.
 */
using Common;
using Common.Items;

namespace Common.Tests;

public class ItemsTests
{
    [Fact]
    public void CanCarryStopsAtTheWeightLimit()
    {
        var inv = new PlayerInventory();
        inv.AddItem(new ArtifactItem { Weight = 20 });
        var stats = new PlayerStats { Strength = 10 };

        // With 20 already carried, 5 more (25 in all) is allowed and 5.5 (25.5) is not, so
        // Strength 10 puts the limit at 25 or just above.
        Assert.True(inv.CanCarry(new ArtifactItem { Weight = 5 }, stats.MaxCarryWeight));
        Assert.False(inv.CanCarry(new ArtifactItem { Weight = 5.5 }, stats.MaxCarryWeight));
    }

    [Fact]
    public void ReloadFillsTheMagazineFromTheAmmoStacks()
    {
        var inv = new PlayerInventory();
        inv.AddItem(new WeaponItem { AmmoType = AmmoType.Cal9mm, MagazineSize = 3 });
        inv.AddItem(new AmmoItem { AmmoType = AmmoType.Cal9mm, Amount = 2 });

        // The weapon starts with its three-round magazine full, so the fourth shot fails.
        Assert.True(inv.ConsumeRound(0));
        Assert.True(inv.ConsumeRound(0));
        Assert.True(inv.ConsumeRound(0));
        Assert.False(inv.ConsumeRound(0));

        // Only two rounds are in reserve, so the reload fills two of three, the emptied stack
        // leaves the inventory, and a second reload has nothing to take.
        Assert.True(inv.Reload(0));
        Assert.Equal(2, inv.GetCurrentRounds(0));
        Assert.Equal(0, inv.GetAmmoReserve(AmmoType.Cal9mm));
        Assert.Empty(inv.AmmoItems);
        Assert.False(inv.Reload(0));
    }

    [Fact]
    public void CatalogueGivesFreshCopiesAndNullForUnknownIds()
    {
        var first = ItemCatalog.Resolve(new ItemReference { Id = "ammo_9mm" });
        var second = ItemCatalog.Resolve(new ItemReference { Id = "ammo_9mm" });

        var ammo = Assert.IsType<AmmoItem>(first);
        Assert.Equal(AmmoType.Cal9mm, ammo.AmmoType);
        Assert.Equal(ItemType.Ammo, ammo.Type);
        Assert.NotSame(first, second);
        Assert.IsType<AccessCardItem>(ItemCatalog.Resolve(new ItemReference { Id = "access_master" }));
        Assert.Null(ItemCatalog.Resolve(new ItemReference { Id = "no_such_item" }));
    }

    [Fact]
    public void PickupTakesTheItemAtTheIndexAndAnEmptyBoxIsGone()
    {
        var boxes = new ItemBoxManager();
        var a = new ArtifactItem { Id = "a" };
        var b = new ArtifactItem { Id = "b" };
        boxes.AddItem(0, 3, 4, a);
        boxes.AddItem(0, 3, 4, b);

        // Index 1 is the second item added, b; the box stays while a is left and goes with its
        // last item.
        boxes.PickupItemAt(0, 3, 4, 1);
        Assert.Same(a, Assert.Single(boxes.GetItems(0, 3, 4)!));
        Assert.True(boxes.HasBox(0, 3, 4));

        boxes.PickupItemAt(0, 3, 4, 0);
        Assert.False(boxes.HasBox(0, 3, 4));
    }
}
