/*
 * Draws placeholder shapes while data loads, in one of three layouts chosen by Kind: a card grid,
 * form fields or a table. One outer status region announces loading to assistive technology, and
 * each layout block is marked aria-hidden so its empty spans are skipped. Count sets how many
 * cards, fields or body rows are drawn. Widths vary by index through fixed arithmetic so rows
 * don't look identical, and the same index gives the same width on every render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Best.Controls {
    public class Skeleton : ComponentBase {
        public enum SkeletonKind { Table, Cards, Form }

        private const int TableColumns = 5;

        [Parameter] public SkeletonKind Kind { get; set; }
        [Parameter] public int Count { get; set; } = 6;

        protected override void BuildRenderTree(RenderTreeBuilder builder) {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "skeleton-wrap");
            builder.AddAttribute(2, "role", "status");
            builder.AddAttribute(3, "aria-busy", "true");
            builder.AddMarkupContent(4, "<span class=\"visually-hidden\">Loading...</span>");

            // Table is the default enum value and also the fallback for any undefined value, so an
            // unset Kind gives a table.
            switch (Kind) {
                case SkeletonKind.Cards:
                    RenderCards(builder);
                    break;
                case SkeletonKind.Form:
                    RenderForm(builder);
                    break;
                default:
                    RenderTable(builder);
                    break;
            }

            builder.CloseElement();
        }

        private void RenderCards(RenderTreeBuilder builder) {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "module-card-grid");
            builder.AddAttribute(7, "aria-hidden", "true");
            // A Count of zero or below leaves the grid empty. Each card is one static markup
            // block, and reusing sequence 8 inside the loop is the normal pattern.
            for (int card = 0; card < Count; card++) {
                builder.AddMarkupContent(8,
                    "<div class=\"skeleton-card\"><span class=\"skeleton skeleton-icon\"></span>\r\n" +
                    "                        <span class=\"skeleton skeleton-line\" style=\"width:55%\"></span>\r\n" +
                    "                        <span class=\"skeleton skeleton-line skeleton-line-sm\" style=\"width:90%\"></span>\r\n" +
                    "                        <span class=\"skeleton skeleton-line skeleton-line-sm\" style=\"width:70%\"></span></div>");
            }
            builder.CloseElement();
        }

        private void RenderForm(RenderTreeBuilder builder) {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "skeleton-panel");
            builder.AddAttribute(11, "aria-hidden", "true");
            builder.AddMarkupContent(12, "<span class=\"skeleton skeleton-title\"></span>");
            for (int field = 0; field < Count; field++) {
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "skeleton-field");

                builder.OpenElement(15, "span");
                builder.AddAttribute(16, "class", "skeleton skeleton-line skeleton-line-sm");
                // Multiplication and modulo bind before addition, so the width is 18 plus (field×7
                // mod 20), which falls between 18 and 37. Fields 0, 1, 2 and 3 give 18%, 25%, 32%
                // and 19%.
                int labelWidth = 18 + field * 7 % 20;
                builder.AddAttribute(17, "style", "width:" + labelWidth + "%");
                builder.CloseElement();

                builder.AddMarkupContent(18, "\r\n                        <span class=\"skeleton skeleton-input\"></span>");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        private void RenderTable(RenderTreeBuilder builder) {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "skeleton-table");
            builder.AddAttribute(21, "aria-hidden", "true");

            // The header row always has five cells, even when Count is zero and no body rows
            // follow.
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "skeleton-row skeleton-row-head");
            for (int column = 0; column < TableColumns; column++) {
                builder.AddMarkupContent(24, "<span class=\"skeleton skeleton-line skeleton-line-sm\"></span>");
            }
            builder.CloseElement();

            for (int row = 0; row < Count; row++) {
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "skeleton-row");
                for (int column = 0; column < TableColumns; column++) {
                    builder.OpenElement(27, "span");
                    builder.AddAttribute(28, "class", "skeleton skeleton-line skeleton-line-sm");
                    // The width is 45 plus ((row+column)×13 mod 50), which falls between 45 and
                    // 94. Row 0 gives 45, 58, 71, 84 and 47. Only row+column matters, so each row
                    // is the previous one shifted left by one cell with a new last cell.
                    int cellWidth = 45 + (row + column) * 13 % 50;
                    builder.AddAttribute(29, "style", "width:" + cellWidth + "%");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }
}
