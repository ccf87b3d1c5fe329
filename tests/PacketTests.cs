/*
 * Round-trip tests for network packets: each object is written to a PacketWriter, read back
 * through Deliver into a fresh instance, and compared with what was sent. Player input is checked
 * both for its wire form and for how FromGamePad rounds stick values and holds the fire flag.
 * Bezier path segments are checked by having both copies follow the same moves step by step. The
 * join test writes several objects back to back, as a host would, and reads them in the same
 * order. Throughout, the GameStatus.Instance singleton's Scenario and Players are set for the test
 * and Scenario is put back afterwards.
 */
using Gnomic;
using Gnomic.Physics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.AI.Path;
using SquareHeroes.Entities;
using SquareHeroes.Weapons;
using Xunit;
using static SquareHeroes.Tests.TestEnvironment;

namespace SquareHeroes.Tests
{
    public class PacketTests
    {
        /// <summary>
        /// Builds a pad state from both sticks, a button mask and a right trigger value, with the
        /// left trigger at 0 and the D-pad empty.
        /// </summary>
        static GamePadState Pad(Vector2 left, Vector2 right, Buttons buttons = 0, float rightTrigger = 0)
        {
            return new GamePadState(new GamePadThumbSticks(left, right), new GamePadTriggers(0, rightTrigger),
                new GamePadButtons(buttons), new GamePadDPad());
        }

        [Fact]
        public void PlayerInputStateFromPadIsReadBackEqual()
        {
            var sent = new PlayerInputState();
            GamePadState pad = Pad(new Vector2(0.6f, 0.3f), new Vector2(-0.2f, -0.9f), Buttons.RightShoulder, 1f);
            sent.FromGamePad(0, ref pad);

            var writer = new PacketWriter();
            sent.Write(writer);
            var received = new PlayerInputState();
            received.Read(Deliver(writer));

            // Without this, a state whose flags were all false would also compare equal after the
            // read, and the test would prove nothing about the flags.
            Assert.True(sent.IsFiring && sent.JustFired && sent.MenuButtonDown && sent.IsAiming);
            Assert.Equal(sent, received);
        }

