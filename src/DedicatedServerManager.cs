/*
 * Runs the game as a dedicated server host by signing in one stored gamer and creating a local
 * multiplayer session for the last-played scenario. The constructor registers Guide callbacks:
 * notices and message boxes go to console logging, and the sign-in handler does the session setup.
 * Start requests a one-gamer sign-in and moves the state to SigningIn. When the sign-in handler
 * receives the stored gamers, it picks the one whose gamertag matches the configured host tag,
 * ignoring case, and signs it in. On success it prepares the scenario, factions and bots, then
 * starts creating the session asynchronously. Any missing host or failed sign-in exits the game.
 */
namespace SquareHeroes
{
    using System;
    using System.Collections.Generic;
    
    using Microsoft.Xna.Framework.GamerServices;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Net;

	using Gnomic;

    /// <summary>
    /// Manages a dedicated XNA server executable and all of the associated HOST gamer login, SessionCreateGame process.
    /// </summary>
    internal class DedicatedServerManager
    {
        /// <summary>
        /// Progress of the server start-up; in this class only Start changes it, setting SigningIn.
        /// </summary>
        private enum DedicatedServerState { NotStarted, SigningIn, CreatingGame, InGame }

        private DedicatedServerState state = DedicatedServerState.NotStarted;

        private SquareHeroesGame game;

        /// <summary>
        /// Compared with each stored gamer's Gamertag using an ordinal, case-insensitive match.
        /// </summary>
        private string hostGamerTag;

        /// <summary>
        /// Initializes a new instance of the DedicatedServerManager class.
        /// </summary>
        public DedicatedServerManager(SquareHeroesGame game, string hostGamerTag)
        {
            // The callbacks are registered before the fields are set, so the sign-in handler
            // relies on game and hostGamerTag being assigned before Guide calls it.
            Guide.HookUpUICallbacks(HandleGuideNotification, HandleGuideMessage, HandelShowSignIn);

            this.game = game;
            this.hostGamerTag = hostGamerTag;
        }


        #region Log Handler 

        /// <summary>
        /// msg is a composite format string, so braces in logged text must be placeholders matching
        /// args.
        /// </summary>
        private void Log(string msg, params object[] args)
        {
            Console.WriteLine(msg, args);
        }

        #endregion

        #region Guide Handlers

        internal void HandleGuideNotification(NotificationPosition pos, string msg)
        {
            Log("GUIDE NOTICE: {0}", msg);
        }

        internal void HandleGuideMessage(MessageBoxIcon icon, string title, string msg)
        {
            Log("GUIDE {0} MESSAGE - {1}: {2}", icon.ToString(), title, msg);
        }

        internal void HandelShowSignIn(List<StoredGamer> gamers)
        {
            // Look for the first server gamer tag listed.
            StoredGamer hostGamer = gamers.Find(g => string.Compare(g.Gamertag, this.hostGamerTag, StringComparison.OrdinalIgnoreCase) == 0);
            // List.Find returns null when no gamer matches, and without the host there is nothing
            // to run, so the game exits.
            if (hostGamer == null)
            {
                Log("Server Host: \"{0}\", not found.", this.hostGamerTag);
                this.game.ExitGame();
                return;
            }

            Log("Signing in: {0}", hostGamer.Gamertag);

            // Sign-in to the next gamer to create a session.
            Guide.SignInGamer(hostGamer, "test", "en", (result, msg) =>
                {
                    // Any result other than Success ends the server.
                    if (result != SignInResult.Success)
                    {
                        Log("Failed to Sign-in {0} - {1}: {2}", hostGamer.Gamertag, result.ToString(), msg);
                        this.game.ExitGame();
                        return;
                    }

                    // Setup host sessions type
                    LevelScenario scenario = GameStatus.Instance.Options.LastScenario;
                    // The scenario is stored on GameStatus before factions and bots are set up,
                    // since RecreateBotInstances is given the same scenario.
                    GameStatus.Instance.Scenario = scenario;

                    NetworkSessionProperties props = new NetworkSessionProperties();
                    // Session property slot 0 holds the game mode as an int and slot 1 the level
                    // id.
                    props[0] = (int)scenario.Mode;
                    props[1] = scenario.LevelId;

					GameStatus.Instance.AssignPlayerInstanceDefaultFactions();
					GameStatus.Instance.RecreateBotInstances(scenario);

                    Log("Creating session, scenario: {0}...", scenario.ToString());
                    // The player cap comes from the scenario.
                    Network.CreateGameAsync(NetworkSessionType.LocalMultiplayerHost, props, scenario.MaxPlayers, null);

                }, SignInOptions.DedicatedServerHost);
        }

        #endregion


        /// <summary>
        /// Requests a sign-in pane for one gamer; the state is set after the call returns.
        /// </summary>
        public void Start()
        {
            Guide.ShowSignIn(1, true);
            this.state = DedicatedServerState.SigningIn;
        }

        public void Update(float dt)
        {
            switch (this.state)
            {
                case DedicatedServerState.NotStarted:
                    break;

                case DedicatedServerState.SigningIn:
                    break;

                case DedicatedServerState.CreatingGame:
                    break;

                case DedicatedServerState.InGame:
                    break;

                default:
                    break;
            }
        }
    }
}
