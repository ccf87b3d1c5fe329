// Stand-in for the Gnomic engine's data grid: a fixed number of row slots of text cells, the first
// ones bound to a list by each column's DataMember (a property or field name), with a focused row
// (cursor) and a selected row. A slot keeps its colour when the data change.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Gnomic.UI
{
    public class GridColumn
    {
        public string DataMember { get; set; }
        public bool IsHidden { get; set; }
    }

    /// <summary>A grid cell: text that can be clicked, as the layouts' button cells are.</summary>
    internal class GridCell : Text, IClickable
    {
        public Action<IClickable> ClickedAction { get; set; }
        public Action<IClickable> MouseDownAction { get; set; }
        public Rectangle DestRectForClick { get; set; }
    }

    public class GridSettings : UIEntitySettings
    {
        public List<GridColumn> Columns { get; set; } = new List<GridColumn>();

        public GridSettings()
        {
            Size = new Vector2(0.9f, 0.4f);
            EntityClass = typeof(Grid).AssemblyQualifiedName;
        }
    }

    public class Grid : UIEntity
    {
        /// <summary>Row slots a grid shows, whatever its data: enough for a ranking page.</summary>
        const int RowSlots = 20;

        protected List<List<UIEntity>> rows = Enumerable.Range(0, RowSlots).Select(i => new List<UIEntity>()).ToList();
        readonly Color[] rowColours = Enumerable.Repeat(Color.White, RowSlots).ToArray();
        readonly List<Text> headers = new List<Text>();
        IList dataSource;
        int selectedRowId = -1;

        public Grid()
        {
            base.Settings = new GridSettings();
        }

        public new GridSettings Settings
        {
            get { return base.Settings as GridSettings; }
            set { base.Settings = value; }
        }

        public bool CanSelectRows { get; set; } = true;
        public int FocusedRowId { get; set; } = -1;
        public Action<Grid, int> OnSelectedRowChanged { get; set; }

        public int DataRowCount
        {
            get { return dataSource == null ? 0 : dataSource.Count; }
        }

        public int VisibleRowCount
        {
            get { return RowSlots; }
        }

        int ShownRowCount
        {
            get { return Math.Min(RowSlots, DataRowCount); }
        }

        public IList DataSource
        {
            get { return dataSource; }
            set
            {
                dataSource = value;
                FocusedRowId = -1;
                SelectedRowId = -1;
                Rebuild();
            }
        }

        public int SelectedRowId
        {
            get { return selectedRowId; }
            set
            {
                if (selectedRowId == value)
                    return;
                selectedRowId = value;
                if (OnSelectedRowChanged != null)
                    OnSelectedRowChanged(this, value);
            }
        }

        public object SelectedItem
        {
            get { return selectedRowId >= 0 && selectedRowId < DataRowCount ? dataSource[selectedRowId] : null; }
            set { SelectedRowId = dataSource == null ? -1 : dataSource.IndexOf(value); }
        }

        public UIEntity GetCell(int row, int col)
        {
            return rows[row][col];
        }

        public Text GetHeaderCell(int col)
        {
            EnsureHeaders();
            return col >= 0 && col < headers.Count ? headers[col] : new Text();
        }

        public void SetRowColour(int row, Color c)
        {
            rowColours[row] = c;
            foreach (UIEntity cell in rows[row])
                cell.Tint = c;
        }

        void EnsureHeaders()
        {
            while (headers.Count < Settings.Columns.Count)
            {
                Text t = new Text();
                t.TextValue = Settings.Columns[headers.Count].DataMember;
                headers.Add(t);
            }
        }

        static object ValueOf(object item, string member)
        {
            if (item == null || string.IsNullOrEmpty(member))
                return null;
            Type t = item.GetType();
            PropertyInfo p = t.GetProperty(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (p != null)
                return p.GetValue(item, null);
            FieldInfo f = t.GetField(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return f == null ? null : f.GetValue(item);
        }

        void Rebuild()
        {
            if (dataSource != null && dataSource.Count > 0 && Settings.Columns.Count == 0)
                foreach (PropertyInfo p in dataSource[0].GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    if (p.GetIndexParameters().Length == 0)
                        Settings.Columns.Add(new GridColumn { DataMember = p.Name });
            EnsureHeaders();
            for (int r = 0; r < RowSlots; r++)
                while (rows[r].Count < Settings.Columns.Count)
                    rows[r].Add(new GridCell { Tint = rowColours[r] });
            RefreshCells();
        }

        void RefreshCells()
        {
            for (int r = 0; r < RowSlots; r++)
                for (int c = 0; c < rows[r].Count && c < Settings.Columns.Count; c++)
                {
                    object v = r < DataRowCount ? ValueOf(dataSource[r], Settings.Columns[c].DataMember) : null;
                    ((Text)rows[r][c]).TextValue = v == null ? "" : v.ToString();
                }
        }

        public override void Update(float dt)
        {
            base.Update(dt);
            RefreshCells();
        }

        float RowHeight
        {
            get { return Math.Max(16f, 0.03f * ScreenSize.Y * 1.2f); }
        }

        int RowAt(Point p)
        {
            Rectangle r = DestRect;
            if (p.X < r.Left || p.X > r.Right || p.Y < r.Top + RowHeight)
                return -1;
            int row = (int)((p.Y - r.Top - RowHeight) / RowHeight);
            return row < ShownRowCount ? row : -1;
        }

        internal void HandleMouse(Point mouse, bool clicked)
        {
            int row = RowAt(mouse);
            if (row < 0)
                return;
            if (Inputs.Input.MouseStaticTime == 0 || clicked)
                FocusedRowId = row;
            foreach (GridCell cell in rows[row])
                if (clicked && cell.ClickedAction != null && cell.DestRectForClick.Contains(mouse))
                {
                    // A clickable cell (e.g. a delete button) takes the click instead of the row.
                    cell.ClickedAction(cell);
                    return;
                }
            if (clicked && CanSelectRows)
                SelectedRowId = row;
        }

        internal bool HandleMenuInput(MenuInputs m)
        {
            if (m == MenuInputs.Up && FocusedRowId > 0)
                FocusedRowId--;
            else if (m == MenuInputs.Down && FocusedRowId < ShownRowCount - 1)
                FocusedRowId++;
            else
            {
                if (m == MenuInputs.YES && CanSelectRows && FocusedRowId >= 0)
                    SelectedRowId = FocusedRowId;
                return false;
            }
            return true;
        }

        internal override void DrawStandIn(SpriteBatch sb)
        {
            Rectangle r = DestRect;
            float h = RowHeight;
            int visibleCols = 0;
            foreach (GridColumn col in Settings.Columns)
                if (!col.IsHidden)
                    visibleCols++;
            float colWidth = r.Width / (float)Math.Max(1, visibleCols);
            StandInDraw.DrawFrame(sb, r, StandInDraw.Fade(DrawColour, 0.3f));
            for (int row = -1; row < ShownRowCount; row++)
            {
                float y = r.Top + (row + 1) * h;
                if (row == FocusedRowId && row >= 0)
                    StandInDraw.FillRect(sb, new Rectangle(r.X, (int)y, r.Width, (int)h), StandInDraw.Fade(Color.Yellow, 0.2f));
                if (row == selectedRowId && row >= 0)
                    StandInDraw.DrawFrame(sb, new Rectangle(r.X, (int)y, r.Width, (int)h), Color.Yellow);
                int shown = 0;
                for (int c = 0; c < Settings.Columns.Count; c++)
                {
                    if (Settings.Columns[c].IsHidden || (row >= 0 && c >= rows[row].Count))
                        continue;
                    Text cell = row < 0 ? GetHeaderCell(c) : (Text)rows[row][c];
                    Color colour = row < 0 ? StandInDraw.Fade(DrawColour, 0.7f) : new Color(cell.Tint.R, cell.Tint.G, cell.Tint.B, DrawColour.A);
                    StandInDraw.DrawString(sb, cell.TextValue, new Vector2(r.X + 4 + shown * colWidth, y), colour, h * 0.8f);
                    // The cell's click area covers every pixel RowAt counts in its row and column.
                    int left = (int)(r.X + shown * colWidth), top = (int)y;
                    if (row >= 0)
                        ((GridCell)cell).DestRectForClick = new Rectangle(left, top, (int)Math.Ceiling(r.X + (shown + 1) * colWidth) - left, (int)Math.Ceiling(y + h) - top);
                    shown++;
                }
            }
        }
    }
}
