/*
 * Draws a list of items as a flex-based table. Col, Text and Two add Column definitions and return
 * the table, so calls can be chained. Build then makes a header row and one row element per item,
 * calling each column's Cell delegate. Size gives a header cell and the body cells of the same
 * column the same sizing, so they line up. Rows past MaxRows are not built, and a footer line says
 * so. RowClick adds a click handler to every row.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;
using QuavaNex.Core;

namespace QuavaNex.UI
{
    /// <summary>
    /// A plain list drawn row by row. At most <see cref="MaxRows"/> rows are drawn, so that a
    /// long list does not slow down the layout.
    /// </summary>
    public sealed class Table<T>
    {
        private sealed class Column
        {
            public string Header;
            public Func<T, VisualElement> Cell;
            public float Flex;
            public float Width;
            public bool Right;
            public bool Shrink;
        }

        /// <summary>
        /// Columns are drawn in the order they were added.
        /// </summary>
        readonly List<Column> columns = new List<Column>();
        /// <summary>
        /// Read on each Build, so a change takes effect on the next one.
        /// </summary>
        public int MaxRows = 300;

        /// <summary>When set, a click on a row (not on a button in it) is this.</summary>
        public Action<T> RowClick;

        /// <summary>A column whose cell is a custom element; shrink lets a fixed-width column give
        /// up some of its width when the row is short of room.</summary>
        public Table<T> Col(string header, Func<T, VisualElement> cell, float flex = 1f, float width = 0f, bool right = false, bool shrink = false)
        {
            columns.Add(new Column { Header = header, Cell = cell, Flex = flex, Width = width, Right = right, Shrink = shrink });
            return this;
        }

        /// <summary>A text column; a numeric one is aligned to the right.</summary>
        public Table<T> Text(string header, Func<T, string> text, float flex = 1f, float width = 0f, bool numeric = false, string cls = null)
        {
            return Col(header, row => Ui.Text(text(row), cls), flex, width, numeric);
        }

        /// <summary>A text column whose cell has two lines.</summary>
        public Table<T> Two(string header, Func<T, string> main, Func<T, string> sub, float grow = 2f, float width = 0f)
        {
            return Col(header, row =>
            {
                var cell = Ui.El(null, Ui.Text(main(row), "t-strong"));
                var second = sub(row);
                // The second line is added only when sub gives a non-empty string.
                if (!string.IsNullOrEmpty(second)) cell.Add(Ui.Text(second, "table__sub"));
                return cell;
            }, grow, width);
        }

        /// <summary>
        /// The built list, or the empty state when there are no rows. When there are more rows than
        /// <see cref="MaxRows"/>, a line says how many are shown and suggests searching.
        /// </summary>
        public VisualElement Build(IList<T> rows, string emptyIcon, string empty,
                                   string hint = null, VisualElement action = null)
        {
            // A null or empty list returns the empty-state element instead of a table, so no
            // header is built.
            if (rows == null || rows.Count == 0) return Ui.Empty(emptyIcon, empty, hint, action);
            var table = Ui.El("table");
            var head = Ui.El("table__head");
            foreach (var column in columns)
            {
                var cell = Ui.Text(column.Header, "table__th");
                if (column.Right) cell.AddToClassList("table__th--right");
                Size(cell, column);
                head.Add(cell);
            }
            table.Add(head);
            // Example: 450 rows with MaxRows 300 build 300 rows, and the footer says Showing the
            // first 300 of 450.
            var shown = Math.Min(rows.Count, MaxRows);
            for (var index = 0; index < shown; index++)
            {
                var item = rows[index];
                // Rows at odd indexes (1, 3, 5, and so on) get the alternate class for striping.
                var row = Ui.El(index % 2 == 1 ? "table__row table__row--alt" : "table__row");
                foreach (var column in columns)
                {
                    // Each column's Cell delegate is called once per drawn row, and its element is
                    // wrapped in a td element.
                    var cell = Ui.El("table__td", column.Cell(item));
                    if (column.Right) cell.AddToClassList("table__td--right");
                    Size(cell, column);
                    row.Add(cell);
                }
                if (RowClick != null)
                {
                    row.Cls("table__row--click");
                    row.RegisterCallback<ClickEvent>(evt =>
                    {
                        // A button in the row (trash, open...) has its own click; a row is not opened twice.
                        for (var node = evt.target as VisualElement; node != null && node != row; node = node.parent)
                            if (node is Button) return;
                        // Stops the click here, so no outer element handles the same click again.
                        evt.StopPropagation();
                        App.Guard(() => RowClick(item));
                    });
                }
                table.Add(row);
            }
            if (rows.Count > shown)
                table.Add(Ui.Text("Showing the first " + shown + " of " + rows.Count + ". Search to narrow the list.", "table__more"));
            return table;
        }

        static void Size(VisualElement element, Column column)
        {
            // A fixed-width column shrinks only when Shrink is set. Flex columns share the rest of the
            // space in proportion to Flex, so columns with flex 2 and 1 get two thirds and one third of it.
            if (column.Width > 0)
            {
                element.style.width = column.Width;
                element.style.flexShrink = column.Shrink ? 1 : 0;
            }
            else
            {
                element.style.flexGrow = column.Flex;
                element.style.flexShrink = 1;
                element.style.flexBasis = 0; // Equal widths regardless of the header text length.
            }
        }
    }
}
