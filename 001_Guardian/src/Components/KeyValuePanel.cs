/*
 * Lays out key/value rows in two passes that share state. MeasureOverride records the widest shown
 * key in _keyWidth, and ArrangeOverride reads that field to place the value column, so arrange
 * depends on a measure of the same children having run first. Measure gives keys unlimited space
 * and values only the width left after the key column and spacing. Arrange then stacks the shown
 * rows top to bottom, each as tall as its taller cell.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Guardian.Components
{
    /// <summary>
    /// Two-column key/value list: children are consumed in pairs (key, value), the
    /// first column sized to its widest shown key and every key left-aligned so the
    /// values share one edge. A pair whose key is collapsed takes no row.
    /// </summary>
    public class KeyValuePanel : Panel
    {
        public static readonly DependencyProperty ColumnSpacingProperty =
            DependencyProperty.Register(
                nameof(ColumnSpacing),
                typeof(double),
                typeof(KeyValuePanel),
                new FrameworkPropertyMetadata(16.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty RowSpacingProperty =
            DependencyProperty.Register(
                nameof(RowSpacing),
                typeof(double),
                typeof(KeyValuePanel),
                new FrameworkPropertyMetadata(6.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>
        /// Key column width from the most recent measure pass; ArrangeOverride uses it to position
        /// every value.
        /// </summary>
        private double _keyWidth;

        public double ColumnSpacing
        {
            get => (double)GetValue(ColumnSpacingProperty);
            set => SetValue(ColumnSpacingProperty, value);
        }

        public double RowSpacing
        {
            get => (double)GetValue(RowSpacingProperty);
            set => SetValue(RowSpacingProperty, value);
        }

        /// <summary>The pass that positions rows must skip exactly what the measure
        /// pass collapsed, or it would give the non-empty ones that space.</summary>
        private static bool IsShown(UIElement key) => key.Visibility != Visibility.Collapsed;

        protected override Size MeasureOverride(Size availableSize)
        {
            UIElementCollection children = InternalChildren;
            // Reset on each measure so a key that shrank or was collapsed stops widening the
            // column.
            _keyWidth = 0;

            for (int c = 0; c < children.Count; c += 2)
            {
                // Keys are measured even when collapsed, but only shown keys count toward the
                // column width.
                children[c].Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                if (IsShown(children[c]))
                {
                    _keyWidth = Math.Max(_keyWidth, children[c].DesiredSize.Width);
                }
            }

            // With unlimited width the values are unconstrained too; otherwise, for example, 300
            // available with a 100-wide key column and spacing 16 gives each value max(0, 184) =
            // 184.
            double valueWidth = double.IsInfinity(availableSize.Width)
                ? double.PositiveInfinity
                : Math.Max(0, availableSize.Width - _keyWidth - ColumnSpacing);

            double height = 0;
            double maxValueWidth = 0;
            int rows = 0;

            for (int c = 0; c < children.Count; c += 2)
            {
                // With an odd child count the last key has no value and still takes a row of its
                // own height.
                bool hasValue = c + 1 < children.Count;
                if (hasValue)
                {
                    // Values are measured before the visibility check, so a value whose key is
                    // collapsed is still measured before arrange gives it zero size.
                    children[c + 1].Measure(new Size(valueWidth, double.PositiveInfinity));
                }

                if (!IsShown(children[c]))
                {
                    continue;
                }

                double rowHeight = children[c].DesiredSize.Height;
                if (hasValue)
                {
                    rowHeight = Math.Max(rowHeight, children[c + 1].DesiredSize.Height);
                    maxValueWidth = Math.Max(maxValueWidth, children[c + 1].DesiredSize.Width);
                }

                height += rowHeight;
                rows++;
            }

            // Spacing goes only between rows: three shown rows 20 high give 60 + 2 × 6 = 72 with
            // the default RowSpacing.
            if (rows > 1)
            {
                height += RowSpacing * (rows - 1);
            }

            // Desired width uses the widest measured value rather than valueWidth, so the panel
            // asks only for what its content needs; ColumnSpacing is counted even with no rows.
            return new Size(_keyWidth + ColumnSpacing + maxValueWidth, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            UIElementCollection children = InternalChildren;
            double valueX = _keyWidth + ColumnSpacing;
            // Values get all the width the final size leaves, which can be more than the measured
            // maxValueWidth.
            double valueWidth = Math.Max(0, finalSize.Width - valueX);
            double y = 0;

            for (int c = 0; c < children.Count; c += 2)
            {
                bool hasValue = c + 1 < children.Count;

                // A collapsed key: give both cells zero size and take no row.
                if (!IsShown(children[c]))
                {
                    children[c].Arrange(new Rect(0, y, 0, 0));
                    if (hasValue) { children[c + 1].Arrange(new Rect(valueX, y, 0, 0)); }
                    continue;
                }

                double rowHeight = children[c].DesiredSize.Height;
                if (hasValue)
                {
                    rowHeight = Math.Max(rowHeight, children[c + 1].DesiredSize.Height);
                }

                children[c].Arrange(new Rect(0, y, _keyWidth, rowHeight));
                if (hasValue)
                {
                    children[c + 1].Arrange(new Rect(valueX, y, valueWidth, rowHeight));
                }

                // RowSpacing follows every shown row, including the last; y is not read after the
                // loop, so that trailing gap changes nothing.
                y += rowHeight + RowSpacing;
            }

            return finalSize;
        }
    }
}
