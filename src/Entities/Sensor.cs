/*
 * Keeps a polygon in world coordinates, built from the settings' relative vertices plus a
 * position, and a list of players found inside it on earlier updates. Each update first drops
 * players who left, died or were deactivated, then adds living active players who came in, then
 * checks local attack presses of those inside. Every event goes through RunEvent, which queues
 * commands on the screen and may disable or deactivate the sensor, so each loop stops as soon as
 * that happens. Settings must be applied before Initialize, since CreatePhysics reads them.
 */
using System.Collections.Generic;
using Gnomic;
using Gnomic.Entities;
using Gnomic.Inputs;
using Microsoft.Xna.Framework;

namespace SquareHeroes.Entities
{
    /// <summary>
    /// Trigger zone: queues its settings' commands when players enter or leave its polygon, when
    /// all of them are inside or gone, and when a local player inside presses attack.
    /// </summary>
    public class Sensor : Entity
    {
        public SensorSettings Settings;

        private Vector2 position;
        /// <summary>
        /// Stays empty until CreatePhysics runs; with no vertices, Contains is false for every
        /// point.
        /// </summary>
        private Vector2[] worldVerts = new Vector2[0];
        private List<Player> playersInside = new List<Player>();

        public Vector2 Position
        {
            get { return position; }
        }

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            Settings = CastSettings<SensorSettings>(settings);
            // Copied, so SetPosition later moves the sensor without changing Settings.Position.
            position = Settings.Position;
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);
            CreatePhysics();
        }

        /// <summary>
        /// Rebuilds the zone polygon from the settings' vertices, which are relative to Position.
        /// </summary>
        internal void CreatePhysics()
        {
            // Fewer than three vertices never contain a point: one vertex never straddles, and two
            // form the same edge twice, so the toggles cancel.
            worldVerts = new Vector2[Settings.Vertices.Length];
            for (int i = 0; i < worldVerts.Length; i++)
                worldVerts[i] = Settings.Vertices[i] + position;
        }

        public void SetPosition(Vector2 pos)
        {
            position = pos;
            // Players inside are not rechecked here; the next Update notices who the moved polygon
            // still holds.
            CreatePhysics();
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            // Players still inside enter again on the next activation.
            playersInside.Clear();
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            LevelScreen level = parentScreen as LevelScreen;
            if (level == null || !IsEnabled)
                return;

            bool anyExited = false;
            // Walks backwards so RemoveAt does not skip the next player.
            for (int i = playersInside.Count - 1; i >= 0; i--)
            {
                Player p = playersInside[i];
                // Dying or being deactivated counts as leaving, even while still standing in the
                // zone.
                if (!p.IsActivated || !p.IsAlive || !Contains(p.Position))
                {
                    playersInside.RemoveAt(i);
                    anyExited = true;
                    RunEvent(Settings.OnExitCommands);
                    // An event may have deactivated the sensor, which empties the list.
                    if (!IsActivated || !IsEnabled)
                        return;
                }
            }
            // Fires only on the update when the last player leaves, not on every update while the
            // zone is empty.
            if (anyExited && playersInside.Count == 0)
                RunEvent(Settings.OnAllExitCommands);

            bool anyEntered = false;
            // Counts living active players, so a dead player never blocks OnAllEnter. Example:
            // with 3 alive, 2 already inside, and the third entering, 3 == 3 fires it.
            int candidates = 0;
            foreach (Player p in level.ActivePlayers)
            {
                if (!p.IsAlive)
                    continue;
                candidates++;
                if (!playersInside.Contains(p) && Contains(p.Position))
                {
                    playersInside.Add(p);
                    anyEntered = true;
                    RunEvent(Settings.OnEnterCommands);
                    if (!IsActivated || !IsEnabled)
                        return;
                }
            }
            if (anyEntered && playersInside.Count == candidates)
                RunEvent(Settings.OnAllEnterCommands);

            // At most one button event per update. The break also stops the foreach right after
            // RunEvent, which may clear this list through deactivation.
            foreach (Player p in playersInside)
            {
                if (IsAttackJustPressed(p))
                {
                    RunEvent(Settings.OnButtonPressedCommands);
                    break;
                }
            }
        }

        private void RunEvent(List<EntityCommand> commands)
        {
            // Empty command lists return here before the disable and deactivate steps, so they
            // never use up a one-shot sensor.
            if (commands == null || commands.Count == 0 || !IsActivated || !IsEnabled)
                return;

            foreach (EntityCommand command in commands)
                parentScreen.AddPendingCommand(command);

            // Commands are only queued, so they run later and see the sensor already disabled or
            // deactivated.
            if (Settings.DisableAfterEvent)
                IsEnabled = false;
            if (Settings.DeactivateAfterEvent)
                Deactivate();
        }

        private static bool IsAttackJustPressed(Player p)
        {
            if (!p.IsLocalHumanPlayer)
                return false;

            // KeyboardAndMouse and devices from KeyboardMouseGundash1 upwards read the global key
            // bindings; any other device value is used as the pad index.
            InputDevice device = p.PlayerInstanceSettings.InputDevice;
            if (device == InputDevice.KeyboardAndMouse || device >= InputDevice.KeyboardMouseGundash1)
                return PlayerInputState.KeyInputJustDown(PlayerInputs.Attack);
            return PlayerInputState.PadInputJustDown((int)device, PlayerInputs.Attack);
        }

        /// <summary>
        /// Even-odd test of a point against the zone polygon.
        /// </summary>
        private bool Contains(Vector2 point)
        {
            bool inside = false;
            // j trails i, so each vertex is paired with the one before it, and the last is paired
            // with the first.
            for (int i = 0, j = worldVerts.Length - 1; i < worldVerts.Length; j = i++)
            {
                Vector2 a = worldVerts[i];
                Vector2 b = worldVerts[j];
                // Counts edges crossing the horizontal ray to the right of the point. The straddle
                // check guarantees a.Y != b.Y, so the division is never by zero. For the square
                // (0,0), (2,0), (2,2), (0,2) and point (1,1), only the edge at x = 2 lies to the
                // right, which gives one toggle, so the point is inside.
                if ((a.Y > point.Y) != (b.Y > point.Y) &&
                    point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }
    }
}
