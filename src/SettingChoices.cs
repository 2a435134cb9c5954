/*
 * Declares the choices for which mod gives role items and for which screen corner the HUD uses.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using CasPrepared.Interop;
using CasualtiesMP;
using CasualtiesMP.Content;
using CasualtiesMP.UI;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Together;
using Object = UnityEngine.Object;
using UnityEngine;

namespace CasPrepared
{
    /// <summary>
    /// LoadoutInterop reads this from the run rules.
    /// </summary>
    internal enum ItemProviderChoice
    {
        CasPrepared,
        StarterKits,
    }

    internal enum HudCorner
    {
        TopRight,
        TopLeft,
        BottomRight,
        BottomLeft,
    }
}
