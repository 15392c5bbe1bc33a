/*
 * Binds every Mjolnir setting into the BepInEx config file and keeps the returned ConfigEntry
 * handles in public static fields, which the rest of the mod reads through .Value. Init must run
 * once, before any field is read or CheckForChanges is called, because it creates the entries and
 * stores the file, logger and watcher that CheckForChanges relies on. Until then every field is
 * null. A FileSystemWatcher on the config file only raises a volatile flag from its own thread.
 * CheckForChanges, polled every frame, turns that flag into a reload on the calling thread, logs
 * the new values and raises Reloaded. A failed reload is logged and does not throw.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace Mjolnir
{
    /// <summary>
    /// Mjolnir config (BepInEx config file; edit and save and it is reloaded).
    /// </summary>
    internal static class MjolnirConfig
    {
        // Primary attack (same as the Iron Sledgehammer slam)
        public static ConfigEntry<string> PrimaryAttackFrom;
        /// <summary>
        /// The copied attack is trimmed to its first hit only when this is true; a single-hit
        /// attack is unaffected either way.
        /// </summary>
        public static ConfigEntry<bool> SingleHitOnly;
        public static ConfigEntry<float> PrimaryStaminaCost;
        /// <summary>
        /// Bound with SwingEffectsMode.Weapon as the default; the enum is stored in the file by
        /// name.
        /// </summary>
        public static ConfigEntry<SwingEffectsMode> SwingEffects;

        // Throw / impact
        public static ConfigEntry<float> MaxRange;
        /// <summary>
        /// Zero is a sentinel, not a radius: per its description, 0 means the slam's own radius is
        /// used instead.
        /// </summary>
        public static ConfigEntry<float> ImpactRadius;
        /// <summary>
        /// Degrees per second with a sign: the default 720 is 720 / 360 = two full turns per
        /// second, and a negative value reverses the direction.
        /// </summary>
        public static ConfigEntry<float> SpinSpeed;
        public static ConfigEntry<float> ThrowStaminaCost;
        public static ConfigEntry<float> ThrowSpeed;
        public static ConfigEntry<float> ThrowDamageMultiplier;
        /// <summary>
        /// Read as a plain switch; unlike the Return settings, it says nothing about the return
        /// leg.
        /// </summary>
        public static ConfigEntry<bool> ThrowHitsBuildings;

        // Return flight (the hammer flies back to your hand after landing or at max range)
        public static ConfigEntry<bool> ReturnFlight;
        /// <summary>
        /// Only matters while ReturnFlight is true; with it false, the description says the hammer
        /// is back at once.
        /// </summary>
        public static ConfigEntry<float> ReturnSpeed;
        public static ConfigEntry<bool> ReturnHitsEnemies;
        public static ConfigEntry<float> ReturnDamageMultiplier;
        /// <summary>
        /// A distance in metres from the return path, separate from ImpactRadius, which sizes the
        /// landing blast.
        /// </summary>
        public static ConfigEntry<float> ReturnHitRadius;
        public static ConfigEntry<string> ReturnHitEffects;
        /// <summary>
        /// Like the other *Effects strings, this is one comma-separated string that is split by the
        /// code that plays it, not here.
        /// </summary>
        public static ConfigEntry<string> CatchEffects;

        // Lightning trail + electric skin copied from vanilla lightning weapons
        public static ConfigEntry<bool> Trail;
        // Projectile prefabs to copy the trail from, in order of preference.
        public static ConfigEntry<string> TrailFrom;
        /// <summary>
        /// The 0 to 5 range exists only in the description text; Bind gets no acceptable-value
        /// range, so the file can hold any float.
        /// </summary>
        public static ConfigEntry<float> TrailIntensity;
        public static ConfigEntry<int> TrailLayers;
        /// <summary>
        /// Defaults to false, unlike LightningAura, so the skin layer is opt-in.
        /// </summary>
        public static ConfigEntry<bool> ElectricSkin;
        public static ConfigEntry<bool> SparkMotion;
        public static ConfigEntry<float> SparkSpeed;
        public static ConfigEntry<float> SparkJitter;
        public static ConfigEntry<float> SparkLifetime;
        public static ConfigEntry<bool> SparkTrailBehind;
        public static ConfigEntry<bool> AuraClouds;
        public static ConfigEntry<string> SkinFrom;
        public static ConfigEntry<float> SkinIntensity;
        public static ConfigEntry<float> CrackleInterval;
        public static ConfigEntry<string> CrackleEffects;

        // Ricochet: after the impact the hammer bounces between enemies.
        public static ConfigEntry<int> RicochetBounces;
        public static ConfigEntry<float> RicochetRange;
        public static ConfigEntry<float> RicochetDamageMultiplier;
        public static ConfigEntry<string> RicochetHitEffects;

        // Lightning, dealt in both swings and throws
        public static ConfigEntry<float> LightningDamage;
        public static ConfigEntry<string> ImpactEffects;
        public static ConfigEntry<string> SwingHitEffects;
        public static ConfigEntry<bool> NoMovementPenalty;
        public static ConfigEntry<bool> LightningAura;
        // Lightning weapons to copy the aura particles from, in order of preference.
        public static ConfigEntry<string> AuraFrom;
        public static ConfigEntry<string> AuraColor;
        public static ConfigEntry<float> AuraIntensity;
        public static ConfigEntry<int> AuraLayers;

        // Extra rotation applied to the thrown hammer's model on top of the automatic alignment to its
        // flight direction. x = forward/back tilt, y = left/right turn, z = roll about the aim axis.
        public static ConfigEntry<string> ThrownModelRotation;

        // Whether the thrown hammer spins end over end like a thrown axe, or stays head-first.
        public static ConfigEntry<ThrowStyle> ThrowStyleSetting;

        // Tier progression: how far up Mjolnir can be upgraded, the materials for each upgrade, and
        // blunt damage + tool tier per quality (quality 1 = the base weapon).
        public static ConfigEntry<int> MaxQuality;
        // Materials to upgrade to each quality (2..6), in order; each entry is "Prefab:Amount, Prefab:Amount".
        public static ConfigEntry<string>[] UpgradeMaterials;
        public static ConfigEntry<string> BluntPerQuality;
        public static ConfigEntry<string> ToolTierPerQuality;
        public static ConfigEntry<bool> ScaleChainDamage;

        // Chain lightning that jumps to nearby enemies when a swing hits one, or near the enemy a throw hits.
        public static ConfigEntry<float> ChainChance;
        public static ConfigEntry<float> ChainDamage;
        public static ConfigEntry<int> ChainTargets;
        public static ConfigEntry<float> ChainRange;

        /// <summary>
        /// The file behind every entry, kept so CheckForChanges can call Reload on it; null until
        /// Init runs.
        /// </summary>
        private static ConfigFile Config;
        /// <summary>
        /// Logger used by CheckForChanges for both the success line and the failure message.
        /// </summary>
        private static ManualLogSource Log;
        /// <summary>
        /// Kept in a static field so the watcher stays reachable for as long as the class lives and
        /// keeps raising Changed.
        /// </summary>
        private static FileSystemWatcher watcher;
        /// <summary>
        /// Volatile because the watcher's handler writes it on a thread-pool thread while
        /// CheckForChanges reads and clears it on the thread that polls.
        /// </summary>
        private static volatile bool fileChanged;

        /// <summary>Fired after the config file has been reloaded, so other code can pick up the new values.</summary>
        public static event Action Reloaded;

        /// <summary>
        /// Each Bind returns the value already stored in the file when the section and key exist
        /// there, and writes the default only when they are missing.
        /// </summary>
        public static void Init(ConfigFile config, ManualLogSource log)
        {
            // Stored before any Bind so CheckForChanges has the file and logger even though
            // nothing here reloads.
            Config = config;
            Log = log;

            // An entry is identified by its section and key strings; renaming either makes BepInEx
            // treat it as a new setting, and a user's saved value under the old key is no longer
            // read.
            PrimaryAttackFrom = config.Bind("Primary", "PrimaryAttackFrom", "Battleaxe",
                "Prefab name of the weapon whose primary attack (animation, range, angle, hit timing) is" +
                " copied onto Mjolnir. Examples: Battleaxe, THSwordGold, AxeBerzerkr, MaceIron." +
                " Set to SledgeIron to keep the vanilla overhead slam.");
            SingleHitOnly = config.Bind("Primary", "SingleHitOnly", true,
                "If the copied attack is a multi-hit combo, keep only the first hit" +
                " (needed for TalentTree's Chain Lightning).");
            // The comparison with the slam's cost lives only in the description; the value itself
            // is any float.
            PrimaryStaminaCost = config.Bind("Primary", "PrimaryStaminaCost", 20f,
                "Stamina used per primary attack. 20 = the Iron Sledgehammer's slam.");
            SwingEffects = config.Bind("Primary", "SwingEffects", SwingEffectsMode.Weapon,
                "Effects played on each swing. Weapon = those of the PrimaryAttackFrom weapon" +
                " (matches the swing)." +
                " None = no swing effects. Sledgehammer = the Iron Sledgehammer's smash (dust plume and" +
                " camera shake). The throw impact always keeps the sledgehammer smash.");

            // With the default ThrowSpeed of 20, reaching the full 30 m takes 30 / 20 = 1.5 s if
            // the speed along the path stays constant.
            MaxRange = config.Bind("Throw", "MaxRange", 30f,
                "Metres the thrown hammer flies before it gives up and returns without hitting anything.");
            // Bound with 0 so that, by default, the landing blast matches the slam rather than a
            // fixed radius.
            ImpactRadius = config.Bind("Throw", "ImpactRadius", 0f,
                "Radius in metres of the area hit on impact. 0 = use the Iron Sledgehammer slam's own radius.");
            // Its description says it is ignored for the HeadFirst ThrowStyle, so it only acts
            // with the Tumble style.
            SpinSpeed = config.Bind("Throw", "SpinSpeed", 720f,
                "How fast the hammer tumbles in flight, in degrees per second. Negative spins the other way." +
                " Ignored for ThrowStyle HeadFirst.");
            ThrowStaminaCost = config.Bind("Throw", "ThrowStaminaCost", 20f,
                "Stamina used per throw. 20 = the same as a slam.");
            ThrowSpeed = config.Bind("Throw", "ThrowSpeed", 20f,
                "Throw speed in metres per second. 20 = the Flint Spear's. Faster flies flatter and reaches" +
                " far targets before dropping.");
            // Applies to each target in the blast separately; ReturnDamageMultiplier and
            // RicochetDamageMultiplier are both shares of the damage this produces.
            ThrowDamageMultiplier = config.Bind("Throw", "ThrowDamageMultiplier", 1f,
                "Damage of the impact compared with one swing, for each target in the blast." +
                " Replaces the borrowed spear throw's own multiplier.");
            ThrowHitsBuildings = config.Bind("Throw", "ThrowHitsBuildings", true,
                "true = the impact damages buildings, including your own, like the vanilla sledgehammer slam." +
                " false = it never damages buildings.");

            // Placed in the Throw section together with the other return-flight keys, so they sit
            // under one heading in the file.
            ReturnFlight = config.Bind("Throw", "ReturnFlight", true,
                "true = after landing (or reaching MaxRange) the hammer visibly flies back to your hand." +
                " false = it is back in your hand instantly, as before.");
            ReturnSpeed = config.Bind("Throw", "ReturnSpeed", 25f,
                "Metres per second the hammer flies back to you. It follows you if you move.");
            ReturnHitsEnemies = config.Bind("Throw", "ReturnHitsEnemies", true,
                "true = the returning hammer hits enemies along its path (each enemy at most once per return)." +
                " It never hits trees, rocks or buildings on the way back.");
            // A share of the throw's damage, not of a swing: with the defaults, a return hit is 1
            // × 0.5 = half a swing, and 0 removes the damage.
            ReturnDamageMultiplier = config.Bind("Throw", "ReturnDamageMultiplier", 0.5f,
                "Damage of a hit on the way back, as a share of the throw's damage. 0.5 = half. 0 = no damage.");
            ReturnHitRadius = config.Bind("Throw", "ReturnHitRadius", 1f,
                "How close (metres) an enemy must be to the returning hammer's path to be hit.");
            // The defaults in these effect lists put a space after each comma, so whatever splits
            // them has to trim each name.
            ReturnHitEffects = config.Bind("Throw", "ReturnHitEffects", "sfx_thunder",
                "Comma-separated vanilla effect prefabs played when the returning hammer hits an enemy," +
                " on top of the swing hit effects." +
                " Same options as ImpactEffects (also sfx_mistlands_thunder for a deeper rumble). Leave empty for none.");
            CatchEffects = config.Bind("Throw", "CatchEffects", "fx_lightningweapon_hit, sfx_thunder",
                "Comma-separated vanilla effect prefabs played at your hand when you catch the returning hammer." +
                " Same options as ImpactEffects. Leave empty for none.");
            // Stored under the Throw section although the field is declared beside the Buffs aura
            // fields; the section string, not the field position, decides where it appears in the
            // file.
            Trail = config.Bind("Throw", "Trail", true,
                "true = a lightning trail follows the hammer when thrown and when flying back.");
            // An ordered preference list: per its description, the first projectile that has
            // sparks, trails or lights wins, so the order of names matters.
            TrailFrom = config.Bind("Throw", "TrailFrom",
                "projectile_splitner_lightning, staff_lightning_projectile",
                "Vanilla projectiles to copy the trail from, in order of preference. The first one that has" +
                " sparks, trails or lights is used. Only those are copied (never the projectile's model), recoloured to AuraColor.");
            TrailIntensity = config.Bind("Throw", "TrailIntensity", 2f,
                "How strong the trail is, from 0 to 5. 1 = as the original projectile; higher = more, bigger" +
                " and brighter sparks. Applies to the next throw.");
            // Counts entries of TrailFrom from the front; the 1 to 3 bound is not enforced by
            // Bind.
            TrailLayers = config.Bind("Throw", "TrailLayers", 1,
                "How many TrailFrom projectiles' trails to stack (1 to 3). 2 adds the second one in the list on top of the first.");

            // The 0 to 5 bound appears only in the description; nothing here clamps the integer.
            RicochetBounces = config.Bind("Throw", "RicochetBounces", 1,
                "After the impact, how many extra enemies the hammer bounces to before flying home (0 = off, max 5)." +
                " Each bounce goes to the nearest enemy within RicochetRange that the impact and" +
                " earlier bounces did not hit.");
            // Measured from the impact for the first bounce, then from the previous bounce, so a
            // chain of bounces can walk well beyond this distance from the landing point.
            RicochetRange = config.Bind("Throw", "RicochetRange", 10f,
                "How far (metres) from the impact, or the previous bounce, the hammer looks for an enemy to bounce to.");
            // Example with the defaults: ThrowDamageMultiplier 1 × 0.75 gives each bounce three
            // quarters of one swing's damage.
            RicochetDamageMultiplier = config.Bind("Throw", "RicochetDamageMultiplier", 0.75f,
                "Damage of each bounce hit, as a share of the throw's damage. 0.75 = three quarters.");
            RicochetHitEffects = config.Bind("Throw", "RicochetHitEffects", "fx_himminafl_aoe, sfx_thunder",
                "Comma-separated vanilla effect prefabs played where a bounce hits. Same options as" +
                " ImpactEffects. Leave empty for none.");

            // Section Lightning; this flat value is added to both attack paths, as the description
            // states.
            LightningDamage = config.Bind("Lightning", "LightningDamage", 20f,
                "Lightning damage added to both the swing and the throw (same at every quality level)." +
                " Shows in the tooltip.");
            // This description holds the list of valid effect names, and ReturnHitEffects,
            // CatchEffects, RicochetHitEffects, SwingHitEffects and CrackleEffects all point to
            // it, so a change to the options belongs here.
            ImpactEffects = config.Bind("Lightning", "ImpactEffects", "fx_himminafl_aoe, sfx_thunder",
                "Comma-separated vanilla effect prefabs played where the thrown hammer lands, after the slam" +
                " smash. Options: fx_himminafl_aoe, fx_eikthyr_stomp, fx_chainlightning_hit," +
                " sfx_weapons_lightning_impact, sfx_thunder, sfx_staffthunderblood_thunder." +
                " Leave empty for none. (lightningAOE is refused: it contains the" +
                " Obliterator's damage zone.)");
            // Per its description, it plays once per thing hit and not on bare ground.
            SwingHitEffects = config.Bind("Lightning", "SwingHitEffects", "fx_himminafl_aoe",
                "Comma-separated vanilla effect prefabs played where a swing hits something" +
                " (enemy, tree, rock, building; not bare ground), once per thing hit." +
                " Same options as ImpactEffects. Leave empty for none.");
            // The Buffs descriptions that say to re-equip mean a reload alone does not apply those
            // values to a hammer already in hand.
            NoMovementPenalty = config.Bind("Buffs", "NoMovementPenalty", true,
                "true = no movement slowdown while Mjolnir is equipped (the Iron Sledgehammer has -15%)." +
                " Re-equip to apply a change.");
            LightningAura = config.Bind("Buffs", "LightningAura", true,
                "Lightning glow on the hammer, in your hand and when thrown. Re-equip to apply a change.");
            // Read together with AuraLayers: the first AuraLayers names in this list that have a
            // glow are used, so the order here decides which weapons contribute.
            AuraFrom = config.Bind("Buffs", "AuraFrom",
                "MaceEldnerLightning, SwordNiedhoggLightning, AxeBerzerkrLightning, THSwordSlayerLightning, SledgeGold_BloodLightning",
                "Vanilla lightning weapons to copy the glow from, in order of preference. The first AuraLayers" +
                " of them that have a glow are used. (*_BloodLightning weapons have red-orange lightning.)");
            // Takes its colour from AuraColor and its source from SkinFrom, so all three settings
            // work together.
            ElectricSkin = config.Bind("Buffs", "ElectricSkin", false,
                "true = a glowing lightning layer over the hammer's own surface (in hand, thrown and on the" +
                " ground), copied from a vanilla lightning weapon's glow material and recoloured to AuraColor." +
                " It tints the whole hammer. Re-equip to apply a change.");
            SparkMotion = config.Bind("Buffs", "SparkMotion", true,
                "true = the aura's sparks shoot off the hammer and dart around it erratically." +
                " false = the sparks stay on the hammer's surface as on the original weapon." +
                " Re-equip to apply a change.");
            SparkTrailBehind = config.Bind("Buffs", "SparkTrailBehind", false,
                "true = sparks are left behind in the air when the hammer moves (long jagged lines as you" +
                " move or swing). false = sparks move with the hammer and stay around it. Re-equip to apply a change.");
            AuraClouds = config.Bind("Buffs", "AuraClouds", false,
                "true = include the faint white wispy cloud the vanilla lightning weapons have around them." +
                " false = leave it out. Re-equip to apply a change.");
            // Zero is a sentinel meaning the original weapon's speed, not sparks that stand still.
            SparkSpeed = config.Bind("Buffs", "SparkSpeed", 1f,
                "How fast (metres per second) the sparks shoot off the hammer's surface." +
                " 0 = keep the original weapon's speed.");
            // Unlike SparkSpeed and SparkLifetime, 0 here is a real value that turns the wobble
            // off.
            SparkJitter = config.Bind("Buffs", "SparkJitter", 1f,
                "How wildly the sparks dart about (random wobble strength). 0 = no wobble.");
            // Zero keeps the original lifetimes; any other value caps how long a spark lives,
            // which limits how far it drifts from the hammer.
            SparkLifetime = config.Bind("Buffs", "SparkLifetime", 0.6f,
                "Longest time (seconds) a spark lives, so they stay close to the hammer." +
                " 0 = keep the original weapon's lifetimes.");
            SkinFrom = config.Bind("Buffs", "SkinFrom",
                "Eldnr_LightningGlow_Mat, Niedhogg_LightningGlow_Mat, Berzerkr_LightningGlow_Mat, Splitner_LightningGlow_Mat",
                "Vanilla glow materials to use for ElectricSkin, in order of preference. The first one found" +
                " is used. Also available: Berzerkr_LightningGlow_Static_Mat (no movement).");
            // The 0 to 3 range exists only in the description and is not enforced.
            SkinIntensity = config.Bind("Buffs", "SkinIntensity", 1f,
                "Brightness of the ElectricSkin glow, from 0 to 3." +
                " 1 = as the original weapon. Re-equip to apply a change.");
            // Randomised between half and one and a half times the value: 4 gives gaps from 2 to 6
            // s; 0 turns crackles off and is the default.
            CrackleInterval = config.Bind("Buffs", "CrackleInterval", 0f,
                "Average seconds between lightning crackles on the hammer while it is equipped (random, half" +
                " to one and a half times this). 0 = off (default; fx_chainlightning_hit looks like a" +
                " lightning strike rather than a small crackle).");
            CrackleEffects = config.Bind("Buffs", "CrackleEffects", "fx_chainlightning_hit",
                "Comma-separated vanilla effect prefabs for the crackles. Same options as ImpactEffects" +
                " (add sfx_weapons_lightning_chain for a zap sound). Leave empty for none.");
            // Integer layer count whose stated 1 to 5 bound is not enforced here.
            AuraLayers = config.Bind("Buffs", "AuraLayers", 1,
                "How many AuraFrom weapons' glows to stack on the hammer (1 to 5)." +
                " 2 or more mixes their sparks and arcs for a busier aura.");
            // Kept as a hex string so it can be typed into the file by hand; the code that uses it
            // does the parsing.
            AuraColor = config.Bind("Buffs", "AuraColor", "#4DA6FF",
                "Colour the aura is shifted to, as a hex colour (e.g. #4DA6FF light blue, #2060FF deep blue," +
                " #B0E0FF pale blue). Empty = keep the original colours.");
            // Defaults to 0.35, about a third of the original weapon's strength.
            AuraIntensity = config.Bind("Buffs", "AuraIntensity", 0.35f,
                "How strong the aura is, from 0 to 3. 1 = as strong as the original weapon;" +
                " lower = fewer particles and dimmer lights; higher = more sparks and arcs and a brighter glow.");
            // The key in the file is ThrowStyle, while the field is ThrowStyleSetting; the reload
            // log prints it as ThrowStyle.
            ThrowStyleSetting = config.Bind("Throw", "ThrowStyle", ThrowStyle.Tumble,
                "Tumble = the hammer flips end over end like a thrown axe (spins around the sideways axis)." +
                " HeadFirst = no spin, head pointing forward, handle trailing behind." +
                " Applies to the next throw.");
            // A single "x, y, z" string in degrees instead of three entries; the default "0, 0, 0"
            // means no extra rotation.
            ThrownModelRotation = config.Bind("Throw", "ThrownModelRotation", "0, 0, 0",
                "Small extra rotation (x, y, z degrees) on top of the automatic alignment of the thrown" +
                " hammer. 0, 0, 0 = automatic only. x tilts it forward/back, y turns it left/right," +
                " z rolls it. Applies to the next throw.");
            // A probability from 0 to 1: the default 0.2 means about one qualifying hit in five on
            // average.
            ChainChance = config.Bind("Buffs", "ChainChance", 0.2f,
                "Chance (0-1) that a swing hit, or a throw impact near an enemy, sends lightning jumping to" +
                " nearby enemies. 0 = off.");
            ChainDamage = config.Bind("Buffs", "ChainDamage", 10f,
                "Lightning damage dealt to each enemy the chain jumps to.");
            // A maximum, not a fixed count; fewer enemies in ChainRange means fewer jumps.
            ChainTargets = config.Bind("Buffs", "ChainTargets", 3,
                "Maximum number of extra enemies the chain jumps to.");
            ChainRange = config.Bind("Buffs", "ChainRange", 6f,
                "How far, in metres, the chain can jump from the enemy that was hit.");

            // Quality 1 (base) = the Iron Sledgehammer slam.
            MaxQuality = config.Bind("Tiers", "MaxQuality", 6,
                "Highest quality Mjolnir can be upgraded to. Each level needs one more forge level" +
                " (quality 6 = forge level 7, the forge's maximum).");
            // Index i holds the materials for quality i + 2, so the five entries cover qualities 2
            // to 6 and match the default MaxQuality of 6.
            string[] defaultUpgrades =
            {
                "Iron:15, ElderBark:2, YmirRemains:2",      // -> 2
                "Silver:15, WolfFang:5",                    // -> 3
                "BlackMetal:15, LinenThread:7",             // -> 4
                "BlackCore:2, Carapace:10, Eitr:5",         // -> 5
                "FlametalNew:15, CharredBone:5"             // -> 6
            };
            // Read with the same index as defaultUpgrades, so it needs at least as many entries or
            // tierNames[i] throws.
            string[] tierNames = { "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands" };
            // The number of upgrade keys comes from defaultUpgrades (five), not from MaxQuality.
            UpgradeMaterials = new ConfigEntry<string>[defaultUpgrades.Length];
            for (int i = 0; i < defaultUpgrades.Length; i++)
            {
                // Example: i = 0 gives the key Quality2Upgrade with "(Swamp)" in its description;
                // i = 4 gives Quality6Upgrade with "(Ashlands)".
                UpgradeMaterials[i] = config.Bind("Tiers", "Quality" + (i + 2) + "Upgrade",
                    defaultUpgrades[i],
                    "Materials to upgrade to quality " + (i + 2) + " (" + tierNames[i] + "), as Prefab:Amount pairs" +
                    " separated by commas. " +
                    "(Ashlands Flametal is FlametalNew; 'Flametal' is the old Ancient Metal.)");
            }
            // One value per quality, starting at quality 1; the six defaults line up with
            // qualities 1 to 6 under the default MaxQuality.
            BluntPerQuality = config.Bind("Tiers", "BluntPerQuality", "55, 67, 80, 100, 150, 175",
                "Blunt damage at each quality, from quality 1. Lightning (LightningDamage at quality 1) keeps" +
                " the same share of this.");
            // Indexed the same way as BluntPerQuality, with the first value for quality 1, so both
            // lists should stay the same length.
            ToolTierPerQuality = config.Bind("Tiers", "ToolTierPerQuality", "2, 2, 3, 4, 5, 5",
                "Tool tier at each quality, from quality 1: what the swing and throw can break (the Iron" +
                " Sledgehammer is 2, the Demolisher 5).");
            // Only a switch: the scaling factor itself comes from BluntPerQuality.
            ScaleChainDamage = config.Bind("Tiers", "ScaleChainDamage", true,
                "true = chain lightning damage grows with quality by the same factor as blunt damage.");

            // The path is split because FileSystemWatcher takes a directory plus a name filter;
            // using the exact file name as the filter limits events to this one file.
            string dir = Path.GetDirectoryName(config.ConfigFilePath);
            string file = Path.GetFileName(config.ConfigFilePath);
            // Size is watched as well as LastWrite. One save can raise Changed several times, but
            // all of them only set the same flag, so they add up to one reload.
            watcher = new FileSystemWatcher(dir, file)
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size,
                EnableRaisingEvents = true
            };
            // The handler only sets the flag; the reload is left to CheckForChanges, so Reload and
            // the Reloaded handlers run on the polling thread and not on the watcher's thread-pool
            // thread.
            watcher.Changed += (_, __) => fileChanged = true;
        }

        /// <summary>Called from the plugin's Update(): reloads the config file if it changed.</summary>
        public static void CheckForChanges()
        {
            // The common case on every frame: a single volatile read and an early return.
            if (!fileChanged)
            {
                return;
            }
            // Cleared before reloading, so a save that arrives during Reload sets the flag again
            // and is handled on the next call instead of being lost.
            fileChanged = false;
            try
            {
                // Reload reads the file back into the same entry objects, so ConfigEntry
                // references stored elsewhere stay valid and just report the new Value.
                Config.Reload();
                // Every value here is listed by hand, so a new setting shows up in this log line
                // only if it is added here as well.
                Log.LogInfo("[Mjolnir] Config reloaded: " +
                    $"PrimaryAttackFrom={PrimaryAttackFrom.Value}, SingleHitOnly={SingleHitOnly.Value}, " +
                    $"PrimaryStaminaCost={PrimaryStaminaCost.Value}, " +
                    $"SwingEffects={SwingEffects.Value}, " +
                    $"MaxRange={MaxRange.Value}, ImpactRadius={ImpactRadius.Value}, SpinSpeed={SpinSpeed.Value}, ThrowStaminaCost={ThrowStaminaCost.Value}, " +
                    $"ThrowDamageMultiplier={ThrowDamageMultiplier.Value}, ThrowHitsBuildings={ThrowHitsBuildings.Value}, " +
                    $"ReturnFlight={ReturnFlight.Value}, ReturnSpeed={ReturnSpeed.Value}, ReturnHitsEnemies={ReturnHitsEnemies.Value}, " +
                    $"ReturnDamageMultiplier={ReturnDamageMultiplier.Value}, ReturnHitRadius={ReturnHitRadius.Value}, " +
                    $"ReturnHitEffects={ReturnHitEffects.Value}, CatchEffects={CatchEffects.Value}, Trail={Trail.Value}, TrailFrom={TrailFrom.Value}, " +
                    $"TrailIntensity={TrailIntensity.Value}, TrailLayers={TrailLayers.Value}, ElectricSkin={ElectricSkin.Value}, SkinFrom={SkinFrom.Value}, " +
                    $"SparkMotion={SparkMotion.Value}, SparkSpeed={SparkSpeed.Value}, SparkJitter={SparkJitter.Value}, SparkLifetime={SparkLifetime.Value}, " +
                    $"SparkTrailBehind={SparkTrailBehind.Value}, AuraClouds={AuraClouds.Value}, " +
                    $"SkinIntensity={SkinIntensity.Value}, CrackleInterval={CrackleInterval.Value}, CrackleEffects={CrackleEffects.Value}, " +
                    $"RicochetBounces={RicochetBounces.Value}, RicochetRange={RicochetRange.Value}, " +
                    $"RicochetDamageMultiplier={RicochetDamageMultiplier.Value}, RicochetHitEffects={RicochetHitEffects.Value}, " +
                    $"LightningDamage={LightningDamage.Value}, ImpactEffects={ImpactEffects.Value}, SwingHitEffects={SwingHitEffects.Value}, " +
                    $"NoMovementPenalty={NoMovementPenalty.Value}, LightningAura={LightningAura.Value}, AuraFrom={AuraFrom.Value}, " +
                    $"AuraColor={AuraColor.Value}, AuraIntensity={AuraIntensity.Value}, AuraLayers={AuraLayers.Value}, " +
                    $"ThrownModelRotation={ThrownModelRotation.Value}, " +
                    $"ThrowStyle={ThrowStyleSetting.Value}, MaxQuality={MaxQuality.Value}, BluntPerQuality={BluntPerQuality.Value}, " +
                    $"ToolTierPerQuality={ToolTierPerQuality.Value}, ScaleChainDamage={ScaleChainDamage.Value}, " +
                    $"ChainChance={ChainChance.Value}, ChainDamage={ChainDamage.Value}, ChainTargets={ChainTargets.Value}, ChainRange={ChainRange.Value}");
                // Raised only after a reload that did not throw. The null-conditional call copes
                // with no subscribers, and because it runs inside the try, an exception from a
                // subscriber is caught and logged as a reload failure.
                Reloaded?.Invoke();
            }
            catch (Exception ex)
            {
                // Only the message is logged. The flag is already cleared, so the file is not
                // reloaded again until it changes once more.
                Log.LogError("[Mjolnir] Config reload failed: " + ex.Message);
            }
        }
    }
}
