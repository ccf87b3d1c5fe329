/*
 * PlayerProfile holds one player's persistent progress: gamer tag, XP and level, monthly XP,
 * colour, hat, loadout, stats, achievements and tournament state. AddXP accumulates XP, and
 * CheckForLevelUp turns it into levels against the thresholds in s_levelXP and raises OnLevelUp.
 * The static Hats and Weapons lists are shared catalogues indexed by the hat, weapon and unlock
 * helpers, so they must be assigned before those members are used. Profiles are stored with
 * ToBytes and read back by TryReadFromBytes, which accepts older format versions, and
 * MergeInPlayerProfile combines two copies.
 */
using Microsoft.Xna.Framework;
using SquareHeroes.Weapons;
using System;
using System.Collections.Generic;
using Gnomic.Util;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using System.Linq;
using SquareHeroes.Entities;
using Microsoft.Xna.Framework.Input;

namespace SquareHeroes.Profile
{
    public class PlayerProfile
    {
        /// <summary>
        /// ToBytes writes this first. TryReadFromBytes refuses data with a higher value and
        /// branches on lower ones, so any change to the field order in ToBytes needs a new value
        /// and a matching branch when reading.
        /// </summary>
        private const ushort SERIALIZE_VERSION = 12;

        /// <summary>
        /// Receives the player, old level, old XP, new level and new XP, in that order.
        /// </summary>
        public static Action<Player, int, int, int, int> OnLevelUp;
        public static Action<Player> OnWinRound;

        /// <summary>
        /// Cache for Colour, decoded from ColourAsInt on first read.
        /// </summary>
        private Color? colourField;

        /// <summary>
        /// Null when no id is known; TryReadFromBytes reads a stored id of 0 back as null.
        /// </summary>
        public ulong? SteamId;
        public string GamerTag;

        // XP total for this user's current level
        public int XP;

        // Monthly XP tracking
        public int XPMonthly;
        /// <summary>
        /// Holds year times 100 plus the month of the last XP award, which AddXP compares to detect
        /// a new month.
        /// </summary>
        public int XPMonthlyLastId;

        // Level should never actually be 0 or you can't easily check for 0 XP
        public ushort Level = 1;

        // Colours and hats awarded for level 
        public Int32 ColourAsInt;
        /// <summary>
        /// Index into Hats.
        /// </summary>
        public ushort Hat;

        public PlayerStats Stats = new PlayerStats();

        public Loadout Loadout = new Loadout();

        public AchievementStatus Achievements = new AchievementStatus(0);

        public TournamentStatus Tournament = new TournamentStatus(0);

        [XmlIgnore]
        public static List<HatDef> Hats { get; set; }
        [XmlIgnore]
        public static List<WeaponSettings> Weapons { get; set; }

        // Utility getters
        public static int HighestLevel { get { return s_levelXP.Length; } }
        /// <summary>
        /// HighestLevel is the length of s_levelXP, which is 5, so Level 5 or above counts as
        /// highest.
        /// </summary>
        [XmlIgnore]
        public bool IsAtHighestLevel { get { return Level >= HighestLevel; } }

        // Utility hat access

        [XmlIgnore]
        public string HatAnim { get { return Hats[Hat].Anim; } }

        // Melee attack access

        [XmlIgnore]
        public string MeleeWeaponAnim { get { return Weapons[Loadout.Slot1].WeaponAnim; } }

        /// <summary>
        /// Entry n holds the XP needed to leave level n. Because Level starts at 1, the first
        /// threshold used is 50.
        /// </summary>
        private static int[] s_levelXP = new int[] { 1, 50, 70, 90, 110 };

        // Generate the mapping between "proportion to the next level" and "level xp" 
        public static float GetProportionToNextLevel(int currentLevel, int xp)
        {
            if (currentLevel >= HighestLevel)
                return 0.0f;

            // Level 2 with 35 XP gives 35 / 70 = 0.5. The result is capped at 1 and is 0 at the
            // highest level.
            return Math.Min(1.0f, ((float)xp) / s_levelXP[currentLevel]);
        }

        [XmlIgnore]
        public float ProportionToNextLevel
        {
            get { return GetProportionToNextLevel(Level, XP); }
        }

        [XmlIgnore]
        public bool IsGuest
        {
            get;
            private set;
        }

