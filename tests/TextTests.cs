/*
 * These tests check the game's localized strings through the generated Strings resource manager.
 * They check that every offered language has every neutral key. They check that each formatted
 * text shows every argument its caller passes. They also check that enum values shown in menus
 * have resource texts, and that the enum stepping helpers wrap, stop or swap as the menus expect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using SquareHeroes.Entities;
using SquareHeroes.Profile;
using Xunit;

namespace SquareHeroes.Tests
{
    public class TextTests
    {
        /// <summary>
        /// Every lookup below goes through this one manager, so culture fallback follows the normal
        /// ResourceManager rules.
        /// </summary>
        static readonly ResourceManager Res = SquareHeroes.Resources.Strings.ResourceManager;

        /// <summary>
        /// Each key the game formats, with the number of arguments its call site passes (found by
        /// grepping src for Format/AppendFormat/AppendFormatNoGarbage over Strings, plus the
        /// tutorial's button texts).
        /// </summary>
        static readonly Dictionary<string, int> FormatCallers = new Dictionary<string, int>
        {
            ["ConsoleNotify_Combo_FirstKill"] = 1, ["ConsoleNotify_Combo_DoubleKill"] = 1, ["ConsoleNotify_Combo_MultiKill"] = 1,
            ["ConsoleNotify_Combo_MegaKill"] = 1, ["ConsoleNotify_Combo_Devastation"] = 1, ["ConsoleNotify_Combo_KillingStreak"] = 1,
            ["ConsoleNotify_Combo_StreakBreaker"] = 1, ["ConsoleNotify_Combo_Suicidal"] = 1, ["ConsoleNotify_Combo_Jackpot"] = 1,
            ["ConsoleNotify_PlayerKicked"] = 1, ["ConsoleNotify_PlayerLevelUp"] = 3, ["ConsoleNotify_PlayerProgress"] = 4,
            ["ConsoleNotify_PlayerProgressMax"] = 3, ["ConsoleNotify_PlayerProgressMaxDemo"] = 3,
            ["InGame_GnomesText"] = 1, ["InGame_GnomesText_Singular"] = 1, ["InGame_KillsText"] = 1, ["InGame_KillsText_Singular"] = 1,
            ["MessageBox_DeleteHero_Text"] = 1, ["MessageBox_GametagTaken_Text"] = 1,
            ["MessageBox_ProfileParseError_Corrupted"] = 1, ["MessageBox_ProfileParseError_NewerVersion"] = 1,
            ["ScenarioDescription_Minutes"] = 2, ["ScenarioDescription_Lives"] = 3, ["ScenarioDescription_Score"] = 2,
            ["StatsText_Projectile"] = 2, ["StatsText_Melee"] = 3, ["StatsText_NukeBag"] = 1, ["StatsText_AmmoBag"] = 2, ["StatsText_HealthBag"] = 2,
            ["UnlockText_Achievement"] = 1, ["UnlockText_Level"] = 1,
            ["Tutorial_text02MouseKB"] = 1, ["Tutorial_text02Controller"] = 1, ["Tutorial_text03MouseKB"] = 1,
            ["Tutorial_text03Controller"] = 1, ["Tutorial_text05MouseKB"] = 1, ["Tutorial_text05Controller"] = 1,
        };

        /// <summary>Each language the settings offer, in the culture its code names.</summary>
        static IEnumerable<CultureInfo> OfferedCultures
        {
            // A throwaway GameOptions is built for each Languages value only to read its
            // LanguageCode. An unknown code makes GetCultureInfo throw, which fails whichever test
            // enumerates this.
            get { return Enum.GetValues<GameOptions.Languages>().Select(l => CultureInfo.GetCultureInfo(new GameOptions { CurrentLanguage = l }.LanguageCode)); }
        }

        [Fact]
        public void EachLanguageHoldsEveryTextAndItsFormatsShowEveryArgumentItsCallerPasses()
        {
            var faults = new List<string>();
            // createIfNotExists is true and tryParents is false, so this lists only the keys of
            // the neutral set. That key list is the reference each language is measured against.
            string[] keys = Res.GetResourceSet(CultureInfo.InvariantCulture, true, false).Cast<DictionaryEntry>().Select(e => (string)e.Key).ToArray();
            // English is left out of the completeness check; it is still part of the format check
            // below.
            foreach (CultureInfo culture in OfferedCultures.Where(c => c.TwoLetterISOLanguageName != "en"))
            {
                ResourceSet own = Res.GetResourceSet(culture, true, true);
                // GetString on the set looks only inside that set, so a key missing there is
                // reported even when a parent culture would supply it at run time.
                faults.AddRange(keys.Where(k => own.GetString(k) == null).Select(k => culture + " lacks " + k));
            }
            foreach (CultureInfo culture in OfferedCultures)
            foreach (var (key, count) in FormatCallers)
            {
                string format = Res.GetString(key, culture);
                // Distinct markers let Contains tell which argument vanished. With count 3 and the
                // format "{0} of {1}", the markers "<arg0>", "<arg1>" and "<arg2>" are passed,
                // "<arg2>" never appears, and the key is reported.
                object[] args = Enumerable.Range(0, count).Select(i => (object)("<arg" + i + ">")).ToArray();
                try
                {
                    // A null format is replaced by an empty string so that Format does not throw.
                    // The check on the next line still reports it as missing.
                    string text = string.Format(format ?? "", args);
                    if (format == null || args.Any(a => !text.Contains((string)a)))
                        faults.Add(culture + " " + key + ": " + (format ?? "missing"));
                }
                catch (FormatException)
                {
                    // A FormatException means malformed braces or a placeholder index at or beyond
                    // the argument count.
                    faults.Add(culture + " " + key + ": " + format);
                }
            }
            // Faults are gathered rather than asserted one by one, so a single run lists every
            // broken text in every language.
            Assert.Empty(faults);
        }

        [Fact]
        public void EnumValuesTheGameShowsAreTranslatedFromTheResources()
        {
            Assert.Equal(Res.GetString("GameMode_TeamGnomeHunt"), GameMode.TeamGnomeHunt.GetTranslatedValue(Res));
            // This guards against the enum name itself being returned in place of its translation.
            Assert.NotEqual("TeamGnomeHunt", GameMode.TeamGnomeHunt.GetTranslatedValue(Res));
            // A value of 1 picks the singular text, and TeamLives shares the Lives texts. The
            // expected result is the number, a space, then the text.
            Assert.Equal("1 " + Res.GetString("WinCondition_Lives_Singular"), new WinConditionOption { Condition = WinCondition.TeamLives, Value = 1 }.GetTranslatedValue(Res));
            Assert.Equal("3 " + Res.GetString("WinCondition_Lives"), new WinConditionOption { Condition = WinCondition.Lives, Value = 3 }.GetTranslatedValue(Res));

            // Every value of each enum the menus show through GetTranslatedValue has its text.
            Type[] shown = { typeof(GameMode), typeof(GameSessionType), typeof(WinCondition), typeof(BotSkill),
                typeof(MapRotation), typeof(GameOptions.Languages), typeof(PlayerInputs) };
            // Keys are the type name, an underscore and the value name, for example
            // GameMode_TeamGnomeHunt. The nested Languages type contributes only "Languages".
            string[] missing = shown.SelectMany(t => Enum.GetNames(t).Select(n => t.Name + "_" + n)).Where(k => Res.GetString(k) == null).ToArray();
            Assert.Empty(missing);
        }

        [Fact]
        public void NextEnumValueWrapsOrStopsAndFactionNextSwaps()
        {
            // Judging by the assertions, the first argument picks the direction and the second
            // allows wrapping past either end.
            Assert.Equal(GameSessionType.Offline, GameSessionType.Internet.NextEnumValue(true, true));
            Assert.Equal(GameSessionType.Internet, GameSessionType.Offline.NextEnumValue(false, true));
            Assert.Equal(GameSessionType.LAN, GameSessionType.Offline.NextEnumValue(true, true));
            // Without the wrap argument, stepping past the last or first value leaves the value
            // unchanged.
            Assert.Equal(BotSkill.Elite, BotSkill.Elite.NextEnumValue(true));
            Assert.Equal(BotSkill.Idiotic, BotSkill.Idiotic.NextEnumValue(false));

            // Next swaps Red and Blue, while None maps to itself.
            Assert.Equal(Faction.Red, Faction.Blue.Next());
            Assert.Equal(Faction.Blue, Faction.Red.Next());
            Assert.Equal(Faction.None, Faction.None.Next());
        }
    }
}
