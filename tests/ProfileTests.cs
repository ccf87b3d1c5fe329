/*
 * Tests PlayerProfile's byte form and its use: the round trip with tournament levels, refusal of
 * truncated or newer-version bytes, the merge at sign-in, XP paid during a level, and a hero
 * stored by one run of the program being read by the next. The last test loads fresh copies of the
 * stub and type assemblies into a separate load context, so the read cannot come from the first
 * copy's static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Xna.Framework.GamerServices;
using SquareHeroes.Profile;
using Xunit;

namespace SquareHeroes.Tests
{
    public class ProfileTests
    {
        [Fact]
        public void ProfileWithTournamentLevelsSurvivesBytes()
        {
            PlayerProfile sent = PlayerProfile.CreateDefault("Tourney");
            sent.Tournament.SetIsComplete(0);
            sent.Tournament.SetIsComplete(7);
            sent.Tournament.SetIsComplete(18);
            sent.XP = 55;
            sent.Level = 4;
            sent.SteamId = 1234567890123UL;
            sent.IsTutorialComplete = true;

            Assert.Equal(ParseProfileResult.Success, PlayerProfile.TryReadFromBytes(sent.ToBytes(), out PlayerProfile read));
            // The three levels set (0, 7 and 18) give a count of 3.
            Assert.Equal(3, read.TournamentLevelsComplete);
            Assert.True(read.Tournament.GetIsComplete(7));
            Assert.False(read.Tournament.GetIsComplete(1));
            Assert.Equal(("Tourney", 55, (ushort)4, sent.ColourAsInt, (ulong?)1234567890123UL, true, sent.LastUpdatedUTC),
                (read.GamerTag, read.XP, read.Level, read.ColourAsInt, read.SteamId, read.IsTutorialComplete, read.LastUpdatedUTC));
        }

        [Fact]
        public void UnreadableProfileBytesAreRefused()
        {
            byte[] bytes = PlayerProfile.CreateDefault("Broken").ToBytes();
            // Cutting three bytes must give FailedCorrupted and a null profile, not a partial one.
            Assert.Equal(ParseProfileResult.FailedCorrupted, PlayerProfile.TryReadFromBytes(bytes.Take(bytes.Length - 3).ToArray(), out PlayerProfile p));
            Assert.Null(p);

            // Raising the ushort in the first two bytes by one makes TryReadFromBytes report a
            // profile for a newer version.
            BitConverter.TryWriteBytes(bytes.AsSpan(0, 2), (ushort)(BitConverter.ToUInt16(bytes, 0) + 1));
            Assert.Equal(ParseProfileResult.FailedProfileForNewerVersion, PlayerProfile.TryReadFromBytes(bytes, out p));
        }

        [Fact]
        public void SignInMergeKeepsTournamentLevelsOfBoth()
        {
            PlayerProfile stored = PlayerProfile.CreateDefault("Merger");
            stored.Tournament.SetIsComplete(2);
            PlayerProfile fromServer = PlayerProfile.CreateDefault("Merger");
            fromServer.Tournament.SetIsComplete(5);

            // The merge is a union: levels 2 and 5 are both kept, so the count is 2.
            stored.MergeInPlayerProfile(fromServer);

            Assert.Equal(2, stored.TournamentLevelsComplete);
            Assert.True(stored.Tournament.GetIsComplete(2) && stored.Tournament.GetIsComplete(5));
        }

        [Fact]
        public void XPShownDuringALevelPaysEachWinAndAlienOnce()
        {
            LevelScenario before = GameStatus.Instance.Scenario;
            // The try/finally puts the scenario back even when an assertion fails.
            GameStatus.Instance.Scenario = new LevelScenario { Mode = GameMode.Survival };
            try
            {
                // The alien count of a saved profile need not be a multiple of three.
                var last = new PlayerStats { KillsAlien = 5 };
                PlayerStats now = last.Clone();
                now.GamesWonLocal++;
                now.KillsAlien += 3;
                Assert.Equal(15 + 1, now.GetXPDifferenceAndApplyTo(last));
                now.KillsAlien++;
                // The first call has already applied now to last, so one more alien adds no XP.
                Assert.Equal(0, now.GetXPDifferenceAndApplyTo(last));
            }
            finally
            {
                GameStatus.Instance.Scenario = before;
            }
        }

        /// <summary>Fresh copies of the game and the layer, as on the next start of the program.</summary>
        class NextStart : AssemblyLoadContext
        {
            public NextStart() : base(true) { }

            protected override Assembly Load(AssemblyName name)
            {
                // Only these two assemblies are loaded again from the output folder; returning
                // null leaves every other assembly to the default context.
                return name.Name == "Stubs" || name.Name == "SquareHeroesTypes" ?
                    LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
            }
        }

        [Fact]
        public void NewHeroPersistedByTheGameComesBackOnNextStart()
        {
            // As ProfileCreateScreen makes a hero: a stored account holding the profile bytes.
            StoredGamer stored = Guide.CreateStoredGamer("Keeper", "keeper@example.com");
            PlayerProfile profile = PlayerProfile.CreateDefault(stored.Gamertag);
            profile.Tournament.SetIsComplete(3);
            stored.Data = profile.ToBytes();
            Guide.PersistGamers();

            var nextStart = new NextStart();
            try
            {
                // Guide is looked up by its full name in the new context, which gives a separate
                // type with fresh static state, so ReadGamerData can only return what
                // PersistGamers stored.
                Type guide = nextStart.LoadFromAssemblyName(new AssemblyName("Stubs")).GetType(typeof(Guide).FullName);
                var data = (IEnumerable<byte[]>)guide.GetMethod("ReadGamerData").Invoke(null, null);
                // Bytes that fail to parse give null and are skipped; Single then requires exactly
                // one hero named "Keeper".
                PlayerProfile read = data.Select(d => { PlayerProfile.TryReadFromBytes(d, out PlayerProfile p); return p; })
                    .Single(p => p != null && p.GamerTag == "Keeper");
                Assert.True(read.Tournament.GetIsComplete(3));
            }
            finally
            {
                nextStart.Unload();
            }
        }
    }
}
