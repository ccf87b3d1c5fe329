using System.Collections.Generic;
using System;

namespace SquareHeroes.Menu
{
    using Gnomic;
    using Gnomic.Util;
    using Gnomic.UI;
    using Gnomic.IO;
    using Gnomic.Inputs;

    using SquareHeroes.Resources;

    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.GamerServices;
    using Microsoft.Xna.Framework.Net;

    using Color=Microsoft.Xna.Framework.Color;
    
    public class FindNetworkGamesMenu : MenuScreen
    {
        private const float REFRESH_LIST_PERIOD = 1.6f;
        private const float FIND_DISABLE_PERIOD = 2.4f;
        private readonly List<NetworkGame> allFoundGames = new List<NetworkGame>();
        
        private SquareHeroesGame game;

        private Text tbMessage;
        private Text findOptionsOption;

        private MenuItem btnJoin;
        private MenuItem btnFind;
        private MenuItem btnMainMenu;
        private MenuItem mnuGrid;

        private Grid grdGames;
        
        private float refreshPropertiesCountdown = REFRESH_LIST_PERIOD;
        private SimpleTimer findButtonDisabledTimer = new SimpleTimer(FIND_DISABLE_PERIOD);

        private NetworkSessionEndReason? sessionEndReason = null;

        public bool IsFindingGames
        {
          get {
            return this.isFindingLANGames || this.isFindingInternetGames;
          }
        }
        
        private bool isFindingLANGames = false;
        private bool isFindingInternetGames = false;
        
        private int pingColumnIndex;
        private bool isJoining;
        private FindGamesOption findGamesOption = FindGamesOption.LAN;
        private MenuOptionItem findGamesOptionMenuOptionItem;
        private bool hasBeenActivatedOnce = false;
        private bool networkError;

        private SimpleTimer messageTimer = new SimpleTimer(5.0f);

        private PasswordInputScreen passwordDialog;
        
        public FindNetworkGamesMenu()
        {
            this.PassUpdate = true;
        }

        private void OnFindGamesClicked(MenuItem mi)
        {
            this.RefreshGames();
        }

        private void SetMessage(string msg)
        {
            this.tbMessage.TextValue = msg;
            this.messageTimer.Reset();
        }

        private void ClearMessage()
        {
            this.messageTimer.Reset();
            this.tbMessage.ClearBuilder();
        }

        private void ClearGames()
        {
            this.grdGames.DataSource = null;
            this.allFoundGames.Clear();
        }
        
        private void RefreshGames()
        {
            if (this.IsFindingGames || this.isJoining)
                return;

            ClearGames();
            SetMessage(Strings.FindGamesMenu_Message_Searching);

            try {
                switch (findGamesOption) {
                case FindGamesOption.LAN:
                    this.isFindingLANGames = true;
                    Network.FindGamesAsync(findGamesOption, this.FindLANGamesCallback);
                    break;
                case FindGamesOption.Internet:
                    if (SignedInGamer.IsAnyGamerSignedInToLive) {
                        this.isFindingInternetGames = true;
                        Network.FindGamesAsync(findGamesOption, this.FindInternetGamesCallback);
                    }
                    break;
                }
            } 
            catch (NetworkException e) {
                this.isFindingLANGames = false;
                this.isFindingInternetGames = false;

                this.networkError = true;

                var errorString = e.Message;
                SquareHeroesGame.Instance.ShowMessage(Strings.MessageBox_NetworkError_Title, errorString, null);

            } 
            catch (InvalidOperationException e) {
                this.isFindingLANGames = false;
                this.isFindingInternetGames = false;
                
                SquareHeroesGame.Log(LogCategory.Error, "InvalidOperationException in RefreshGames()", e.Message);
#if XBOX
                SquareHeroesGame.Instance.ShowMessage(Strings.MessageBox_NetworkError_Title, e.Message, null);
#endif
            }

            UpdateButtonsIsEnabled();
        }

        private void ResetFindText()
        {
            this.btnFind.ItemText.TextValue = Strings.FindGameMenu_Item_Refresh;            
        }

        private void UpdateButtonsIsEnabled()
        {
            if (this.IsFindingGames || this.isJoining) {
                this.btnFind.MenuItemEnabled = false;
                this.findButtonDisabledTimer.Reset();
            }
            
            this.mnuGrid.MenuItemEnabled = !this.IsFindingGames && this.grdGames.DataSource != null && grdGames.DataSource.Count > 0;
            this.btnJoin.MenuItemEnabled = this.mnuGrid.MenuItemEnabled && !this.isJoining;
        }

        private void OnGamesListUpdated()
        {
            if (this.allFoundGames.Count > 0) {
                ClearMessage();
                
                grdGames.DataSource = allFoundGames;
                UpdateRowColours();
                grdGames.SelectedRowId = 0;
            }
            else {
                SetMessage(Strings.FindGamesMenu_Message_NoGames);
                grdGames.DataSource = null;
            }
            
            UpdateButtonsIsEnabled();
        }