        [Fact]
        public void PadInputIsRoundedAndFireIsHeldUntilUsed()
        {
            var a = new PlayerInputState();
            var b = new PlayerInputState();
            GamePadState pad = Pad(new Vector2(0.7f, 0.4f), Vector2.Zero);
            a.FromGamePad(0, ref pad);
            pad = Pad(new Vector2(0.71f, 0.41f), Vector2.Zero);
            b.FromGamePad(0, ref pad);
            // Stick wobble must not change what the controller compares before sending.
            Assert.Equal(a.MoveDirectionDiscrete, b.MoveDirectionDiscrete);
            // Here (0.7, 0.4) and (0.71, 0.41) must give the same discrete direction and the same
            // amount.
            Assert.Equal(a.MoveAmount, b.MoveAmount);

            // A stick at (0.1, 0.1), about 0.14 long, must read as no movement at all.
            pad = Pad(new Vector2(0.1f, 0.1f), Vector2.Zero);
            a.FromGamePad(0, ref pad);
            Assert.Equal(0f, a.MoveAmount);
            Assert.Equal(Vector2.Zero, a.MoveDirectionDiscrete);

            GamePadState fire = Pad(Vector2.Zero, Vector2.Zero, 0, 1f);
            GamePadState none = Pad(Vector2.Zero, Vector2.Zero);
            // JustFired stays true on every frame the trigger is held until something clears it,
            // stays false once cleared while still held, and is set again only after a release and
            // a new press.
            a.FromGamePad(0, ref fire);
            Assert.True(a.JustFired);
            a.FromGamePad(0, ref fire);
            Assert.True(a.JustFired);
            a.JustFired = false; // a weapon fired
            a.FromGamePad(0, ref fire);
            Assert.False(a.JustFired);
            a.FromGamePad(0, ref none);
            Assert.False(a.IsFiring);
            a.FromGamePad(0, ref fire);
            Assert.True(a.JustFired);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BezierSegmentIsReadBackAndFollowedAlike(bool dynamic)
        {
            // The path manager needs a screen with a physics system before Initialize can run; the
            // five waypoints give it a small open path.
            var screen = new GameScreen();
            screen.Physics = new PhysicsSystem(screen, 0f);
            var paths = new AIPathManager();
            paths.ApplySettings(new AIPathManagerSettings
            {
                Waypoints = new[] { new Vector2(0, 0), new Vector2(8, 0), new Vector2(8, 8), new Vector2(0, 8), new Vector2(-8, 8) },
            });
            paths.Initialize(screen);

            var sent = new BezierSegment(paths, true, 2);
            sent.GeneratePathStartingAt(new Vector2(1, 1), 4);
            // The dynamic case extends the path towards a far point; the other case adds a stop
            // point at Next, which the loop below must run into.
            if (dynamic)
                sent.GeneratePathWaypointsTowards(new Vector2(20, 5), 0, true, 0f);
            else
                sent.AddStopPoint(sent.Next, 0.25f, 0.5f);
            // Moving once before writing means the packet must carry progress along the curve, not
            // only its shape.
            Vector2 pos = sent.MoveForward(new Vector2(1, 1), 2f, 0.25f);

            var writer = new PacketWriter();
            sent.Write(writer);
            var received = new BezierSegment(paths, true, 2);
            received.Read(Deliver(writer));

            Assert.True(received.IsValid);
            Assert.Equal(sent.LastProp, received.LastProp);
            Assert.Equal(sent.Next.Pos, received.Next.Pos);
            // The step is 0.125, a power of two, so the float sum hits exactly 0, 0.125, …, 1 and
            // nine points are compared.
            for (float p = 0; p <= 1f; p += 0.125f)
                Assert.Equal(sent.GetPosition(p), received.GetPosition(p));
            bool stopped = false;
            // Sixty steps of 0.1 are run on both copies from the same position, so any state the
            // packet lost would show up as a different position.
            for (int i = 0; i < 60; i++)
            {
                Vector2 next = sent.MoveForward(pos, 2f, 0.1f);
                Assert.Equal(next, received.MoveForward(pos, 2f, 0.1f));
                stopped |= sent.IsStopped;
                pos = next;
            }
            // A stop is expected only when a stop point was added.
            Assert.Equal(!dynamic, stopped);
        }

        [Fact]
        public void JoiningClientReadsHostsScenarioPlayersAndLevelStatus()
        {
            // What the host sends a joining client (Network.SendGameSettings), in a team gnome
            // mode so every optional part of the level status is on the wire.
            var scenario = new LevelScenario
            {
                SessionType = GameSessionType.LAN, Mode = GameMode.TeamGnomeHunt, LevelId = 7, MaxPlayers = 6,
                BotCount = 1, BotSkill = BotSkill.Hard, MapRotation = MapRotation.Random,
                WinConditionOption = new WinConditionOption { Condition = WinCondition.Gnomes, Value = 5 },
            };
            var bot = new BotInstance { Name = "Botty", Skill = BotSkill.Hard, Faction = Faction.Blue, Seed = 42, NetworkId = 32767 };
            scenario.Bots.Add(bot);
            var human = new PlayerInstanceSettings
            {
                PlayerName = "Hosty", Faction = Faction.Red, NetworkGamerId = 3, Color = new Color(10, 200, 30),
                CurrentLoot = 12, CurrentWeapon = WeaponSlot.Heavy, SkinId = 2, JoinedAsSpectator = true,
            };
            LevelScenario before = GameStatus.Instance.Scenario;
            GameStatus.Instance.Scenario = scenario;
            GameStatus.Instance.Players.Clear();
            GameStatus.Instance.Players.Add(human);
            // The bot's entry shares the BotInstance and uses the bot's NetworkId as its gamer id.
            GameStatus.Instance.Players.Add(new PlayerInstanceSettings { BotInstance = bot, IsBot = true, Faction = Faction.Blue, NetworkGamerId = 32767 });

            var state = new PlayerState { Pos = new Vector2(3, -4), Faction = Faction.Red, IsAlive = true, IsReady = true,
                Stats = new PlayerStatistics { Kills = 4, Score = 9, Deaths = 1 } };
            var status = new LevelStatus
            {
                LevelState = LevelState.InGame, Seconds = 61.5f, Faction = Faction.Blue,
                PlayerStates = new[] { new System.Collections.Generic.KeyValuePair<ushort, PlayerState>(3, state) },
                GnomeSpawnManagerStatus = new GnomeSpawnManagerStatus { IsGnomeSpawned = true, CurrentSpawnLevelMarkerIndex = 2 },
                GnomeStatus = new GnomeStatus { AmountCaptured = 0.5f, PlayersInZone = new ushort[] { 3 }, RedInZone = 1, FactionCapturing = Faction.Red },
                CrateManagerStatus = new CrateManagerStatus { HasAnyCratesSpawned = true, CurrentSpawnId = 4,
                    CratesSpawnIds = new byte[] { 4 }, CratesPositions = new byte[] { 1 }, CratesPickUpIds = new byte[] { 0 } },
                RedScore = 2, BlueScore = 1, IsFirstKillDone = true,
            };

            var writer = new PacketWriter();
            scenario.WriteToPacket(writer);
            writer.WriteByte(1);
            human.WriteToPacket(writer);
            status.WriteToPacket(writer);
            // Clearing Players before the read means the values read back cannot come from the
            // host's list.
            GameStatus.Instance.Players.Clear();

            // The client reads the level status in the mode of the scenario it has just read.
            GameStatus.Instance.Scenario = null;
            PacketReader reader = Deliver(writer);
            LevelScenario s = LevelScenario.ReadFromPacket(reader);
            Assert.Equal(1, reader.ReadByte());
            PlayerInstanceSettings p = PlayerInstanceSettings.ReadFromPacket(reader);
            GameStatus.Instance.Scenario = s;
            LevelStatus l = LevelStatus.ReadFromPacket(reader);
            GameStatus.Instance.Scenario = before;
            // Every byte must be read, so the writer and the readers agree on the length of each
            // part.
            Assert.Equal(reader.Length, reader.Position);

            // PseudoRandSeed is not set here, so it is compared with the scenario's own value.
            Assert.Equal((GameSessionType.LAN, GameMode.TeamGnomeHunt, 7, 6, 1, BotSkill.Hard, MapRotation.Random, scenario.PseudoRandSeed),
                (s.SessionType, s.Mode, s.LevelId, s.MaxPlayers, s.BotCount, s.BotSkill, s.MapRotation, s.PseudoRandSeed));
            Assert.Equal(scenario.WinConditionOption, s.WinConditionOption);
            Assert.Equal(("Botty", BotSkill.Hard, Faction.Blue, 42, (ushort)32767), (s.Bots[0].Name, s.Bots[0].Skill, s.Bots[0].Faction, s.Bots[0].Seed, s.Bots[0].NetworkId));
            Assert.Equal(("Hosty", Faction.Red, (ushort)3, human.Color, 12, WeaponSlot.Heavy, 2, true),
                (p.PlayerName, p.Faction, p.NetworkGamerId, p.Color, p.CurrentLoot, p.CurrentWeapon, p.SkinId, p.JoinedAsSpectator));
            Assert.Equal((LevelState.InGame, 61.5f, Faction.Blue, (byte)2, (byte)1, true),
                (l.LevelState, l.Seconds, l.Faction, l.RedScore, l.BlueScore, l.IsFirstKillDone));
            Assert.Equal(state, l.PlayerStates[0].Value);
            Assert.Equal(status.GnomeSpawnManagerStatus, l.GnomeSpawnManagerStatus);
            Assert.Equal((0.5f, Faction.Red, 1, (ushort)3), (l.GnomeStatus.AmountCaptured, l.GnomeStatus.FactionCapturing, l.GnomeStatus.RedInZone, l.GnomeStatus.PlayersInZone[0]));
            Assert.Equal(status.CrateManagerStatus.CratesPositions, l.CrateManagerStatus.CratesPositions);

            // The unknown level stays unknown on the client.
            scenario.LevelId = -1;
            writer = new PacketWriter();
            scenario.WriteToPacket(writer);
            Assert.Equal(-1, LevelScenario.ReadFromPacket(Deliver(writer)).LevelId);
        }
    }
}
