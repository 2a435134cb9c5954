/*
 * Announces and stages supply crate drops. Send picks a spoken line, starts a DeliveryFx object at
 * the player's position, broadcasts the same parameters to clients when hosting, and queues a job
 * whose spawn callback Tick runs when the landing time arrives. The delay is the line's typing
 * time plus a fixed descent, so the text is typed first, then sound, sparks, distortion and
 * darkness run for the descent, and the crate appears as the flash fires. Play also records an
 * expected landing that TakeDrop lets callers claim by position. Tick has to be called repeatedly
 * for queued crates to appear, and DeliveryFx runs on its own clock and destroys itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using CUCoreLib.Networking;
using Newtonsoft.Json.Linq;
using Together;
using UnityEngine;

namespace CasPrepared
{
    /// <summary>Supply drops in a dungeon: announcement, sound, sparks.</summary>
    internal static class Delivery
    {
        /// <summary>
        /// The channel name used both by Broadcast in Send and by the client handler registered in
        /// Init, so both sides must use the same string.
        /// </summary>
        public const string Channel = "casprepared.delivery";
        public const float LeadSeconds = 3.7f;   // CrystalDistort lifetime
        public const float SoundSeconds = 6f;    // Tesla lifetime
        /// <summary>
        /// Characters per second used to estimate typing time: a 54-character line gives 3 s.
        /// </summary>
        private const float TypeSpeed = 18f;
        /// <summary>
        /// Radius in world units within which TakeDrop matches a landing to an expected drop.
        /// </summary>
        private const float DropMatchDistance = 2.5f;
        public const float CrateSparkSeconds = 3f;

        /// <summary>
        /// Identifies whose drop it is: Id decides which peer sees the spoken line, and Color tints
        /// the effect light, with null keeping the default flash color.
        /// </summary>
        public sealed class Owner
        {
            public uint Id { get; set; }
            public Color? Color { get; set; }
        }

        /// <summary>
        /// A pending crate spawn. Pos and Depth are captured at send time, and Due is in realtime
        /// seconds.
        /// </summary>
        private sealed class Job
        {
            public Vector2 Pos;
            public float Due;
            public int Depth;
            public Body Body;            // followed when the depth changes
            public Action<Vector2> Spawn;
        }

        private static readonly List<Job> Jobs = new List<Job>();

        public static bool Enabled => ModConfig.DeliveryEffects.Value;

        /// <summary>
        /// Has to run before clients can receive delivery messages on the channel.
        /// </summary>
        public static void Init()
        {
            MultiplayerApi.RegisterClientHandler(Channel, OnMessage);
        }

        /// <summary>Effect + message + spawning after delay; re-resolves coordinates if the player is carried onto another layer.</summary>
        public static void Send(Body body, bool repeat, int specimen,
            Action<Vector2> spawn, Owner owner = null)
        {
            // The position is captured first. When effects are off, the crate spawns here at once
            // and nothing is queued or broadcast.
            Vector2 pos = body.transform.position;
            if (!Enabled)
            {
                spawn(pos);
                return;
            }

            // Clients are sent the line index, not the text, and format it themselves through
            // LineText.
            int line = PickLine(repeat, specimen);
            string text = LineText(repeat, line, specimen);
            // Example: a 36-character line takes 2 s to type, so the delay is 5.7 s; the sound
            // starts at 2 s and the crate lands at 5.7 s.
            float delay = TypingSeconds(text) + LeadSeconds;

            Color? color = owner?.Color;
            // The spoken line goes only to the owner, or to anyone for an unowned drop or in
            // offline play; everyone else sees just the effect.
            Play(pos, owner == null || IsLocalPlayer(owner.Id) ? text : null,
                delay, color);

            // Only the host broadcasts. It has already played its own copy above, which is why
            // OnMessage ignores the message on a server.
            if (Net.IsRunning && Net.IsServer)
            {
                var msg = new JObject
                {
                    ["x"] = pos.x,
                    ["y"] = pos.y,
                    ["repeat"] = repeat,
                    ["line"] = line,
                    ["id"] = specimen,
                    ["delay"] = delay,
                    ["owner"] = owner != null ? (long)owner.Id : -1
                };
                // The color is sent as RRGGBB hex without '#', and OnMessage adds the '#' back
                // before parsing.
                if (color.HasValue)
                    msg["color"] = ColorUtility.ToHtmlStringRGB(color.Value);
                MultiplayerApi.Broadcast(Channel, msg, false, true);
            }

            // Due uses realtime, so the countdown keeps running when the game's timescale changes.
            Jobs.Add(new Job
            {
                Pos = pos,
                Due = Time.realtimeSinceStartup + delay,
                Depth = Depth,
                Body = body,
                Spawn = spawn
            });
        }

        /// <summary>Preview from the pause menu: next to the local player.</summary>
        public static bool Preview(bool repeat)
        {
            Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (body == null)
                return false;
            // A negative x scale flips the side, so the preview appears 3 units out on the side
            // the body's scale points to.
            float side = body.transform.localScale.x < 0f ? -1f : 1f;
            Vector2 pos = (Vector2)body.transform.position + new Vector2(side * 3f, 0f);
            int specimen = WoundView.specimenId;
            string text = LineText(repeat, PickLine(repeat, specimen), specimen);
            // The player color is applied only in multiplayer; offline the default flash color is
            // used.
            Color? color = Net.IsRunning && ScavPlayer.LocalPlayer != null
                ? PlayerColor(ScavPlayer.LocalPlayer)
                : null;
            // Plays the effect only. No job is queued, so no crate spawns, though Play still
            // records an expected landing.
            Play(pos, text, TypingSeconds(text) + LeadSeconds, color);
            return true;
        }

        /// <summary>Spawns due jobs; if the depth changed since sending, the job follows its body.</summary>
        public static void Tick()
        {
            if (Jobs.Count == 0)
                return;
            WorldGeneration gen = WorldGeneration.world;
            float now = Time.realtimeSinceStartup;
            // Walks backwards so RemoveAt does not shift entries that are still to be visited.
            for (int i = Jobs.Count - 1; i >= 0; i--)
            {
                Job job = Jobs[i];
                // Jobs that are due also wait while there is no world or one is being generated,
                // and spawn on the first Tick after that ends.
                if (now < job.Due || gen == null || gen.generatingWorld)
                    continue;
                Jobs.RemoveAt(i);
                Vector2 pos = job.Pos;
                // Depth is the world's biome depth, so a change means the player moved to another
                // layer and the saved position belongs to the old one.
                if (job.Depth != Depth)
                {
                    // Carried off: follow the body.
                    if (job.Body == null || !job.Body.alive)
                    {
                        Plugin.Logger.LogWarning(
                            "Supply crate dropped: the player left the layer and is not in the world.");
                        continue;
                    }
                    pos = job.Body.transform.position;
                }
                // Each spawn is isolated, so one failing callback does not stop the remaining due
                // jobs; the failed job has already been removed and is not retried.
                try
                {
                    job.Spawn(pos);
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogError("Supply crate spawn failed: " + e);
                }
            }
        }

        /// <summary>
        /// -1 when no world exists.
        /// </summary>
        private static int Depth => WorldGeneration.world != null
            ? WorldGeneration.world.biomeDepth
            : -1;

        private static float TypingSeconds(string text)
        {
            // A null line counts as zero seconds of typing.
            return (text ?? string.Empty).Length / TypeSpeed;
        }

        private static void OnMessage(JToken p)
        {
            if (p == null || Net.IsServer)
                return; // the host has already delivered the effect when sending
            try
            {
                // The fields mirror the JObject built in Send. Malformed values throw and are
                // logged instead of played.
                var pos = new Vector2(p.Value<float>("x"), p.Value<float>("y"));
                bool repeat = p.Value<bool>("repeat");
                int specimen = p.Value<int>("id");
                // A message without an owner counts as unowned (-1), so the spoken line is shown to
                // everyone, as Send shows it on the host.
                long owner = p.Value<long?>("owner") ?? -1;
                // The line text is built only on the owning client, or on every client for an
                // unowned drop, and LineText checks the index range.
                string text = owner < 0 || IsLocalPlayer((uint)owner)
                    ? LineText(repeat, p.Value<int>("line"), specimen)
                    : null;
                Color? color = null;
                string hex = p.Value<string>("color");
                if (!string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString("#" + hex, out Color c))
                    color = c;
                // The delay is used as sent, so the client's effect follows the host's timing from
                // the moment the message arrives.
                Play(pos, text, p.Value<float>("delay"), color);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("Bad delivery message: " + e.Message);
            }
        }

        private static bool IsLocalPlayer(uint id)
        {
            // Offline, every drop counts as the local player's.
            if (!Net.IsRunning)
                return true;
            ScavPlayer local = ScavPlayer.LocalPlayer;
            return local != null && local.playerId.id == id;
        }

        internal static Color? PlayerColor(ScavPlayer plr)
        {
            if (plr == null)
                return null;
            var c = (Color)plr.playerColor;
            // Near-black colors, whose brightest channel is below 0.1, return null so the light
            // keeps its default color; (0.05, 0.08, 0.02) gives null.
            return Mathf.Max(c.r, Mathf.Max(c.g, c.b)) < 0.1f ? null : c;
        }

        private static string[] Lines(bool repeat)
        {
            return repeat ? Text.DeliveryRepeatLines : Text.DeliveryFirstLines;
        }

        /// <summary>
        /// Lines with a {0} slot need a specimen number, so with a specimen of 0 or below only
        /// lines without the slot are candidates. If none remain, index 0 is returned.
        /// </summary>
        private static int PickLine(bool repeat, int specimen)
        {
            string[] arr = Lines(repeat);
            var lines = new List<int>();
            for (int i = 0; i < arr.Length; i++)
                if (specimen > 0 || !arr[i].Contains("{0}"))
                    lines.Add(i);
            return lines.Count > 0 ? lines[UnityEngine.Random.Range(0, lines.Count)] : 0;
        }

        private static string LineText(bool repeat, int line, int specimen)
        {
            string[] arr = Lines(repeat);
            // An out-of-range index, which can arrive in a network message, falls back to the
            // first line.
            if (line < 0 || line >= arr.Length)
                line = 0;
            // The specimen goes in as '#' plus the number, e.g. '#12'.
            return Text.F(arr[line], "#" + specimen);
        }

        // ---- expected crate landings ----

        private struct Drop
        {
            /// <summary>
            /// The expected landing point and the realtime second at which it is due.
            /// </summary>
            public Vector2 Pos;
            public float At;
        }

        /// <summary>
        /// Expected landings recorded by Play and claimed by TakeDrop.
        /// </summary>
        private static readonly List<Drop> Drops = new List<Drop>();

        private static void ExpectDrop(Vector2 pos, float delay)
        {
            Drops.Add(new Drop { Pos = pos, At = Time.realtimeSinceStartup + delay });
        }

        /// <summary>Claims an expected landing near the position once its effect is due.</summary>
        internal static bool TakeDrop(Vector2 pos)
        {
            float now = Time.realtimeSinceStartup;
            // Entries more than 5 s past their due time are discarded first.
            Drops.RemoveAll(d => now > d.At + 5f);
            for (int i = 0; i < Drops.Count; i++)
            {
                // An entry becomes claimable 1.5 s before it is due, so with At = 10 a landing
                // matches between 8.5 s and 15 s.
                if (now < Drops[i].At - 1.5f)
                    continue;
                if (Vector2.Distance(Drops[i].Pos, pos) > DropMatchDistance)
                    continue;
                // Removing the entry on a match means each expected drop claims at most one
                // landing; the earliest recorded candidate wins.
                Drops.RemoveAt(i);
                return true;
            }
            return false;
        }

        /// <summary>Brief sparks on the landed crate, for clients too.</summary>
        internal static void AttachCrateSparks(Transform crate)
        {
            try
            {
                // Parented to the crate so the sparks move with it, and destroyed after
                // CrateSparkSeconds by the delayed Destroy below.
                GameObject sparks = Utils.Create("Special/TeslaMini", crate);
                if (sparks == null)
                    return;
                sparks.transform.localPosition = Vector3.zero;
                sparks.transform.rotation = Quaternion.identity;
                UnityEngine.Object.Destroy(sparks, CrateSparkSeconds);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("Crate sparks unavailable: " + e.Message);
            }
        }

        private static void Play(Vector2 pos, string text, float delay, Color? color)
        {
            // Both the expected landing and the effect use at least the descent time, so a short
            // or zero delay from a message still gives a full descent.
            ExpectDrop(pos, Mathf.Max(LeadSeconds, delay));
            try
            {
                // The effect object manages its own lifetime; nothing here keeps a reference to
                // it.
                var go = new GameObject("CasPrepDelivery");
                go.transform.position = pos;
                go.AddComponent<DeliveryFx>().Setup(text, Mathf.Max(LeadSeconds, delay), color);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("Delivery effect failed: " + e.Message);
            }
        }

        // ---- sound ----

        private static AudioClip _clip;
        private static bool _clipTried;

        internal static AudioClip Clip
        {
            get
            {
                // Loading is attempted once. After a failure, every later read returns null
                // without retrying.
                if (_clipTried)
                    return _clip;
                _clipTried = true;
                try
                {
                    Assembly asm = typeof(Delivery).Assembly;
                    using (Stream s = asm.GetManifestResourceStream("CasPrepared.sound.delivery.wav"))
                    {
                        if (s == null)
                            throw new Exception("resource not found");
                        using (var ms = new MemoryStream())
                        {
                            s.CopyTo(ms);
                            _clip = DecodeWav(ms.ToArray(), "casprep_delivery");
                        }
                    }
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogWarning("Delivery sound unavailable: " + e.Message);
                }
                return _clip;
            }
        }

        /// <summary>Reads PCM WAVE from memory — AudioClip has no WAV decoder (only OGG/MP3/IT).</summary>
        private static AudioClip DecodeWav(byte[] d, string name)
        {
            // The chunk walk starts at offset 12, after the RIFF id, the RIFF size and the WAVE
            // id. Each chunk is a 4-byte id and a 4-byte size followed by its body.
            int channels = 0, rate = 0, bits = 0, dataPos = -1, dataLen = 0;
            int i = 12;
            while (i + 8 <= d.Length)
            {
                int size = BitConverter.ToInt32(d, i + 4);
                string chunk = System.Text.Encoding.ASCII.GetString(d, i, 4);
                if (chunk == "fmt ")
                {
                    // In the fmt body, the format tag is at +8 (1 means PCM), channels at +10,
                    // sample rate at +12 and bits per sample at +22.
                    if (BitConverter.ToInt16(d, i + 8) != 1)
                        throw new Exception("not PCM");
                    channels = BitConverter.ToInt16(d, i + 10);
                    rate = BitConverter.ToInt32(d, i + 12);
                    bits = BitConverter.ToInt16(d, i + 22);
                }
                else if (chunk == "data")
                {
                    dataPos = i + 8;
                    // The data length is clipped to the bytes actually present, so a truncated
                    // file still decodes.
                    dataLen = Math.Min(size, d.Length - dataPos);
                    break;
                }
                // A chunk body of odd size carries one pad byte, hence the (size & 1).
                i += 8 + size + (size & 1);
            }
            // Only 16-bit PCM with both a fmt and a data chunk and positive channel count and rate
            // is accepted.
            if (bits != 16 || channels <= 0 || rate <= 0 || dataPos < 0)
                throw new Exception("unsupported WAV");
            // Each sample is two bytes. Dividing by 32768 maps -32768..32767 onto -1 up to just
            // under 1.
            int samples = dataLen / 2;
            var data = new float[samples];
            for (int s = 0; s < samples; s++)
                data[s] = BitConverter.ToInt16(d, dataPos + s * 2) / 32768f;
            // Samples are interleaved, so the length per channel is the total divided by the
            // channel count: one second of 44.1 kHz stereo is 176400 bytes, 88200 samples and
            // 44100 frames.
            var clip = AudioClip.Create(name, samples / channels, channels, rate,
                stream: false);
            clip.SetData(data, 0);
            return clip;
        }
    }

    /// <summary>Crate delivery effect: distortion, Tesla sparks, darkness, then scorch mark and flash.</summary>
    internal sealed class DeliveryFx : MonoBehaviour
    {
        private const float LoudnessDistance = 2f; // the delivery sound carries twice as far
        /// <summary>
        /// The landing flash starts at intensity 30 and radius 18, then shrinks toward radius 6.
        /// </summary>
        private const float FlashIntensity = 30f;
        private const float FlashRadius = 18f;
        private const float FlashEndRadius = 6f;
        /// <summary>
        /// Besides the flash fade time, Animate uses this as a speed factor, so the darkness
        /// reaches full opacity at 1/1.6 of the descent.
        /// </summary>
        private const float FlashFade = 1.6f;
        private static readonly Color FlashColor = new Color(0.75f, 0.9f, 1f);

        /// <summary>
        /// The distortion's strength rises to 0.09 while its scale shrinks from 0.5 to 0.12.
        /// </summary>
        private const float DistortMax = 0.09f;
        private const float DistortStartScale = 0.5f;
        private const float DistortEndScale = 0.12f;

        private string _text;
        private float _delay;
        /// <summary>
        /// _soundAt is the point on this object's own clock, _time, at which the sound and descent
        /// begin.
        /// </summary>
        private float _soundAt;
        private float _time;
        /// <summary>
        /// Each of these flags makes its step run only once.
        /// </summary>
        private bool _talked;
        private bool _soundStarted;
        private bool _flashed;
        private Talker _talker;
        private GameObject _sparks;
        private GameObject _distort;
        private GameObject _dark;
        private SpriteRenderer _darkRenderer;
        private SpriteRenderer _darkRenderer2; // second copy on top, deepens the darkness
        private bool _marked;
        private Material _distortMat;
        private UnityEngine.Rendering.Universal.Light2D _light;

        // ---- darkness during the descent ----
        private const float DarkStartSize = 1.5f;
        private const float DarkEndSize = 8f;
        private const float DarkMax = 1f;
        private const float DarkVanish = 0.15f;  // fade-out time after the descent
        /// <summary>
        /// The scale of the scorch mark, and the size and lifetime of the landing burst of sparks.
        /// </summary>
        private const float MarkScale = 0.7f;
        private const float BurstScale = 2.2f;
        private const float BurstSeconds = 1f;
        /// <summary>
        /// Shared by all effects; loaded lazily and loaded again while it is still null.
        /// </summary>
        private static Sprite _darkSprite;
        /// <summary>
        /// Static, so the diagnostic line is logged once per process.
        /// </summary>
        private static bool _darkLogged;

        private static Sprite DarkSprite
        {
            get
            {
                if (_darkSprite == null)
                {
                    Assembly asm = typeof(Delivery).Assembly;
                    _darkSprite = CUCoreLib.Helpers.AssetLoader.LoadEmbeddedSprite(
                        "images.dark.png", 64f, asm);
                }
                return _darkSprite;
            }
        }

        /// <summary>
        /// Has to run after the distortion is spawned, because it sorts itself one step above the
        /// distortion sprite; without one, the renderer's default sorting is kept.
        /// </summary>
        private GameObject CreateDarkness()
        {
            try
            {
                var go = new GameObject("CasPrepDarkness");
                go.transform.SetParent(transform, false); // moves with the crate
                _darkRenderer = go.AddComponent<SpriteRenderer>();
                _darkRenderer.sprite = DarkSprite;
                // Starts fully transparent, and Animate fades it in.
                _darkRenderer.color = new Color(1f, 1f, 1f, 0f);
                SpriteRenderer distort = _distort != null
                    ? _distort.GetComponent<SpriteRenderer>()
                    : null;
                if (distort != null)
                {
                    _darkRenderer.sortingLayerID = distort.sortingLayerID;
                    _darkRenderer.sortingOrder = distort.sortingOrder + 1;
                }
                if (!_darkLogged)
                {
                    _darkLogged = true;
                    Plugin.Logger.LogInfo(
                        $"Delivery darkness: sprite={DarkSprite != null}, layer={SortingLayer.IDToName(_darkRenderer.sortingLayerID)}, "
                        + $"order={_darkRenderer.sortingOrder}, "
                        + $"material={_darkRenderer.sharedMaterial?.name ?? "none"}");
                }
                // Second copy on top of the first, reusing the same sprite.
                var go2 = new GameObject("CasPrepDarkness2");
                go2.transform.SetParent(go.transform, false); // inherits scale
                _darkRenderer2 = go2.AddComponent<SpriteRenderer>();
                _darkRenderer2.sprite = _darkRenderer.sprite;
                _darkRenderer2.color = _darkRenderer.color;
                _darkRenderer2.sortingLayerID = _darkRenderer.sortingLayerID;
                // Two steps above the distortion, so it draws over the first copy.
                _darkRenderer2.sortingOrder = _darkRenderer.sortingOrder + 1;
                go.transform.localScale = Vector3.one * DarkStartSize;
                return go;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("Delivery darkness unavailable: " + e.Message);
                return null;
            }
        }

        private void SetDarkAlpha(float a)
        {
            var col = new Color(1f, 1f, 1f, a);
            if (_darkRenderer != null)
                _darkRenderer.color = col;
            if (_darkRenderer2 != null)
                _darkRenderer2.color = col;
        }

        /// <summary>Scorch mark under the crate.</summary>
        private void PlaceMark()
        {
            try
            {
                WorldGeneration gen = WorldGeneration.world;
                if (gen == null)
                    return;
                // The mark is parented to the closest world chunk rather than to this object, so
                // it outlives the effect.
                var chunk = gen.GetClosestChunk(gen.WorldToBlockPos(transform.position));
                if (chunk == null)
                    return;
                var obj = UnityEngine.Object.Instantiate(
                    Resources.Load("Special/blastmark"), chunk.transform) as GameObject;
                if (obj == null)
                    return;
                obj.transform.position = transform.position;
                // Random rotation in the 0–360° range.
                obj.transform.eulerAngles = new Vector3(0f, 0f, UnityEngine.Random.value * 360f);
                obj.transform.localScale *= MarkScale;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("Delivery scorch mark unavailable: " + e.Message);
            }
        }

        public void Setup(string text, float delay, Color? color)
        {
            _text = text;
            _delay = delay;
            // The delay is typing time plus descent, so the sound starts when typing ends: a delay
            // of 5.7 gives _soundAt 2.0, and a delay at or below the descent starts at once.
            _soundAt = Mathf.Max(0f, delay - Delivery.LeadSeconds);
            // The player color is moved a quarter of the way toward white, so pure red becomes (1,
            // 0.25, 0.25).
            if (color.HasValue)
                _lightColor = Color.Lerp(color.Value, Color.white, 0.25f);
            // No talker is created when there is nothing to say.
            if (!string.IsNullOrEmpty(text))
                _talker = CreateTalker();
        }

        /// <summary>Adds a talker that copies its setup from the watch prefab.</summary>
        private Talker CreateTalker()
        {
            try
            {
                // The talker copies its text prefab and talk sound from the Talker on the 'watch'
                // resource. If either is missing, no line is shown.
                GameObject template = Resources.Load<GameObject>("watch");
                var src = template?.GetComponent<Talker>();
                if (src == null || src.textPrefab == null)
                    return null;
                Talker talker = gameObject.AddComponent<Talker>();
                talker.textPrefab = src.textPrefab;
                talker.talkSoundCustom = src.talkSoundCustom;
                talker.isSoundGlobal = false;
                return talker;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("Delivery voice unavailable: " + e.Message);
                return null;
            }
        }

        private void Update()
        {
            // Uses unscaled time, so the effect runs regardless of timescale. Each frame adds at
            // most 0.2 s, so a long hitch delays the stages instead of skipping them.
            _time += Mathf.Min(Time.unscaledDeltaTime, 0.2f);

            // Speak once the talker has its text object; retried every frame until then.
            if (!_talked && (_talker == null || TalkerText?.GetValue(_talker) != null))
            {
                _talked = true;
                if (_talker != null && !string.IsNullOrEmpty(_text))
                    _talker.Talk(_text, null, false, false);
            }

            if (!_soundStarted && _time >= _soundAt)
                StartTeleport();

            // Animate receives the time since the sound started, so t = 0 is the start of the
            // descent.
            if (_soundStarted)
                Animate(_time - _soundAt);

            // Lives until the later of the sound window's end or typing time plus 3 s, plus 0.2 s:
            // with _soundAt 2 and a 36-character line, max(8, 5) + 0.2 = 8.2 s.
            float lifetime = Mathf.Max(_soundAt + Delivery.SoundSeconds,
                _text != null ? _text.Length / 18f + 3f : 0f);
            if (_time >= lifetime + 0.2f)
                Destroy(gameObject);
        }

        private void StartTeleport()
        {
            _soundStarted = true;
            AudioClip clip = Delivery.Clip;
            if (clip != null)
            {
                // Twice the audibility distance, so the same volume at twice the range.
                AudioSource src = Sound.Play(clip, transform.position, false, false, null, 1f, 1f, false, false);
                if (src != null)
                    src.minDistance *= LoudnessDistance;
            }
            _sparks = Spawn("Special/Tesla");
            // Then the distort field appears, in step with the first sparks.
            _distort = Spawn("Special/CrystalDistort");
            if (_distort != null)
            {
                var sr = _distort.GetComponent<SpriteRenderer>();
                if (sr != null)
                    _distortMat = sr.material; // own material instance
            }
            // Created after the distortion so it can copy its sorting. The light starts at zero
            // intensity and Animate drives it.
            _dark = CreateDarkness();
            _light = CrateGlow.Attach(transform);
            if (_light != null)
            {
                _light.color = _lightColor;
                _light.intensity = 0f;
            }
        }

        private GameObject Spawn(string prefab)
        {
            try
            {
                var obj = Utils.Create(prefab, transform);
                if (obj == null)
                    return null;
                obj.transform.localPosition = Vector3.zero;
                obj.transform.rotation = Quaternion.identity;
                return obj;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("Delivery effect '" + prefab + "' unavailable: " + e.Message);
                return null;
            }
        }

        private void Animate(float t)
        {
            float descent = Delivery.LeadSeconds; // distort's own lifetime
            // Distort: shrinks while its strength rises over the descent.
            if (_distort != null)
            {
                if (t < descent)
                {
                    float f = t / descent;
                    // Squared progress makes the shrink slow at first and fast near landing.
                    _distort.transform.localScale = Vector3.one * Mathf.Lerp(DistortStartScale, DistortEndScale, f * f);
                    _distortMat?.SetFloat("_DistortStrength", DistortMax * Mathf.SmoothStep(0f, 1f, f));
                }
                else
                {
                    Destroy(_distort); // field done
                    _distort = null;
                }
            }

            // Tesla bolts: grow over the descent, then shrink until the sound ends.
            if (_sparks != null)
            {
                // Scale goes from 0.6 to 1.4 over the descent, then back down to 0.3 over the
                // remaining 2.3 s up to the 6 s mark.
                float s = t < descent
                    ? Mathf.Lerp(0.6f, 1.4f, t / descent)
                    : Mathf.Lerp(1.4f, 0.3f, Mathf.Clamp01((t - descent) / (Delivery.SoundSeconds - descent)));
                _sparks.transform.localScale = Vector3.one * s;
                if (t >= Delivery.SoundSeconds)
                {
                    Destroy(_sparks);
                    _sparks = null;
                }
            }

            // Darkness: widens and darkens over the descent, then vanishes quickly.
            if (_dark != null)
            {
                if (t < descent)
                {
                    float f = t / descent;
                    _dark.transform.localScale = Vector3.one
                        * Mathf.Lerp(DarkStartSize, DarkEndSize, Mathf.SmoothStep(0f, 1f, f));
                    // Opacity follows 1.6 times the progress, reaching full darkness at 62.5% of
                    // the descent, about 2.3 s.
                    SetDarkAlpha(DarkMax * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(f * FlashFade)));
                }
                else
                {
                    // Fades out over 0.15 s after landing, then the object is destroyed.
                    float g = Mathf.Clamp01((t - descent) / DarkVanish);
                    SetDarkAlpha(DarkMax * (1f - g));
                    if (g >= 1f)
                    {
                        Destroy(_dark);
                        _dark = null;
                    }
                }
            }

            // Landing: scorch mark and a short Tesla burst, removed afterwards.
            if (!_marked && t >= descent)
            {
                // Set before anything else, so the landing step runs once, on the first frame at
                // or past the descent.
                _marked = true;
                PlaceMark();
                GameObject burst = Spawn("Special/Tesla");
                if (burst != null)
                {
                    // The burst is drawn at 2.2 times normal size and destroyed after 1 s.
                    burst.transform.localScale = Vector3.one * BurstScale;
                    Destroy(burst, BurstSeconds);
                }
            }

            // Crate light: dim and widening from the start, flash at landing, long fade.
            if (_light != null)
            {
                if (t < descent)
                {
                    float f = t / descent;
                    // Before landing, intensity is a dim base of 0.4, plus up to 1.2 with squared
                    // progress, plus up to 0.25 of Perlin flicker; the radius grows from 1.5 to
                    // 3.5.
                    _light.intensity = 0.4f + 1.2f * f * f + 0.25f * Mathf.PerlinNoise(t * 12f, 0.5f);
                    _light.pointLightOuterRadius = Mathf.Lerp(DarkStartSize, 3.5f, f);
                }
                else
                {
                    if (!_flashed)
                    {
                        _flashed = true;
                        _light.pointLightOuterRadius = FlashRadius;
                    }
                    // After landing, intensity falls quadratically from 30 over 1.6 s while the
                    // radius shrinks from 18 to 6; at 0.8 s these are 7.5 and 12.
                    float f = Mathf.Clamp01((t - descent) / FlashFade);
                    _light.intensity = FlashIntensity * (1f - f) * (1f - f);
                    _light.pointLightOuterRadius = Mathf.Lerp(FlashRadius, FlashEndRadius, f);
                }
            }
        }

        /// <summary>
        /// The default light color when no player color is given; Setup may replace it.
        /// </summary>
        private Color _lightColor = FlashColor;

        // ---- cleanup ----

        private static readonly FieldInfo TalkerText =
            typeof(Talker).GetField("text");

        /// <summary>
        /// Reads the Talker's 'text' field by reflection, the same field Update waits on before
        /// speaking.
        /// </summary>
        private void OnDestroy()
        {
            // The balloon is a separate object: tear it down with the crate.
            if (_talker != null)
            {
                var text = TalkerText?.GetValue(_talker) as Component;
                if (text != null)
                    Destroy(text.gameObject);
            }
        }
    }
}