        private void FindLANGamesCallback(AvailableNetworkSessionCollection foundGames)
        {
            this.allFoundGames.Clear();
            if (foundGames != null && foundGames.Count > 0) {
                this.allFoundGames.AddRange(NetworkGame.FromAvailableNetworkSessionsCollection(foundGames, GameSessionType.LAN));
            }

            isFindingLANGames = false;
            OnGamesListUpdated();
        }
        
        private void FindInternetGamesCallback(AvailableNetworkSessionCollection foundGames)
        {
            this.allFoundGames.Clear();
            if (foundGames != null && foundGames.Count > 0) {
                this.allFoundGames.AddRange(NetworkGame.FromAvailableNetworkSessionsCollection(foundGames, GameSessionType.Internet));
                
                if (foundGames.IsMore) {
                    this.btnFind.ItemText.TextValue = Strings.FindGamesMenu_Item_RefreshMore;
                } 
                else {
                    this.ResetFindText();
                }
            }
            
            isFindingInternetGames = false;
            OnGamesListUpdated();
        }
                
        private void OnJoinGameClicked(MenuItem mi)
        {
            JoinSelectedGame(null);
        }
        
        internal void JoinSelectedGame(string password)
        {
            if (grdGames.SelectedRowId == -1)
                return;

            AvailableNetworkSession networkSession = allFoundGames[grdGames.SelectedRowId].Session;         
            if (networkSession != null) {

                if (networkSession.HasPassword && password == null) {
                    this.passwordDialog.Activate();
                    return;
                }

                isJoining = true;

                if (networkSession.HasPassword) {
                    Network.JoinGameAsync(networkSession, this.OnJoinedGame, password);
                }
                else {
                    Network.JoinGameAsync(networkSession, this.OnJoinedGame);                
                }
                
                SetMessage (Strings.FindGamesMenu_JoinMessage_InProgress);
            }

            UpdateButtonsIsEnabled();
        }

        private void OnJoinedGame (NetworkSessionJoinResult result, string failReason)
        {
            this.isJoining = false;

            string messageToSend = null;
            switch (result) {
                case NetworkSessionJoinResult.SessionFull :
                    messageToSend = Strings.FindGamesMenu_JoinError_SessionFull;
                    break;
                case NetworkSessionJoinResult.SessionNotFound :
                    messageToSend = Strings.FindGamesMenu_JoinError_SessionNotFound;
                    break;
                case NetworkSessionJoinResult.SessionNotJoinable :
                    messageToSend = Strings.FindGamesMenu_JoinError_SessionNotJoinable;
                    break;
                case NetworkSessionJoinResult.Success:
                    messageToSend = Strings.FindGamesMenu_JoinMessage_Success;
                    break;
                default: //OtherError:
                    messageToSend = failReason;
                    break;
            }
            
            this.SetMessage(messageToSend);
            if (result == NetworkSessionJoinResult.Success) {
                this.ClearGames();
                SquareHeroesGame.Instance.ClearConsole();
                Network.Session.SessionEnded += this.OnSessionEnded;
            }

            UpdateButtonsIsEnabled();
        }

        private void OnSessionEnded(object sender, NetworkSessionEndedEventArgs e)
        {
            this.sessionEndReason = e.EndReason;
        }

        private void OnMainMenuClicked(MenuItem mi)
        {
            this.ClearGames();
            this.Deactivate();
        }

        private FindGamesOption GetNextFindGamesOption(bool forwards)
        {
            int increment = forwards ? 1 : -1;
            int currentFindGameOption = (int) findGamesOption;
            FindGamesOption nextOption;

            do {
                currentFindGameOption += increment;
                currentFindGameOption = (currentFindGameOption + 2) % 2;
                nextOption = (FindGamesOption) currentFindGameOption;
            } while (!SignedInGamer.IsAnyGamerSignedInToLive && nextOption != FindGamesOption.LAN);
            return nextOption;
        }

        private void UpdateGUIFindOptions ()
        {
            switch (findGamesOption)
            {
                case FindGamesOption.Internet:
                    findOptionsOption.TextValue = Strings.FindGamesMenu_Option_Internet;
                    break;
                case FindGamesOption.LAN:
                    findOptionsOption.TextValue = Strings.FindGamesMenu_Option_LAN;
                    break;
            }

            this.ResetFindText();
        }

        private static int CompareNetworkGamesOnPing (NetworkGame game1, NetworkGame game2)
        {
            if (game1.Latency == game2.Latency)
                return game1.Host.CompareTo (game2.Host);
            return game1.Latency.CompareTo (game2.Latency);
        }