        public Color Colour 
        {
            get
            {
                // Unpacks the channels from the low three bytes, red lowest. Once this cache is
                // filled, later direct changes to ColourAsInt are not seen here.
                if (!colourField.HasValue)
                {
                    colourField = new Color((ColourAsInt & 0x000000ff),
                                     (ColourAsInt & 0x0000ff00) >> 8,
                                     (ColourAsInt & 0x00ff0000) >> 16);
                }
                return colourField.Value;
            }
            set
            {
                colourField = value;
                // Packs red into bits 0–7, green into bits 8–15 and blue into bits 16–23, so red
                // 255, green 128, blue 0 becomes 0x0080FF. Alpha is dropped.
                ColourAsInt = colourField.Value.R |
                              colourField.Value.G << 8 |
                              colourField.Value.B << 16;
            }
        }

        public bool GetIsLoadoutValid()
        {
            // Checks each of the four slots through GetCurrentWeaponInSlot, so a slot value with
            // no matching weapon is judged by the slot's default weapon.
            return (GetCurrentWeaponInSlot(WeaponSlot.Light).IsUnlockedBy(this) &&
                    GetCurrentWeaponInSlot(WeaponSlot.Heavy).IsUnlockedBy(this) &&
                    GetCurrentWeaponInSlot(WeaponSlot.Explosive).IsUnlockedBy(this) &&
                    GetCurrentWeaponInSlot(WeaponSlot.Special).IsUnlockedBy(this));
        }

        public bool IsTutorialComplete;

        /// <summary>
        /// MergeInPlayerProfile compares this to decide whose customisation wins.
        /// </summary>
        public DateTime LastUpdatedUTC; // for simple merging

        /// <summary>
        /// At the highest level XP is cleared instead of accumulating, but the monthly total still
        /// grows by xpEarned.
        /// </summary>
        public void AddXP(int xpEarned)
        {
            // record XP and monthly XP record
            if (IsAtHighestLevel == true) {
                XP = 0;
            } else {
                XP += xpEarned;
            }
            // The month key is year * 100 + month, so March gives year * 100 + 3. A key different
            // from the stored one restarts the monthly total at 0 before adding.
            int monthlyId = DateTime.Now.Year * 100 + DateTime.Now.Month;
            if (monthlyId != XPMonthlyLastId)
            {
                XPMonthly = 0;
                XPMonthlyLastId = monthlyId;
            }
            XPMonthly += xpEarned;
        }

        public int GetMeleeUnlockCount()
        {
            int count = 0;
            // Counts only the melee-slot weapons this profile has unlocked.
            for (int i = 0; i < Weapons.Count; i++)
            {
                if (Weapons[i].WeaponSlot != WeaponSlot.Melee)
                    continue;

                if (Weapons[i].IsUnlockedBy(this))
                    count++;
            }
            return count;
        }

        public int GetWeaponUnlockCount()
        {
            int count = 0;
            for (int i = 0; i < Weapons.Count; i++)
            {
                if (Weapons[i].IsUnlockedBy(this))
                    count++;
            }
            return count;
        }

        public int GetHatUnlockCount()
        {
            int count = 0;
            for (int i = 0; i < Hats.Count; i++)
            {
                if (Hats[i].IsUnlockedBy(this))
                    count++;
            }
            return count;
        }

        public WeaponSettings GetCurrentWeaponInSlot(WeaponSlot slot)
        {
            // Looks up the loadout's chosen value for the slot. When no weapon matches it, the
            // weapon with slot value 0 is returned, or null if that is missing too.
            WeaponSettings foundWeapon = GetWeaponForSlotAndSlotValue(slot, Loadout.GetSlotValue(slot));

            // if we found no weapon, return default
            if (foundWeapon == null)
                return GetWeaponForSlotAndSlotValue(slot, 0);

            return foundWeapon;
        }

        public static WeaponSettings GetWeaponForSlotAndSlotValue(WeaponSlot weaponSlot, int slotId)
        {
            // Returns the first weapon in catalogue order whose slot and slot id both match, or
            // null.
            return Weapons.FirstOrDefault((w) => { return w.WeaponSlot == weaponSlot && w.SlotId == slotId; });
        }

        public static int GetWeaponSlotCount(WeaponSlot weaponSlot)
        {
            return Weapons.Count((w) => { return w.WeaponSlot == weaponSlot; });
        }

        public static Color GetColourFromHue(float hue)
        {
            // Passes 1 - hue with the other three arguments at 1, so hue 0.25 is converted as
            // 0.75.
            return ColourUtils.ColorFromHSV(1.0f - hue, 1.0f, 1.0f, 1.0f);
        }

