/*
 * Defines the supply crate as a CUCoreLib custom item and registers it with its embedded sprite. A
 * crate is recognised by the SupplyCrateBehaviour component that AddSpawnComponent attaches.
 */
using System.Reflection;
using CUCoreLib.Data;
using CUCoreLib.Helpers;
using CUCoreLib.Registries;

namespace CasPrepared;

// The supply crate: a CUCoreLib custom item with a large container.
internal static class SupplyCrate
{
    /// <summary>
    /// Item id the crate is registered under.
    /// </summary>
    public const string ItemId = "casprep_supplycrate";

    // Effectively uncapped.
    private const float HugeCapacity = 1000000f;

    public static void Register()
    {
        CustomItemInfo info = new CustomItemInfo();
        info.fullName = "Supply Crate";
        info.description = "A very heavy crate made of quickly disposable materials. Contains your belongings";
        info.category = "container";
        info.slotRotation = 0f;
        info.usable = false;
        info.usableOnLimb = false;
        info.weight = 999f;
        info.value = 0;
        info.untradeable = true;
        info.destroyAtZeroCondition = true;
        info.decayMinutes = 0f;
        info.tags = "noautopickup";
        info.rec = new Recognition(0);
        // Zero value, untradeable and zero spawn frequency keep it out of trade value and random
        // spawns.
        info.SpawnFrequency = 0;
        info.Container = new ContainerProperties
        {
            Capacity = HugeCapacity,
            MaxWeightPerItem = HugeCapacity,
            EncumbranceReduction = 1f,
            ItemsVisible = false
        };

        // Registration uses the info returned by AddSpawnComponent, not the original object.
        CustomItemInfo registered = info.AddSpawnComponent<SupplyCrateBehaviour>();
        ItemRegistry.Register(ItemId, registered, AssetLoader.LoadEmbeddedSprite("images.supplycrate.png", 8f, (Assembly) null));
    }

    public static bool IsCrate(Item item)
    {
        // Null-safe. Any item carrying the behaviour counts as a crate, whatever its id.
        return item != null && item.GetComponent<SupplyCrateBehaviour>() != null;
    }
}