        public override void Initialize(GnomicGame game)
        {
            base.Initialize(game);

            this.game = (SquareHeroesGame)game;

            this.tbMessage = GetActiveEntity<Text>("tbkFoundGames");
            
            this.btnFind = GetEntity<MenuItem>("mnuRefresh");
            this.btnJoin = GetEntity<MenuItem>("mnuJoin");
            this.btnMainMenu = GetEntity<MenuItem>("mnuBack");
            
            this.findOptionsOption = GetEntity<Text> ("btnFindOptionsOption");
            
            this.btnFind.OnItemExecuted = OnFindGamesClicked;
            this.btnJoin.OnItemExecuted = OnJoinGameClicked;
            this.btnMainMenu.OnItemExecuted = OnMainMenuClicked;
            
            this.passwordDialog = parentGame.GetScreen<PasswordInputScreen>();
                        
            this.grdGames = GetEntity<Grid>("grdGames");
            this.mnuGrid = GetEntity<MenuItem>("mnuGrid");
            
            this.pingColumnIndex = grdGames.Settings.Columns.FindIndex (c => c.DataMember == "LatencyDisplayValue");
            
            this.findGamesOptionMenuOptionItem = GetEntity<MenuOptionItem> ("mnuFindOptions");
            this.findGamesOptionMenuOptionItem.OnOptionChanged = delegate (MenuOptionItem mi, bool inc) {
                this.findGamesOption = GetNextFindGamesOption(inc);
                UpdateGUIFindOptions();
                return true;
            };

            this.DefaultItem = this.btnJoin;
        }
        
        protected override void OnActivate()
        {
            base.OnActivate();

            this.sessionEndReason = null;
            this.networkError = false;
            this.isJoining = false;
            
            if (!hasBeenActivatedOnce) {
                this.findGamesOption = SignedInGamer.IsAnyGamerSignedInToLive ? FindGamesOption.Internet : FindGamesOption.LAN;
                this.UpdateGUIFindOptions();
                hasBeenActivatedOnce = true;
            }
            else {
                if (this.findGamesOption != FindGamesOption.LAN && !SignedInGamer.IsAnyGamerSignedInToLive) {
                    this.findGamesOption = GetNextFindGamesOption(true); 
                    UpdateGUIFindOptions();                
                }
            }
            
            this.ResetFindText();
        }

        protected override void OnFocus()
        {
            base.OnFocus();
            
            if (sessionEndReason != null && sessionEndReason.Value != NetworkSessionEndReason.ClientSignedOut) {
                this.grdGames.DataSource = null;
                string messageToSend;
                switch (this.sessionEndReason.Value) {
                    case NetworkSessionEndReason.RemovedByHost:
                        messageToSend = Strings.FindGameMenu_Message_Kicked;
                        break;
                    case NetworkSessionEndReason.HostEndedSession:
                        messageToSend = Strings.FindGameMenu_Message_HostEnded;
                        break;
                    default:
                        messageToSend = Strings.FindGameMenu_Message_Disconnected;
                        break;                    
                }
                SetMessage(messageToSend);
            }
            
            else if (!this.networkError) {
                this.RefreshGames();
            }

            this.UpdateButtonsIsEnabled();

            if (Gamer.SignedInGamers.Count == 0 && this.IsActivated) {
                Deactivate();
            }
        }

        public override void Update(float dt)
        {
            base.Update(dt);
            
            // clears the game message
            if (tbMessage.TextLength > 0 && this.messageTimer.Update(dt)) {
                this.tbMessage.ClearBuilder();
                this.messageTimer.Reset();
            }
            
            // re-enables the find button after a search has been completed for a bit
            if (!btnFind.MenuItemEnabled &&  this.findButtonDisabledTimer.Update(dt)) {
                this.btnFind.MenuItemEnabled = !this.IsFindingGames && !this.isJoining;
            }
            
            // function updates every so often

            this.refreshPropertiesCountdown -= dt;
            if (this.refreshPropertiesCountdown < 0) {
                this.refreshPropertiesCountdown = REFRESH_LIST_PERIOD;
                
                if (grdGames.DataSource != null && grdGames.DataSource.Count > 0) {
                    
                    // contains a list of games that will be updated
                    foreach (NetworkGame ng in grdGames.DataSource) {
                        ng.RefreshDynamicProperties();
                    }

                    {
                        // gets the selected one to be reselected since it will shift position in the list
                        object selectedGame = grdGames.SelectedItem;

                        int curRow = grdGames.FocusedRowId;
                        allFoundGames.Sort(CompareNetworkGamesOnPing);
                        grdGames.DataSource = allFoundGames;
                        UpdateRowColours();
                        if (selectedGame != null)
                            grdGames.SelectedItem = selectedGame;
                        grdGames.FocusedRowId = curRow;
                    }                    
                }
            }
            
            if (SquareHeroesGame.Instance.GetTopFocusNonConsoleScreen() == this && Input.ButtonJustDownMapped(MappedButtons.B)) {
                this.OnMainMenuClicked(null);
            }            
            
        }

        private void UpdateRowColours()
        {
            var numPlayers = GameStatus.Instance.Players.Count;
            for (int i = 0; i < this.allFoundGames.Count; i++) {
                if (i < this.grdGames.VisibleRowCount) {
                    var game = this.allFoundGames[i];
                    grdGames.SetRowColour(i, (game.MaxPlayers - game.NumPlayers) >= numPlayers ? Color.White : Color.LightGray);
                }
            }
        }
    }
}
