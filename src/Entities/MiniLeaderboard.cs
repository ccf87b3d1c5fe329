/*
 * Shows a small in-game leaderboard as a grid of player rows. Every two seconds RefreshGrid
 * rebuilds the row list from the current level's non-spectator players. It sorts the list with the
 * in-game leaderboard's comparison, binds it as the grid's data source and tints each grid row in
 * its player's colour. Between refreshes, Update flashes the rows of players who are close to a
 * kill-based or score-based win. All of this is skipped in the editor.
 */
using System;
using System.Collections.Generic;
using Gnomic;
using Gnomic.UI;
using Gnomic.Util;
using Microsoft.Xna.Framework;
using SquareHeroes.Menu;

namespace SquareHeroes.Entities
{
    public class MiniLeaderboard : Grid
    {
        /// <summary>
        /// Cleared and refilled on each refresh; the flashing in Update reads it by the same index
        /// as the grid rows.
        /// </summary>
        private List<PlayerRow> playerRows = new List<PlayerRow>(6);

        private SimpleTimer refreshTimer = new SimpleTimer(2f);
        private readonly Comparison<PlayerRow> sortPlayersFunction = InGameLeaderboard.SortPlayers;
        private LevelScreen level;

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);
            level = parentScreen as LevelScreen;

            if (!SquareHeroesGame.Instance.IsInEditor)
            {
                // The first column shows Score in any gnome or stay-alive mode and Kills
                // otherwise.
                Settings.Columns[0].DataMember =
                    GameStatus.Instance.IsAnyGnomeMode || GameStatus.Instance.IsAnyStayAliveMode ? "Score" : "Kills";
            }
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            if (!SquareHeroesGame.Instance.IsInEditor)
            {
                // A true result starts a refresh; resetting the timer makes the next one wait
                // another full period.
                if (refreshTimer.Update(dt))
                {
                    RefreshGrid();
                    refreshTimer.Reset();
                }

                // Flash the rows of players close to winning
                if (GameStatus.Instance.Scenario.WinConditionOption.Condition != WinCondition.Minutes)
                {
                    if (SquareHeroesGame.Instance.CurrentLevel.LevelController.LevelState == LevelState.InGame)
                    {
                        if (GameStatus.Instance.Scenario.Mode == GameMode.Deathmatch ||
                            GameStatus.Instance.Scenario.Mode == GameMode.GnomeHunt)
                        {
                            for (int i = 0; i < playerRows.Count; i++)
                            {
                                PlayerRow playerRow = playerRows[i];
                                // Points still needed to win. Deathmatch counts kills; other
                                // modes count score.
                                int scoreToWin = GameStatus.Instance.Scenario.WinConditionOption.Value -
                                                 (GameStatus.Instance.Scenario.Mode == GameMode.Deathmatch
                                                      ? playerRow.Kills
                                                      : playerRow.Score);
                                Color tint = FlashScoreText(playerRow.GetPlayerColour(), scoreToWin);
                                // Guards against the grid holding fewer rows than playerRows.
                                if (rows.Count > i)
                                {
                                    foreach (var uiEntity in rows[i])
                                    {
                                        uiEntity.Tint = tint;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private Color FlashScoreText(Color tint, int scoreDiff)
        {
            // Players more than two points short keep their own colour.
            if (scoreDiff > 2)
            {
                return tint;
            }
            // The speed rises as the gap closes: 2 points short gives 8, 1 gives 16 and 0 gives
            // 24.
            float speed = 8f * (3 - scoreDiff);
            // The sine term is mapped into 0–1, so the tint swings between the player's colour and
            // white.
            return Color.Lerp(tint, Color.White, 0.5f * (1f + (float)Math.Sin(parentScreen.TotalTime * speed)));
        }

        internal void RefreshGrid()
        {
            if (SquareHeroesGame.Instance.CurrentLevel == null)
            {
                // Without a level, the previous rows and data source stay as they are.
                return;
            }

            playerRows.Clear();
            foreach (Player p in SquareHeroesGame.Instance.CurrentLevel.AllPlayers)
            {
                if (!p.PlayerInstanceSettings.JoinedAsSpectator)
                {
                    // Survival counts alien kills; every other mode counts kills of players.
                    playerRows.Add(new PlayerRow()
                                       {
                                           Player = p,
                                           Name = p.PlayerInstanceSettings.PlayerName,                                           
                                           Score = p.Score,
                                           Kills = GameStatus.Instance.Scenario.Mode == GameMode.Survival
                                                       ? p.AlienKills
                                                       : p.PlayerKills,
                                           Deaths = p.PlayerDeaths
                                       });
                }
            }
            // Sorting comes before binding and tinting, so tint i uses the i-th sorted player.
            playerRows.Sort(sortPlayersFunction);
            DataSource = playerRows;
            int i = 0;
            foreach (var uiEntities in rows)
            {
                // Rows beyond the player count keep their earlier tint.
                if (i >= playerRows.Count)
                {
                    break;
                }
                Color tint = playerRows[i].GetPlayerColour();
                foreach (UIEntity entity in uiEntities)
                {
                    entity.Tint = tint;
                }
                i++;
            }
        }
    }
}
