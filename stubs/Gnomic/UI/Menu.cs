// Stand-in for the Gnomic engine's menu system: MenuScreen moves a selection over its MenuItems with
// keys, pads and mouse and runs the selected item; MenuItem, MenuOptionItem and Slider react to it.
using System;
using System.Collections.Generic;
using Gnomic.Entities;
using Gnomic.Inputs;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Gnomic.UI
{
    public enum MenuInputs
    {
        None,
        Up,
        Down,
        Left,
        Right,
        YES,
        NO,
    }

    public class MenuItem : UIEntity
    {
        Entity itemEntity;
        Text label;
        bool toggled;
        internal bool isSelected;

        public bool MenuItemEnabled { get; set; } = true;
        public bool MenuItemVisible { get; set; } = true;
        public int MenuItemId { get; internal set; } = -1;
        public Action<MenuItem> OnItemExecuted { get; set; }

        // The layout puts the item's entity and text as its children.
        Entity LayoutEntity
        {
            get { return itemEntity ?? (Children != null && Children.Count > 0 ? Children[0] : null); }
        }

        // Without a layout, the item's entity is the one named alike after the prefix (mnuProfile0 / grpProfile0).
        public Entity ItemEntity
        {
            get
            {
                if (LayoutEntity != null || parentScreen == null || Name == null || Name.Length < 4)
                    return LayoutEntity;
                string key = Name.Substring(3);
                foreach (Entity e in parentScreen.AllEntities)
                    if (!(e is MenuItem) && e.Name != null && e.Name.Length == Name.Length && e.Name.EndsWith(key, StringComparison.Ordinal))
                        return e;
                return null;
            }
            set { itemEntity = value; }
        }

        public Text ItemText
        {
            get
            {
                if (Children != null)
                    foreach (Entity e in Children)
                        if (e is Text)
                            return (Text)e;
                return label ?? (label = new Text());
            }
        }

        public Rectangle ItemRect
        {
            get
            {
                UIEntity ue = LayoutEntity as UIEntity;
                if (ue != null)
                    return ue.DestRect;
                Vector2 size = StandInDraw.MeasureString(LabelText);
                return new Rectangle((int)Position.X - 6, (int)Position.Y - 3, (int)size.X + 12, (int)size.Y + 6);
            }
        }

        string LabelText
        {
            get { return label != null && label.TextLength > 0 ? label.TextValue : Name; }
        }

        public void ToggleItem(bool on)
        {
            toggled = on;
        }

        protected virtual bool HandleMenuInput(MenuInputs menuInput)
        {
            Slider slider = ItemEntity as Slider;
            if (slider != null && (menuInput == MenuInputs.Left || menuInput == MenuInputs.Right))
            {
                slider.Step(menuInput == MenuInputs.Right ? 1 : -1);
                return true;
            }
            Grid grid = ItemEntity as Grid;
            if (grid != null && grid.HandleMenuInput(menuInput))
                return true;
            if (menuInput == MenuInputs.YES && MenuItemEnabled)
            {
                if (OnItemExecuted != null)
                    OnItemExecuted(this);
                return true;
            }
            return false;
        }

        internal bool ProcessInput(MenuInputs menuInput)
        {
            return HandleMenuInput(menuInput);
        }

        internal void SetSelected(bool selected)
        {
            isSelected = selected;
            UIEntity ue = ItemEntity as UIEntity;
            if (ue != null)
                ue.OnMenuItemSelectionChanged(selected);
            OnMenuItemSelectionChanged(selected);
        }

        internal override void DrawStandIn(SpriteBatch sb)
        {
            if (!MenuItemVisible)
                return;
            Rectangle r = ItemRect;
            Color c = MenuItemEnabled ? (isSelected ? Color.Yellow : Color.White) : StandInDraw.Fade(Color.Gray, 0.6f);
            if (isSelected)
                StandInDraw.FillRect(sb, r, StandInDraw.Fade(Color.Yellow, 0.2f));
            StandInDraw.DrawFrame(sb, r, StandInDraw.Fade(c, isSelected ? 1f : 0.4f));
            if (toggled)
                StandInDraw.FillRect(sb, new Rectangle(r.X - 10, r.Center.Y - 3, 6, 6), c);
            if (LayoutEntity == null && ItemText == label)
                StandInDraw.DrawString(sb, LabelText, Position, c);
        }
    }

    public class MenuOptionItem : MenuItem
    {
        public Func<MenuOptionItem, bool, bool> OnOptionChanged { get; set; }

        protected override bool HandleMenuInput(MenuInputs menuInput)
        {
            if ((menuInput == MenuInputs.Left || menuInput == MenuInputs.Right) && MenuItemEnabled && OnOptionChanged != null)
                return OnOptionChanged(this, menuInput == MenuInputs.Right);
            return base.HandleMenuInput(menuInput);
        }
    }

    public class Slider : UIEntity
    {
        float proportion;

        public event Action<Slider> OnValueChanged;

        public Slider()
        {
            UISettings.Size = new Vector2(0.25f, 0.025f);
        }

        public float SliderProportion
        {
            get { return proportion; }
            set { proportion = MathHelper.Clamp(value, 0, 1); }
        }

        public float SliderValue
        {
            get { return SliderProportion; }
            set { SliderProportion = value; }
        }

        internal void Step(int direction)
        {
            SetByUser(proportion + direction * 0.05f);
        }

        internal void SetByUser(float p)
        {
            float old = proportion;
            SliderProportion = p;
            if (proportion != old && OnValueChanged != null)
                OnValueChanged(this);
        }

        internal override void DrawStandIn(SpriteBatch sb)
        {
            Rectangle r = DestRect;
            StandInDraw.FillRect(sb, new Rectangle(r.X, r.Center.Y - 2, r.Width, 4), StandInDraw.Fade(DrawColour, 0.5f));
            StandInDraw.FillRect(sb, new Rectangle(r.X + (int)(r.Width * proportion) - 4, r.Y, 8, r.Height), DrawColour);
        }
    }

    public class MenuScreen : GameScreen
    {
        List<MenuItem> items = new List<MenuItem>();
        int selectedId = -1;
        int entityCountSeen = -1;
        bool hadFocus;
        IClickable pressedClickable;
        Slider draggedSlider;

        public static string SfxItemSelected { get; set; }
        public bool CanNavigateBack { get; set; }
        public MenuItem DefaultItem { get; set; }

        public List<MenuItem> Items
        {
            get { RefreshItems(); return items; }
        }

        public int SelectedId
        {
            get { return selectedId; }
        }

        public MenuItem CurrentItem
        {
            get { return selectedId >= 0 && selectedId < items.Count ? items[selectedId] : null; }
        }

        void RefreshItems()
        {
            if (AllEntities == null || AllEntities.Count == entityCountSeen)
                return;
            entityCountSeen = AllEntities.Count;
            MenuItem current = CurrentItem;
            items.Clear();
            foreach (Entity e in AllEntities)
            {
                MenuItem mi = e as MenuItem;
                if (mi != null)
                {
                    mi.MenuItemId = items.Count;
                    items.Add(mi);
                }
            }
            selectedId = current == null ? -1 : items.IndexOf(current);
        }

        static bool Selectable(MenuItem mi)
        {
            return mi.IsActivated && mi.MenuItemVisible && mi.MenuItemEnabled;
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            RefreshItems();
            hadFocus = false;
            int id = DefaultItem != null ? items.IndexOf(DefaultItem) : -1;
            if (id < 0)
                id = items.FindIndex(mi => Selectable(mi));
            SetSelectedItem(id, MenuInputs.None, true);
        }

        public virtual void SetSelectedItem(int itemId, MenuInputs direction = MenuInputs.None, bool silently = false)
        {
            RefreshItems();
            MenuItem old = CurrentItem;
            selectedId = itemId >= 0 && itemId < items.Count ? itemId : -1;
            if (old == CurrentItem)
                return;
            if (old != null)
                old.SetSelected(false);
            if (CurrentItem != null)
            {
                CurrentItem.SetSelected(true);
                if (!silently && !string.IsNullOrEmpty(SfxItemSelected) && parentGame.Audio != null)
                    parentGame.Audio.Play(SfxItemSelected);
            }
        }

        public void NavigateBack()
        {
            Deactivate();
        }

        public override void Update(float dt)
        {
            base.Update(dt);
            bool focus = HasFocus && IsActivated;
            if (focus && hadFocus)
                HandleMenuInputs();
            hadFocus = focus;
        }

        void Move(int dir)
        {
            RefreshItems();
            int n = items.Count;
            for (int i = 1; i <= n; i++)
            {
                int id = ((selectedId < 0 ? (dir > 0 ? -1 : 0) : selectedId) + dir * i + n * 2) % n;
                if (Selectable(items[id]))
                {
                    SetSelectedItem(id, dir > 0 ? MenuInputs.Down : MenuInputs.Up);
                    return;
                }
            }
        }

        static bool Pressed(Keys key, GamePadButton pad, GamePadButton stick)
        {
            return Inputs.Input.KeyJustDown(key) || Inputs.Input.AnyPadJustDown(pad) || Inputs.Input.AnyPadJustDown(stick);
        }

        void HandleMenuInputs()
        {
            RefreshItems();
            MenuItem current = CurrentItem;
            if (Pressed(Keys.Up, GamePadButton.DPadUp, GamePadButton.LeftStickUp) && (current == null || !current.ProcessInput(MenuInputs.Up)))
                Move(-1);
            else if (Pressed(Keys.Down, GamePadButton.DPadDown, GamePadButton.LeftStickDown) && (current == null || !current.ProcessInput(MenuInputs.Down)))
                Move(1);
            else if (Pressed(Keys.Left, GamePadButton.DPadLeft, GamePadButton.LeftStickLeft) && (current == null || !current.ProcessInput(MenuInputs.Left)))
                Move(-1);
            else if (Pressed(Keys.Right, GamePadButton.DPadRight, GamePadButton.LeftStickRight) && (current == null || !current.ProcessInput(MenuInputs.Right)))
                Move(1);
            else if (current != null && ((!TextInput.AnyFocused && Inputs.Input.KeyJustDown(Keys.Enter)) || Inputs.Input.AnyPadJustDown(GamePadButton.A)))
                current.ProcessInput(MenuInputs.YES);
            else if (CanNavigateBack && (Inputs.Input.KeyJustDown(Keys.Escape) || Inputs.Input.AnyPadJustDown(GamePadButton.B)))
                NavigateBack();
            if (IsActivated)
                HandleMouse();
        }

        void HandleMouse()
        {
            Point mouse = new Point(Inputs.Input.MouseX, Inputs.Input.MouseY);
            bool down = Inputs.Input.MouseJustDown(MouseButton.Left);
            if (Inputs.Input.MouseStaticTime == 0 || down)
                for (int i = 0; i < items.Count; i++)
                    if (Selectable(items[i]) && items[i].ItemRect.Contains(mouse))
                    {
                        SetSelectedItem(i);
                        break;
                    }
            if (draggedSlider != null && Inputs.Input.MouseDown(MouseButton.Left))
            {
                Rectangle r = draggedSlider.DestRect;
                draggedSlider.SetByUser((mouse.X - r.X) / (float)Math.Max(1, r.Width));
            }
            else
                draggedSlider = null;

            foreach (Entity e in AllEntities.ToArray())
            {
                UIEntity ue = e as UIEntity;
                if (ue == null || !ue.IsActivated || !ue.IsVisible)
                    continue;
                Grid grid = ue as Grid;
                if (grid != null)
                    grid.HandleMouse(mouse, down);
                if (!down)
                    continue;
                IClickable clickable = ue as IClickable;
                if (clickable != null && clickable.DestRectForClick.Contains(mouse))
                {
                    pressedClickable = clickable;
                    if (clickable.MouseDownAction != null)
                        clickable.MouseDownAction(clickable);
                }
                if (ue is Slider && ue.DestRect.Contains(mouse))
                    draggedSlider = (Slider)ue;
            }
            if (down && CurrentItem != null && CurrentItem.ItemRect.Contains(mouse))
                CurrentItem.ProcessInput(MenuInputs.YES);
            if (Inputs.Input.MouseJustUp(MouseButton.Left) && pressedClickable != null)
            {
                IClickable clicked = pressedClickable;
                pressedClickable = null;
                if (clicked.DestRectForClick.Contains(mouse) && clicked.ClickedAction != null)
                    clicked.ClickedAction(clicked);
            }
        }
    }
}