        public PlayerProfile()
        {
        }

        public static PlayerProfile CreateDefault(string gamertag)
        {
            // The object initializer goes through the Colour setter, so ColourAsInt is filled
            // along with the cache.
            return new PlayerProfile()
            {
                GamerTag = gamertag,
                XP = 0,
                Level = 1,
                Colour = GetColourFromHue(Rand.NextFloat()),
                Hat = 0,
                LastUpdatedUTC = DateTime.UtcNow
            };
        }

        public static PlayerProfile CreateGuest()
        {
            // A guest gets a random display name, a fresh random colour and the IsGuest mark.
            // ToBytes does not write IsGuest.
            string randomName = Utils.RandomNames.GetRandomName();
            var profile = CreateDefault(randomName);
            profile.IsGuest = true;
            profile.Colour = GetColourFromHue(Rand.NextFloat());
            profile.Hat = 0;

            return profile;
        }

        public void MergeInPlayerProfile(PlayerProfile otherProfile)
        {
            // XP and Level are each taken as a separate maximum, so level 3 with 10 XP and level 2
            // with 60 XP merge to level 3 with 60 XP.
            bool sourceProfileIsMoreRecent = otherProfile.LastUpdatedUTC > LastUpdatedUTC;
            {
                XP = Math.Max(XP, otherProfile.XP);
                Level = Math.Max(Level, otherProfile.Level);

                // only take the other profile's customisation if it is the more recent
                if (sourceProfileIsMoreRecent)
                {
                    // note that these are tied to the level
                    Colour = otherProfile.Colour;
                    Hat = otherProfile.Hat;

                    // assume other profile is valid
                    Loadout = otherProfile.Loadout;
                }
            }

            // Stats, achievements and tournament state are merged whichever profile is newer.
            Stats.MergeInPlayerStats(otherProfile.Stats);
            Achievements.MergeInAchievements(otherProfile.Achievements);
            Tournament.MergeInTournament(otherProfile.Tournament);

            // Used by the next merge to decide which profile is the more recent
            LastUpdatedUTC = DateTime.UtcNow;
        }

        public void RaiseRoundWon(Player player)
        {
            // Does nothing when no handler is attached.
            if (OnWinRound != null)
                OnWinRound(player);
        }

        public bool CheckForLevelUp(Player player)
        {
            int oldLevel = Level;
            int oldXP = XP;
            // XP must exceed the threshold, not just reach it. Level 1 with 130 XP passes 50 to
            // reach level 2 with 80, then passes 70 to reach level 3 with 10, and stops because 10
            // is not above 90.
            while (Level < HighestLevel && XP > s_levelXP[Level])
            {
                XP -= s_levelXP[Level];
                Level++;
            }
            // The event fires once per call however many levels were gained, with the values from
            // before and after the loop.
            if (Level > oldLevel)
            {
                if (OnLevelUp != null)
                    OnLevelUp(player, oldLevel, oldXP, Level, XP);
                return true;
            }
            return false;
        }

        public override string ToString()
        {
            // Reads HatAnim, so Hats must be loaded and Hat must be in range.
            return string.Format("Gamertag:       {0}\r\nXP:             {1}\r\nLevel:          {2}\r\nColour:         {3:X}\r\nHat:            {4}\r\nLastUpdateUTC:  {5}",
                                    GamerTag, XP, Level, Colour, HatAnim, LastUpdatedUTC);
        }

        public int TournamentLevelsCount
        {
            get
            {
                return TournamentHubManager.LEVEL_COUNT;
            }
        }
 
        public int TournamentLevelsComplete
        {
            get
            {
                int count = 0;
                // Counts tournament indices 0 to 18.
                for (int i = 0; i < TournamentLevelsCount; i++)
                {
                    if (Tournament.GetIsComplete(i))
                        count++;
                }
                return count;
            }
        }

