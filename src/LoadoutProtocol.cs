/*
 * Names the v3 network channels and the string values that CasPrepared peers exchange, so sender
 * and receiver agree on them.
 */
namespace CasPrepared
{
    internal static class LoadoutProtocol
    {
        public const string Version = "v3";
        /// <summary>
        /// Channel names include the protocol version, so peers on another protocol version use
        /// different channel names.
        /// </summary>
        public const string StatusChannel = "casprepared.v3.status";
        public const string BuyChannel = "casprepared.v3.buy";
        public const string GiveChannel = "casprepared.v3.give";

        /// <summary>
        /// Values sent under KeyState.
        /// </summary>
        public const string StateWaiting = "waiting";
        public const string StateAvailable = "available";
        public const string StateUsed = "used";
        public const string StateExpired = "expired";
        public const string StateDisabled = "disabled";

        /// <summary>
        /// Field names used in the exchanged payloads.
        /// </summary>
        public const string KeyState = "state";
        public const string KeyBudget = "budget";
        public const string KeyMultiplier = "mult";
        public const string KeyRemaining = "remaining";
        public const string KeyDistance = "distance";
        public const string KeyMaxDistance = "maxDistance";
        public const string KeyReason = "reason";
        public const string KeyItems = "items";
        public const string KeyReady = "ready";
        public const string KeyOk = "ok";
        public const string KeyError = "error";
        public const string KeyStatus = "status";
        public const string KeyTarget = "target";
        public const string KeyMessage = "message";
        public const string KeyRulesHash = "rulesHash";
        public const string KeyRules = "rules";
        public const string KeyProvider = "provider";
        public const string KeySkPhysical = "skPhysical";
        public const string KeyRepeat = "repeat";
        public const string KeyLayer = "layer";
        public const string KeyNextLayer = "nextLayer";

        /// <summary>
        /// A value for KeyReason, not a field name.
        /// </summary>
        public const string ReasonQuickstart = "quickstart";
        public const string KeySpecimen = "specimen";
        public const string KeyDelivery = "delivery";

        public const string KeyMaxPerItem = "maxPerItem";
        public const string KeyMaxTotalItems = "maxTotalItems";
    }
}
