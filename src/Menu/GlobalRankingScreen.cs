/*
 * Shows one page of the online leaderboard, 20 rows per page, with buttons for the first, previous
 * and next page. On activation the first request is made without a starting rank. The rank of its
 * first row then fixes which page the screen is on, and later requests ask for a page by its
 * starting rank. A one-second timer throttles requests. Every frame the paging buttons are enabled
 * only while the timer is ready and a page is known. Results arrive through a callback that
 * colours the visible rows and fills the grid.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;

using Gnomic;
using Gnomic.UI;
using Gnomic.Util;

using SquareHeroes.Resources;
using SquareHeroes.Profile;

namespace SquareHeroes.Menu
{
    public struct RankEntry
    {
        public int Rank { get; set; }
        public int Points { get; set; }
        public string Name { get; set;  }
    }

    public class GlobalRankingScreen : MenuScreen
    {
        const int CountPerPage = 20;
        const float FetchDelay = 1f;
        /// <summary>
        /// Null until a result with at least one row arrives. Every paging button ignores presses
        /// while it is null.
        /// </summary>
        int? currentPage = null;
        SimpleTimer fetchDelayTimer = new SimpleTimer(FetchDelay);

        Grid grdPlayers;

        MenuItem mnuPageFirst;
        MenuItem mnuPageUp;
        MenuItem mnuPageDown;

        public GlobalRankingScreen()
        {
            this.PassDraw = true;
            this.PassUpdate = true;
            this.PassInput = false;
            this.CanNavigateBack = true;
        }

        public override void Initialize(GnomicGame game)
        {
            base.Initialize(game);

            grdPlayers = GetEntity<Grid>("grdPlayers");

            MenuItem mnuBack = GetEntity<MenuItem>("mnuBack");
            mnuBack.OnItemExecuted = (itm) =>
            {
                NavigateBack();
            };

            mnuPageFirst = GetEntity<MenuItem>("mnuPageFirst");
            mnuPageFirst.OnItemExecuted = (itm) =>
                {
                    if (currentPage == null)
                        return;

                    currentPage = 0;
                    FetchData(currentPage);
                };

            mnuPageUp = GetEntity<MenuItem>("mnuPageUp");
            mnuPageUp.OnItemExecuted = (itm) =>
            {
                if (currentPage == null || currentPage == 0)
                    return;

                currentPage--;
                FetchData(currentPage);
            };


            mnuPageDown = GetEntity<MenuItem>("mnuPageDown");
            mnuPageDown.OnItemExecuted = (itm) =>
            {
                // A page shorter than 20 rows is treated as the last one, so no further page is
                // requested.
                if (currentPage == null || grdPlayers.DataRowCount < CountPerPage)
                    return;

                currentPage++;
                FetchData(currentPage);
            };
        }

        private void EnableButtons()
        {
            bool can = fetchDelayTimer.Ready && currentPage != null;

            mnuPageFirst.MenuItemEnabled = can && currentPage > 0;
            mnuPageUp.MenuItemEnabled = can && currentPage > 0;
            mnuPageDown.MenuItemEnabled = can && grdPlayers.DataRowCount >= CountPerPage;
        }

        private void OnLeaderboardDataGot(LeaderboardValues values)
        {
            if (currentPage == null)
            {
                // Ranks start at 1. For example, rank 41 gives (41 - 1) / 20 = page 2, which
                // covers ranks 41 to 60. An empty result leaves the page null.
                if (values.Rows.Count > 0)
                    currentPage = (values.Rows[0].Pos - 1) / CountPerPage;
            }

            string localPlayerName = GameStatus.Instance.FirstLocalHuman != null ? GameStatus.Instance.FirstLocalHuman.PlayerName : null;

            List<RankEntry> data = new List<RankEntry>();

            int idx = 0;
            foreach (LeaderboardValueRow row in values.Rows)
            {
                data.Add(new RankEntry{ Name = row.Gamertag, Points = row.Score, Rank = row.Pos });

                // Only rows the grid can display get a colour. A row whose gamertag equals the
                // first local human's name is highlighted in WhiteSmoke, and all others are green.
                if (idx < grdPlayers.VisibleRowCount)
                {
                    grdPlayers.SetRowColour(idx, row.Gamertag == localPlayerName ? Color.WhiteSmoke : Color.Green);
                }

                idx++;
            }

            grdPlayers.DataSource = data;
        }

        private void FetchData(int? page)
        {
            if (!NetworkSession.IsConnectedToServer)
                return;

            // Requests made within a second of the last one are dropped, and Reset starts the wait
            // again.
            if (!fetchDelayTimer.Ready)
                return;

            fetchDelayTimer.Reset();
            
            if(page != null)
                NetworkSession.GetLeaderboardData((int)page*CountPerPage + 1, CountPerPage, OnLeaderboardDataGot);
            else
                NetworkSession.GetLeaderboardData(CountPerPage, OnLeaderboardDataGot);
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            currentPage = null;
            
            // Forcing the timer ready means a wait left over from an earlier visit cannot block
            // the opening fetch.
            fetchDelayTimer.Ready = true;
            FetchData(null);
            EnableButtons();
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            fetchDelayTimer.Update(dt);
            EnableButtons();
        }
    }
}