        public static ParseProfileResult TryReadFromBytes(byte[] bytes, out PlayerProfile profile)
        {
            using (var profileMemory = new MemoryStream(bytes))
            using (var profileRead = new BinaryReader(profileMemory, Encoding.UTF8))
            {
                try
                {
                    // The version decides which fields follow, and the reads must mirror the order
                    // ToBytes writes.
                    ushort serializeVersion = profileRead.ReadUInt16();

                    if (serializeVersion > SERIALIZE_VERSION)
                    {
                        profile = null;
                        return ParseProfileResult.FailedProfileForNewerVersion;
                    }
                    else
                    {
                        profile = new PlayerProfile();

                        // From version 10 a presence flag precedes a 64-bit id, and a stored 0
                        // stays null. Version 9 has a 32-bit id with no flag, and earlier versions
                        // have no id.
                        if (serializeVersion >= 10)
                        {
                            bool steamPresent = profileRead.ReadBoolean();
                            if (steamPresent)
                            {
                                ulong steamId = profileRead.ReadUInt64();
                                if (steamId != 0)
                                    profile.SteamId = steamId;
                            }
                        }
                        else if (serializeVersion >= 9)
                        {
                            profile.SteamId = profileRead.ReadUInt32();
                        }

                        profile.GamerTag = profileRead.ReadString();
                        profile.XP = profileRead.ReadInt32();

                        // track monthly
                        if (serializeVersion >= 11) {
                            // Monthly XP exists only from version 11, so older profiles keep 0 for
                            // both fields.
                            profile.XPMonthly = profileRead.ReadInt32();
                            profile.XPMonthlyLastId = profileRead.ReadInt32();
                        }

                        profile.Level = profileRead.ReadUInt16();
                        profile.ColourAsInt = profileRead.ReadInt32();
                        profile.Hat = profileRead.ReadUInt16();
                        // Each sub-object reads its own part and receives the version to handle
                        // its older layouts.
                        profile.Loadout = Loadout.FromBinary(profileRead, serializeVersion);
                        profile.Stats = PlayerStats.FromBinary(profileRead, serializeVersion);
                        profile.Achievements = AchievementStatus.FromBinary(profileRead, serializeVersion);

                        // Tournament state exists from version 4 and the tutorial flag from
                        // version 5. Older data keeps the constructor defaults.
                        if (serializeVersion >= 4)
                        {
                            profile.Tournament = TournamentStatus.FromBinary(profileRead, serializeVersion);
                        }
                        if (serializeVersion >= 5)
                        {
                            profile.IsTutorialComplete = profileRead.ReadBoolean();
                        }
                        // Profiles older than version 8 are read in full, then wiped by Reset
                        // before the timestamp is read.
                        if (serializeVersion < 8)
                        {
                            profile.Reset();
                        }
                        profile.LastUpdatedUTC = DateTime.FromBinary(profileRead.ReadInt64());
                    }
                }
                catch (Exception)
                {
                    // Any exception while parsing, such as reading past the end, reports the data
                    // as corrupted with a null profile.
                    profile = null;
                    return ParseProfileResult.FailedCorrupted;
                }
            }
            return ParseProfileResult.Success;
        }

        public byte[] ToBytes()
        {
            using (var profileMemory = new MemoryStream())
            using (var profileWrite = new BinaryWriter(profileMemory, Encoding.UTF8))
            {
                {
                    // Always writes the current layout, including the steam flag and the monthly
                    // fields.
                    profileWrite.Write(SERIALIZE_VERSION);
                    if (SteamId.HasValue)
                    {
                        profileWrite.Write(true);
                        profileWrite.Write(SteamId.Value);
                    }
                    else
                    {
                        profileWrite.Write(false);
                    }
                    profileWrite.Write(GamerTag);
                    profileWrite.Write(XP);

                    // write monthly
                    profileWrite.Write(XPMonthly);
                    profileWrite.Write(XPMonthlyLastId);

                    profileWrite.Write(Level);
                    profileWrite.Write(ColourAsInt);
                    profileWrite.Write(Hat);
                    Loadout.ToBinary(profileWrite);
                    Stats.ToBinary(profileWrite);
                    Achievements.ToBinary(profileWrite);
                    Tournament.ToBinary(profileWrite);
                    profileWrite.Write(IsTutorialComplete);
                    // DateTime.ToBinary keeps the DateTimeKind, which DateTime.FromBinary restores
                    // when reading.
                    profileWrite.Write(LastUpdatedUTC.ToBinary());
                }

                return profileMemory.ToArray();
            }
        }

        /// <summary>Wipes all progress and stats, but keeps the colour</summary>
        public void Reset()
        {
            // The gamer tag, SteamId and LastUpdatedUTC are also kept. Stats, tournament and
            // achievements are reset in place rather than replaced.
            Loadout = new Loadout();
            Level = 1;
            XP = 0;
            XPMonthly = 0;
            XPMonthlyLastId = 0;
            Hat = 0;
            IsTutorialComplete = false;
            Stats.Reset();
            Tournament.Reset();
            Achievements.Reset();
        }
    }
}
